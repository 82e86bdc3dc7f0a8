/*
 * Light or Dark tray theme; Light is the 0 default.
 */
namespace AlwaysAwake.App.Presentation.Tray;

public enum TrayThemeVariant
{
    Light,
    Dark
}
