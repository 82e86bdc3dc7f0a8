/*
 * Maps an autostart snapshot to the settings checkbox and an inline message. The checkbox is
 * enabled only when the snapshot reports the installed current executable, while its checked state
 * comes from parsing the actual state. Messages cover the portable, install-verification failure,
 * conflict and read-error cases.
 */
using AlwaysAwake.App.Infrastructure.Localization;
using AlwaysAwake.App.Infrastructure.Startup;
using ExecutionContext = AlwaysAwake.App.Infrastructure.Startup.ExecutionContext;

namespace AlwaysAwake.App.Presentation.Settings;

public static class AutostartSettingsUi
{
    public static string PortableMessage => AppResources.Get("Settings.Error.Portable");

    public static string VerificationErrorMessage => AppResources.Get("Settings.Error.InstallVerification");

    public static string ConflictMessage => AppResources.Get("Settings.Error.AutostartConflict");

    public static string ReadErrorMessage => AppResources.Get("Settings.Error.AutostartRead");

    public static bool IsCheckboxEnabled(AutostartSnapshot snapshot) =>
        snapshot.ExecutionContext == ExecutionContext.InstalledCurrentExecutable;

    public static bool IsCheckboxChecked(AutostartSnapshot snapshot) =>
        AutostartRunValueParser.IsAutostartEnabled(snapshot.ActualState);

    public static string? GetInlineMessage(AutostartSnapshot snapshot)
    {
        // Conflict and read errors are reported only for the installed executable; the portable
        // and verification-error contexts show their context message regardless of the actual
        // state, and any other combination yields null, meaning no message.
        return snapshot.ExecutionContext switch
        {
            ExecutionContext.PortableOrNotInstalled => PortableMessage,
            ExecutionContext.VerificationError => VerificationErrorMessage,
            ExecutionContext.InstalledCurrentExecutable => snapshot.ActualState switch
            {
                AutostartActualState.Conflict => ConflictMessage,
                AutostartActualState.ReadError => ReadErrorMessage,
                _ => null,
            },
            _ => null,
        };
    }
}
