using System.Globalization;

namespace AlwaysAwake.App.Infrastructure.Localization;

/// <summary>
/// Итог однократного чтения настроек языка при старте.
/// </summary>
/// <param name="ReadOutcome">Исход чтения настроек.</param>
/// <param name="Configured">
/// При <see cref="UiLanguageReadOutcome.Ok"/> — подтверждённый preference;
/// иначе — <see cref="UiLanguagePreference.System"/>.
/// </param>
/// <param name="EffectiveLanguage">
/// Итоговый язык интерфейса — всегда En или Ru, не System.
/// </param>
/// <param name="RawConfiguredValue">Сырая строка из настроек при успешном чтении; иначе null.</param>
/// <param name="WindowsUiCultureAtStartup">CurrentUICulture на момент старта.</param>
public sealed record UiCultureBootstrapResult(
    UiLanguageReadOutcome ReadOutcome,
    UiLanguagePreference Configured,
    EffectiveUiLanguage EffectiveLanguage,
    string? RawConfiguredValue,
    CultureInfo WindowsUiCultureAtStartup)
{
    /// <summary>
    /// Used when the settings read fails or throws. The preference falls back to System, so the
    /// effective language follows the given UI culture: "ru-RU" gives Ru, anything else gives En.
    /// </summary>
    public static UiCultureBootstrapResult Fallback(CultureInfo windowsUiCulture) =>
        new(
            UiLanguageReadOutcome.ReadError,
            UiLanguagePreference.System,
            UiLanguageResolver.ResolveEffective(UiLanguagePreference.System, windowsUiCulture),
            RawConfiguredValue: null,
            windowsUiCulture);
}
