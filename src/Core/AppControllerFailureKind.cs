/*
 * Controller failure kinds with explicit numbers; None is 0, the default value.
 */
namespace AlwaysAwake.App.Core;

public enum AppControllerFailureKind
{
    None = 0,
    InvalidTimerRequest = 1,
    PowerFailed = 2,
    TimerScheduleFailedOnActivate = 3,
    TimerScheduleFailedWhileActive = 4,
    LicenseInvalid = 5,
}
