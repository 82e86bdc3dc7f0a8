/*
 * Maps timer failure and validation enums to localized user messages, formats a readable deadline
 * preview, and supplies enum names as log codes. Unmapped enum values give an empty string, except
 * in the controller-failure overload, which gives null.
 */
using AlwaysAwake.App.Core;
using AlwaysAwake.App.Infrastructure.Localization;
using AlwaysAwake.App.Timing;

namespace AlwaysAwake.App.Presentation.Tray;

public static class TimerUserMessages
{
    /// <summary>
    /// Each of the two scheduling failures gets its own message: one for failing on activation and
    /// one for replacing an active schedule.
    /// </summary>
    public static string? For(AppControllerFailureKind failureKind)
        => failureKind switch
        {
            AppControllerFailureKind.TimerScheduleFailedOnActivate =>
                AppResources.Get("Timer.Error.ActivateScheduleFailed"),
            AppControllerFailureKind.TimerScheduleFailedWhileActive =>
                AppResources.Get("Timer.Error.ReplaceScheduleFailed"),
            _ => null,
        };

    /// <summary>
    /// A too-long duration and a too-far deadline share the DurationTooLong message.
    /// </summary>
    public static string For(TimerValidationErrorKind errorKind)
        => errorKind switch
        {
            TimerValidationErrorKind.DurationTooShort => AppResources.Get("Timer.Validation.DurationTooShort"),
            TimerValidationErrorKind.DurationTooLong => AppResources.Get("Timer.Validation.DurationTooLong"),
            TimerValidationErrorKind.DeadlineNotInFuture => AppResources.Get("Timer.Validation.InvalidTimeFormat"),
            TimerValidationErrorKind.DeadlineTooFar => AppResources.Get("Timer.Validation.DurationTooLong"),
            TimerValidationErrorKind.InvalidLocalTimeNotExists => AppResources.Get("Timer.Validation.InvalidLocalTime"),
            _ => string.Empty,
        };

    public static string For(DeadlineCalculationFailureKind failureKind)
        => failureKind switch
        {
            DeadlineCalculationFailureKind.InvalidLocalTimeNotExists =>
                AppResources.Get("Timer.Validation.InvalidLocalTime"),
            _ => string.Empty,
        };

    public static string For(TimerInputErrorKind errorKind)
        => errorKind switch
        {
            TimerInputErrorKind.InvalidHours => AppResources.Get("Timer.Validation.InvalidHours"),
            TimerInputErrorKind.InvalidMinutes => AppResources.Get("Timer.Validation.InvalidMinutes"),
            TimerInputErrorKind.InvalidTimeFormat => AppResources.Get("Timer.Validation.InvalidTimeFormat"),
            TimerInputErrorKind.InvalidDate => AppResources.Get("Timer.Validation.InvalidDate"),
            _ => string.Empty,
        };

    public static string FormatLocalPreview(DateOnly localDate, TimeOnly localTime, DateOnly localToday)
    {
        // The backslashes make ':' and '.' literal rather than culture separators.
        var timeText = localTime.ToString("HH\\:mm");
        // Today and tomorrow are compared against the caller's localToday, not the clock, so the
        // result depends only on the arguments.
        if (localDate == localToday)
        {
            return string.Format(AppResources.Get("Timer.Preview.Today"), timeText);
        }

        // Dates two or more days ahead, or in the past, use the full dd.MM.yyyy form. The time is
        // always 24-hour HH:mm, so 7:05 PM becomes "19:05".
        if (localDate == localToday.AddDays(1))
        {
            return string.Format(AppResources.Get("Timer.Preview.Tomorrow"), timeText);
        }

        return string.Format(
            AppResources.Get("Timer.Preview.Date"),
            localDate.ToString("dd\\.MM\\.yyyy"),
            timeText);
    }

    /// <summary>
    /// Log codes are the enum member names, such as InvalidHours, and do not depend on the UI
    /// language.
    /// </summary>
    public static string ValidationLogCode(TimerValidationErrorKind errorKind)
        => errorKind.ToString();

    public static string ValidationLogCode(TimerInputErrorKind errorKind)
        => errorKind.ToString();

    public static string ValidationLogCode(DeadlineCalculationFailureKind errorKind)
        => errorKind.ToString();
}
