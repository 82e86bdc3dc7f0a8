/*
 * Timer input errors for hours, minutes, time format or date; None is 0.
 */
namespace AlwaysAwake.App.Presentation.Tray;

public enum TimerInputErrorKind
{
    None,
    InvalidHours,
    InvalidMinutes,
    InvalidTimeFormat,
    InvalidDate
}
