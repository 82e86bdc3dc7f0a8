/*
 * Holds the UI language state captured once at startup, plus the pending and last trusted
 * configured values that change during the session. Initialize copies the bootstrap result; until
 * it runs, readers see the defaults System, English and the UI culture current at type
 * initialization.
 */
using System.Globalization;
using AlwaysAwake.App.Infrastructure.Localization;

namespace AlwaysAwake.App.Presentation.Settings;

public static class LanguageSessionState
{
    public static UiLanguagePreference ConfiguredLanguageAtStartup { get; private set; } =
        UiLanguagePreference.System;

    public static EffectiveUiLanguage EffectiveLanguageAtStartup { get; private set; } =
        EffectiveUiLanguage.En;

    /// <summary>
    /// Captured when the type initializes, so before Initialize this is the culture at first
    /// access, not necessarily at process start.
    /// </summary>
    public static CultureInfo WindowsUiCultureAtStartup { get; private set; } =
        CultureInfo.CurrentUICulture;

    public static UiLanguagePreference? PendingConfiguredLanguage { get; set; }

    public static UiLanguagePreference LastTrustedConfiguredLanguage { get; private set; } =
        UiLanguagePreference.System;

    public static bool UiLanguageReadFailedAtStartup { get; private set; }

    public static void Initialize(UiCultureBootstrapResult bootstrap)
    {
        ConfiguredLanguageAtStartup = bootstrap.Configured;
        EffectiveLanguageAtStartup = bootstrap.EffectiveLanguage;
        WindowsUiCultureAtStartup = bootstrap.WindowsUiCultureAtStartup;
        LastTrustedConfiguredLanguage = bootstrap.Configured;
        // Any outcome other than Ok, not only an explicit read error, marks the startup read as
        // failed.
        UiLanguageReadFailedAtStartup = bootstrap.ReadOutcome != UiLanguageReadOutcome.Ok;
        PendingConfiguredLanguage = null;
    }

    internal static void MarkTrustedConfigured(UiLanguagePreference preference)
    {
        LastTrustedConfiguredLanguage = preference;
    }

    internal static void ResetForTests()
    {
        ConfiguredLanguageAtStartup = UiLanguagePreference.System;
        EffectiveLanguageAtStartup = EffectiveUiLanguage.En;
        WindowsUiCultureAtStartup = CultureInfo.GetCultureInfo("en-US");
        PendingConfiguredLanguage = null;
        LastTrustedConfiguredLanguage = UiLanguagePreference.System;
        UiLanguageReadFailedAtStartup = false;
    }
}
