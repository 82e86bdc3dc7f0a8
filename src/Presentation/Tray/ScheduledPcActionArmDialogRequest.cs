/*
 * Request data for a scheduled-action confirmation dialog, plus the deadline it previews.
 */
using AlwaysAwake.App.Domain;

namespace AlwaysAwake.App.Presentation.Tray;

public sealed record ScheduledPcActionArmDialogRequest(
    ScheduledPcActionType ActionType,
    TimeSpan? RequestedDuration,
    DateTimeOffset? AbsoluteDeadlineUtc,
    bool DefaultAutoEnableAntiSleep)
{
    public DateTimeOffset ResolvePreviewDeadlineUtc(DateTimeOffset nowUtc)
    {
        // A duration wins over an absolute deadline; with neither, the result is nowUtc.
        return RequestedDuration is { } duration
            ? nowUtc.Add(duration)
            : AbsoluteDeadlineUtc ?? nowUtc;
    }
}
