/*
 * Accepts a timer duration between MinTimerDuration and MaxCustomTimerDuration, both bounds
 * inclusive. Otherwise it reports DurationTooShort or DurationTooLong; on success it reports None.
 */
using AlwaysAwake.App.Core;

namespace AlwaysAwake.App.Timing;

public static class TimerDurationValidator
{
    public static bool TryValidate(TimeSpan duration, out TimerValidationErrorKind errorKind)
    {
        if (duration < CoreConstants.MinTimerDuration)
        {
            errorKind = TimerValidationErrorKind.DurationTooShort;
            return false;
        }

        if (duration > CoreConstants.MaxCustomTimerDuration)
        {
            errorKind = TimerValidationErrorKind.DurationTooLong;
            return false;
        }

        errorKind = TimerValidationErrorKind.None;
        return true;
    }
}
