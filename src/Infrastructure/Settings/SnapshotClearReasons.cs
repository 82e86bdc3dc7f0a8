/*
 * Lowercase reason strings for clearing a snapshot: explicit exit, restore or autostart turned
 * off, invalid, expired or failed restore, passive transition, and error stop.
 */
namespace AlwaysAwake.App.Infrastructure.Settings;

public static class SnapshotClearReasons
{
    public const string ExplicitExit = "explicit_exit";
    public const string RestoreOff = "restore_off";
    public const string AutostartOff = "autostart_off";
    public const string RestoreInvalid = "restore_invalid";
    public const string RestoreExpired = "restore_expired";
    public const string RestoreFailed = "restore_failed";
    public const string PassiveTransition = "passive_transition";
    public const string ErrorStopped = "error_stopped";
}
