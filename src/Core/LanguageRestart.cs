/*
 * Outcomes of a language-change restart: starting the new process, reserving the restart, and
 * restoring state when the restarted process starts up.
 */
namespace AlwaysAwake.App.Core;

public enum LanguageRestartAttemptOutcome
{
    Started = 0,
    IgnoredDuplicate = 1,
    SnapshotWriteFailed = 2,
    ProcessStartFailed = 3,
    ActionDue = 4,
}

public enum LanguageRestartReservationOutcome
{
    Reserved = 0,
    ActionDue = 1,
    Busy = 2,
}

public enum LanguageRestartStartupOutcome
{
    PassiveRestored = 0,
    ActiveRestored = 1,
    DeadlineExpiredPassive = 2,
    RestoreFailed = 3,
    SnapshotInvalid = 4,
    SnapshotInvalidNoClear = 5,
}
