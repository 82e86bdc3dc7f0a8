/*
 * Accepts a UTC deadline only if it is strictly after now and no further away than
 * MaxCustomTimerDuration, that limit included. A deadline equal to now gives DeadlineNotInFuture.
 */
using AlwaysAwake.App.Core;

namespace AlwaysAwake.App.Timing;

public static class TimerDeadlineValidator
{
    public static bool TryValidateUtcDeadline(DateTimeOffset deadlineUtc, DateTimeOffset nowUtc, out TimerValidationErrorKind errorKind)
    {
        var delta = deadlineUtc - nowUtc;
        if (delta <= TimeSpan.Zero)
        {
            errorKind = TimerValidationErrorKind.DeadlineNotInFuture;
            return false;
        }

        if (delta > CoreConstants.MaxCustomTimerDuration)
        {
            errorKind = TimerValidationErrorKind.DeadlineTooFar;
            return false;
        }

        errorKind = TimerValidationErrorKind.None;
        return true;
    }
}
