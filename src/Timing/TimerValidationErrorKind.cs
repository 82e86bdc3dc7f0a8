/*
 * Timer validation errors for durations, deadlines and nonexistent local times; None is 0.
 */
namespace AlwaysAwake.App.Timing;

public enum TimerValidationErrorKind
{
    None,
    DurationTooShort,
    DurationTooLong,
    DeadlineNotInFuture,
    DeadlineTooFar,
    InvalidLocalTimeNotExists
}
