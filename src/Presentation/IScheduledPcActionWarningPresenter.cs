/*
 * Shows a warning before a scheduled PC action, keyed by action id and generation, and reports
 * whether it opened, was suppressed or failed; close reasons are a separate enum.
 */
using AlwaysAwake.App.Domain;

namespace AlwaysAwake.App.Presentation;

public enum WarningShowResult
{
    Opened = 0,
    SuppressedAlreadyVisible = 1,
    SuppressedDismissed = 2,
    SuppressedStale = 3,
    Failed = 4,
}

public enum WarningWindowCloseReason
{
    Cancelled = 0,
    Dismissed = 1,
    Superseded = 2,
    Triggered = 3,
    Missed = 4,
    Error = 5,
    ApplicationExit = 6,
}

public interface IScheduledPcActionWarningPresenter
{
    WarningShowResult TryShow(Guid actionId, long generation, ScheduledPcActionType actionType, DateTimeOffset deadlineUtc);
}
