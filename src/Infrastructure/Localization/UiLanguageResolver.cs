using System.Globalization;

namespace AlwaysAwake.App.Infrastructure.Localization;

/// <summary>
/// Pure resolution and parse helpers for the UI language.
/// No registry I/O or culture changes.
/// </summary>
public static class UiLanguageResolver
{
    public const string CanonicalSystem = "system";
    public const string CanonicalEn = "en";
    public const string CanonicalRu = "ru";

    /// <summary>
    /// En/Ru are taken as configured; <see cref="UiLanguagePreference.System"/> depends on the UI culture.
    /// </summary>
    public static EffectiveUiLanguage ResolveEffective(
        UiLanguagePreference configured,
        CultureInfo windowsUiCulture) =>
        configured switch
        {
            UiLanguagePreference.En => EffectiveUiLanguage.En,
            UiLanguagePreference.Ru => EffectiveUiLanguage.Ru,
            _ => IsRussianCulture(windowsUiCulture)
                ? EffectiveUiLanguage.Ru
                : EffectiveUiLanguage.En,
        };

    /// <summary>
    /// Unknown or blank raw text parses to System, so for example " EN " resolves to En, while "de"
    /// follows the Windows UI culture.
    /// </summary>
    public static EffectiveUiLanguage ResolveEffectiveFromRaw(
        string? rawConfigured,
        CultureInfo windowsUiCulture) =>
        ResolveEffective(ParseConfigured(rawConfigured), windowsUiCulture);

    /// <summary>
    /// Parse known persisted tokens only, trimmed and case-insensitive.
    /// Null/empty/whitespace or unknown tokens → System.
    /// </summary>
    public static UiLanguagePreference ParseConfigured(string? raw)
    {
        // Null, empty and whitespace-only strings are treated like an unrecognised token.
        if (string.IsNullOrWhiteSpace(raw))
            return UiLanguagePreference.System;

        // Trim and invariant lowercasing make "  Ru " and "RU" match "ru" whatever the current
        // culture is.
        return raw.Trim().ToLowerInvariant() switch
        {
            "system" => UiLanguagePreference.System,
            "en" => UiLanguagePreference.En,
            "ru" => UiLanguagePreference.Ru,
            _ => UiLanguagePreference.System,
        };
    }

    /// <summary>
    /// Canonical persisted token for a preference.
    /// </summary>
    public static string ToCanonicalRaw(UiLanguagePreference preference) =>
        preference switch
        {
            UiLanguagePreference.En => "en",
            UiLanguagePreference.Ru => "ru",
            _ => "system",
        };

    /// <summary>
    /// Russian detection: <see cref="CultureInfo.TwoLetterISOLanguageName"/> == "ru" only.
    /// </summary>
    public static bool IsRussianCulture(CultureInfo culture) =>
        string.Equals(culture.TwoLetterISOLanguageName, "ru", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Вычисление эффективного языка по результату чтения настроек: не Ok → System → язык ОС;
    /// Ok → сохранённый preference.
    /// </summary>
    public static EffectiveUiLanguage ResolveEffectiveFromRead(
        UiLanguageReadResult read,
        CultureInfo windowsUiCulture)
    {
        // Mirrors the bootstrapper: a failed read is treated as System, not as the stored value.
        if (read.Outcome != UiLanguageReadOutcome.Ok)
            return ResolveEffective(UiLanguagePreference.System, windowsUiCulture);

        return ResolveEffective(read.Configured, windowsUiCulture);
    }

    /// <summary>
    /// Язык письма о покупке: Ru → "ru", иначе "en".
    /// </summary>
    public static string ToPurchaseEmailLanguage(EffectiveUiLanguage effective) =>
        effective == EffectiveUiLanguage.Ru ? "ru" : "en";
}
