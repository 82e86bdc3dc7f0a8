/*
 * Decides whether the restore checkbox is enabled and checked, and which single inline message to
 * show, from the autostart snapshot and the restore preference read. Restore is usable only from
 * the installed current executable, with autostart on, a readable autostart state and a successful
 * preference read. GetInlineMessage returns the first message that applies in this order: write
 * failure, preference read error, verification error, non-installed context, autostart read error.
 */
using AlwaysAwake.App.Infrastructure.Localization;
using AlwaysAwake.App.Infrastructure.Settings;
using AlwaysAwake.App.Infrastructure.Startup;
using ExecutionContext = AlwaysAwake.App.Infrastructure.Startup.ExecutionContext;

namespace AlwaysAwake.App.Presentation.Settings;

public static class RestoreSettingsUi
{
    public static string WriteErrorMessage => AppResources.Get("Settings.Error.RestoreWrite");
    public static string ReadErrorMessage => AppResources.Get("Settings.Error.RestoreRead");

    public static bool IsCheckboxEnabled(AutostartSnapshot autostartSnapshot, RestorePreferenceReadResult restorePreference)
    {
        // Uses the actual autostart state as the draft, so before any edit the checkbox follows
        // what is stored.
        return IsCheckboxEnabled(AutostartRunValueParser.IsAutostartEnabled(autostartSnapshot.ActualState), autostartSnapshot, restorePreference);
    }

    /// <summary>
    /// This overload takes the draft autostart value, so restore can become enabled as soon as
    /// autostart is ticked, before the commit.
    /// </summary>
    public static bool IsCheckboxEnabled(
        bool draftAutostartEnabled,
        AutostartSnapshot autostartSnapshot,
        RestorePreferenceReadResult restorePreference)
    {
        // All four conditions must hold. A ReadError autostart state disables the checkbox even
        // when the draft says autostart is on.
        return autostartSnapshot.ExecutionContext == ExecutionContext.InstalledCurrentExecutable
            && draftAutostartEnabled
            && autostartSnapshot.ActualState != AutostartActualState.ReadError
            && restorePreference.Outcome == RestorePreferenceReadOutcome.Ok;
    }

    public static bool IsCheckboxChecked(RestorePreferenceReadResult restorePreference)
    {
        return restorePreference.Outcome == RestorePreferenceReadOutcome.Ok && restorePreference.Enabled;
    }

    public static string? GetInlineMessage(
        AutostartSnapshot autostartSnapshot,
        RestorePreferenceReadResult restorePreference,
        bool lastWriteFailed = false)
    {
        // A failed write comes before any read or context message, so it is always shown first.
        if (lastWriteFailed)
        {
            return WriteErrorMessage;
        }

        if (restorePreference.Outcome == RestorePreferenceReadOutcome.ReadError)
        {
            return ReadErrorMessage;
        }

        // VerificationError comes first, since every other context than the installed executable
        // shows the portable message.
        if (autostartSnapshot.ExecutionContext == ExecutionContext.VerificationError)
        {
            return AutostartSettingsUi.VerificationErrorMessage;
        }

        if (autostartSnapshot.ExecutionContext != ExecutionContext.InstalledCurrentExecutable)
        {
            return AutostartSettingsUi.PortableMessage;
        }

        if (autostartSnapshot.ActualState == AutostartActualState.ReadError)
        {
            return AutostartSettingsUi.ReadErrorMessage;
        }

        _ = AutostartRunValueParser.IsAutostartEnabled(autostartSnapshot.ActualState);

        // Null means there is no message, for example when installed, the autostart state is
        // readable and the preference read is Ok.
        return null;
    }
}
