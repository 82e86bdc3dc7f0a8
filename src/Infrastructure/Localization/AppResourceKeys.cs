/*
 * Holds the tray menu's localisation keys as string constants. Each value is a dotted key: the
 * first segment names the area (Product, Tray or Settings), and the later segments name the menu
 * group and the entry.
 */
namespace AlwaysAwake.App.Infrastructure.Localization;

/// <summary>
/// Resource keys of the tray menu. Where a key with the same role is used literally elsewhere,
/// the constant holds that key.
/// </summary>
public static class AppResourceKeys
{
    public const string ProductName = "Product.Name";
    public const string TrayStatusPassive = "Tray.Status.Passive";
    public const string TrayStatusErrorStopped = "Tray.Status.ErrorStopped";
    public const string TrayCountdown = "Tray.Countdown";
    public const string TrayToggleEnable = "Tray.Toggle.Enable";
    public const string TrayKeepDisplayOn = "Tray.KeepDisplayOn";
    public const string TrayEnableOn = "Tray.EnableOn";
    public const string TrayTimerManualOff = "Tray.Timer.ManualOff";
    public const string TrayTimerPreset30Minutes = "Tray.Timer.Preset30Minutes";
    public const string TrayTimerPreset1Hour = "Tray.Timer.Preset1Hour";
    public const string TrayTimerCustomDuration = "Tray.Timer.CustomDuration";
    public const string TrayTimerUntilLocalTime = "Tray.Timer.UntilLocalTime";
    public const string TrayTimerCancel = "Tray.Timer.Cancel";
    /// <summary>
    /// The constant names in this group shorten the key: each value keeps the ScheduledPcAction
    /// segment that the names leave out, so searching the resources by a constant's name will not
    /// find its key.
    /// </summary>
    public const string TrayScheduledShutdownMenu = "Tray.ScheduledPcAction.ShutdownMenu";
    public const string TrayScheduledRestartMenu = "Tray.ScheduledPcAction.RestartMenu";
    public const string TrayScheduledPreset3Hours = "Tray.ScheduledPcAction.Preset3Hours";
    public const string TrayScheduledAfterAntiSleep = "Tray.ScheduledPcAction.AfterAntiSleep";
    public const string TrayScheduledCountdownShutdown = "Tray.ScheduledPcAction.Countdown.Shutdown";
    public const string TrayScheduledCancel = "Tray.ScheduledPcAction.Cancel";
    public const string TrayScheduledExecuteNow = "Tray.ScheduledPcAction.ExecuteNow";
    public const string TrayScheduledDismiss = "Tray.ScheduledPcAction.Dismiss";
    /// <summary>
    /// Unlike its neighbours, this key sits under the Settings area rather than Tray.
    /// </summary>
    public const string SettingsScheduledPcActionAutoEnable = "Settings.ScheduledPcAction.AutoEnable";
    public const string TrayPurchase = "Tray.Purchase";
    public const string TraySettings = "Tray.Settings";
    public const string TrayExit = "Tray.Exit";
}
