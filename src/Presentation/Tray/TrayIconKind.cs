/*
 * Seven tray icons: passive, four active variants, warning and error stopped.
 */
namespace AlwaysAwake.App.Presentation.Tray;

public enum TrayIconKind
{
    Passive,
    Active,
    ActiveClock,
    ActiveDisplay,
    ActiveDisplayClock,
    Warning,
    ErrorStopped
}
