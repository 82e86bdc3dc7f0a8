/*
 * Exposes the current tray theme as a read-only Light or Dark value.
 */
namespace AlwaysAwake.App.Presentation.Tray;

public interface ITrayThemeProvider
{
    TrayThemeVariant Current
    {
        get;
    }

}
