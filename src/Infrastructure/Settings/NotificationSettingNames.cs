/*
 * String constants for notification setting names and one write-failure reason, all lowercase
 * snake_case and compiled into callers as const values.
 */
namespace AlwaysAwake.App.Infrastructure.Settings;

public static class NotificationSettingNames
{
    public const string TimerExpired = "timer_expired";
    public const string WindowHidden = "window_hidden";
    public const string ScheduledPcActionWarning = "scheduled_pc_action_warning";
}

public static class NotificationWriteFailureReasons
{
    public const string ReadBackMismatch = "read_back_mismatch";
}
