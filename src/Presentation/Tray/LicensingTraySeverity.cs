/*
 * Four licensing tray severity levels, from Normal (0) to Red.
 */
namespace AlwaysAwake.App.Presentation.Tray;

public enum LicensingTraySeverity
{
    Normal,
    Neutral,
    Yellow,
    Red
}
