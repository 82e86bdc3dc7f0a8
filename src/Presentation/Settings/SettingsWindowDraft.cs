/*
 * Holds editable copies of the committed settings next to the baseline they came from. The commit
 * code finds changes by comparing each property with Baseline. The constructor and ResetToBaseline
 * copy the same six values, so right after either call no setting differs from the baseline.
 */
using AlwaysAwake.App.Infrastructure.Localization;

namespace AlwaysAwake.App.Presentation.Settings;

public sealed class SettingsWindowDraft
{
    public SettingsWindowDraft(SettingsCommittedBaseline baseline)
    {
        Baseline = baseline;
        AutostartEnabled = baseline.AutostartEnabled;
        RestoreEnabled = baseline.RestoreEnabled;
        NotifyTimerExpired = baseline.NotifyTimerExpired;
        ShowScheduledPcActionWarning = baseline.ShowScheduledPcActionWarning;
        ScheduledAutoEnable = baseline.ScheduledAutoEnable;
        Language = baseline.Language;
    }

    /// <summary>
    /// This can be replaced only through ResetToBaseline, which also resets every editable value,
    /// so the baseline and the draft values always move together.
    /// </summary>
    public SettingsCommittedBaseline Baseline { get; private set; }

    /// <summary>Null when autostart is unavailable.</summary>
    public bool? AutostartEnabled { get; set; }

    public bool RestoreEnabled { get; set; }

    public bool NotifyTimerExpired { get; set; }

    public bool ShowScheduledPcActionWarning { get; set; }

    public bool ScheduledAutoEnable { get; set; }

    public UiLanguagePreference Language { get; set; }

    /// <summary>Rebind draft to the latest committed baseline.</summary>
    public void ResetToBaseline(SettingsCommittedBaseline baseline)
    {
        Baseline = baseline;
        AutostartEnabled = baseline.AutostartEnabled;
        RestoreEnabled = baseline.RestoreEnabled;
        NotifyTimerExpired = baseline.NotifyTimerExpired;
        ShowScheduledPcActionWarning = baseline.ShowScheduledPcActionWarning;
        ScheduledAutoEnable = baseline.ScheduledAutoEnable;
        Language = baseline.Language;
    }
}
