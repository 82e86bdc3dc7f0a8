/*
 * Chooses the startup UI language from one settings read, resolved against the UI culture captured
 * at entry. It neither writes settings nor changes any culture.
 */
using AlwaysAwake.App.Infrastructure.Settings;

namespace AlwaysAwake.App.Infrastructure.Localization;

/// <summary>
/// Однократный стартовый выбор языка: чтение настроек + <see cref="UiLanguageResolver"/>.
/// Не пишет настройки.
/// </summary>
public static class UiCultureBootstrapper
{
    public static UiCultureBootstrapResult Apply(WindowsRestoreSettingsStore settingsStore)
    {
        var windowsUi = System.Globalization.CultureInfo.CurrentUICulture;
        // Any non-Ok outcome, or any exception, returns the System fallback with the same captured
        // culture, so Apply never throws.
        try
        {
            var read = settingsStore.ReadUiLanguage();
            if (read.Outcome != UiLanguageReadOutcome.Ok)
                return UiCultureBootstrapResult.Fallback(windowsUi);

            var effective = UiLanguageResolver.ResolveEffective(read.Configured, windowsUi);
            return new UiCultureBootstrapResult(
                UiLanguageReadOutcome.Ok,
                read.Configured,
                effective,
                read.RawValue,
                windowsUi);
        }
        catch
        {
            return UiCultureBootstrapResult.Fallback(windowsUi);
        }
    }
}
