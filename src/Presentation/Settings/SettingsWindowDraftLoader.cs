/*
 * Reads the stored settings into a new draft whose baseline and editable values start out equal.
 * Each read has its own fallback when it does not succeed. The three boolean preferences become
 * false, the language uses LanguageSessionState.LastTrustedConfiguredLanguage, and scheduled
 * auto-enable becomes true. Autostart becomes null when its checkbox would be disabled.
 */
using AlwaysAwake.App.Infrastructure.Localization;
using AlwaysAwake.App.Infrastructure.Settings;
using AlwaysAwake.App.Infrastructure.Startup;

namespace AlwaysAwake.App.Presentation.Settings;

public sealed class SettingsWindowDraftLoader
{
    private readonly WindowsAutostartRegistryManager _autostartManager;
    private readonly WindowsRestoreSettingsStore _restoreSettingsStore;
    private readonly ScheduledPcActionPreferenceService _scheduledPreferenceService;

    public SettingsWindowDraftLoader(
        WindowsAutostartRegistryManager autostartManager,
        WindowsRestoreSettingsStore restoreSettingsStore,
        ScheduledPcActionPreferenceService scheduledPreferenceService)
    {
        _autostartManager = autostartManager;
        _restoreSettingsStore = restoreSettingsStore;
        _scheduledPreferenceService = scheduledPreferenceService;
    }

    public SettingsWindowDraft LoadCommitted()
    {
        var autostartSnapshot = _autostartManager.ReadSnapshot();
        // Null here marks autostart as unavailable. The commit code then treats it as off and will
        // not allow it to be changed to null.
        bool? autostart = AutostartSettingsUi.IsCheckboxEnabled(autostartSnapshot)
            ? AutostartSettingsUi.IsCheckboxChecked(autostartSnapshot)
            : null;

        var restoreRead = _restoreSettingsStore.ReadRestoreAfterWindowsStart();
        // Any outcome other than Ok yields false, whatever Enabled holds.
        var restore = restoreRead.Outcome == RestorePreferenceReadOutcome.Ok && restoreRead.Enabled;

        var notifyRead = _restoreSettingsStore.ReadNotifyOnTimerExpired();
        var notify = notifyRead.Outcome == RestorePreferenceReadOutcome.Ok && notifyRead.Enabled;

        var showWarnRead = _restoreSettingsStore.ReadShowScheduledPcActionWarning();
        var showWarn = showWarnRead.Outcome == RestorePreferenceReadOutcome.Ok && showWarnRead.Enabled;

        var scheduledAutoEnable = ResolveScheduledAutoEnable();

        var languageResult = _restoreSettingsStore.ReadUiLanguage();
        var language = languageResult.Outcome == UiLanguageReadOutcome.Ok
            ? languageResult.Configured
            : LanguageSessionState.LastTrustedConfiguredLanguage;

        var baseline = new SettingsCommittedBaseline(autostart, restore, notify, showWarn, scheduledAutoEnable, language);
        return new SettingsWindowDraft(baseline);
    }

    /// <summary>
    /// Only a Confirmed read returns the stored value. Absent and every other outcome default to
    /// true.
    /// </summary>
    private bool ResolveScheduledAutoEnable()
    {
        var read = _scheduledPreferenceService.Read();
        return read.Outcome switch
        {
            ScheduledPcActionPreferenceReadOutcome.Absent => true,
            ScheduledPcActionPreferenceReadOutcome.Confirmed => read.ConfirmedValue,
            _ => true
        };
    }
}
