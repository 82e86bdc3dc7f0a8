/*
 * Outcome of that dialog: whether it was confirmed, and the anti-sleep choice.
 */
namespace AlwaysAwake.App.Presentation.Tray;

public sealed record ScheduledPcActionArmDialogResult(bool Confirmed, bool AutoEnableAntiSleep);
