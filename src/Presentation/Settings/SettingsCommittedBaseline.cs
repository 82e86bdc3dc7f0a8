/*
 * The settings values recorded by a commit. AutostartEnabled is nullable, unlike the other flags.
 */
using AlwaysAwake.App.Infrastructure.Localization;

namespace AlwaysAwake.App.Presentation.Settings;

public sealed record SettingsCommittedBaseline(
    bool? AutostartEnabled,
    bool RestoreEnabled,
    bool NotifyTimerExpired,
    bool ShowScheduledPcActionWarning,
    bool ScheduledAutoEnable,
    UiLanguagePreference Language);
