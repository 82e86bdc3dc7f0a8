/*
 * Supports the settings language combo box: LanguageComboItem pairs a preference with localized
 * text, and ToString returns that text so the combo displays it. LanguageSettingsUi builds items,
 * maps selections back to preferences, compares a preference with the stored raw value, picks the
 * inline message and decides whether a restart is needed. Restart decisions resolve against the
 * Windows UI culture captured at startup, not the current one.
 */
using AlwaysAwake.App.Infrastructure.Localization;

namespace AlwaysAwake.App.Presentation.Settings;

public sealed class LanguageComboItem
{
    public LanguageComboItem(UiLanguagePreference preference, string displayText)
    {
        this.Preference = preference;
        this.DisplayText = displayText;
    }

    public UiLanguagePreference Preference { get; }

    public string DisplayText { get; }

    public override string ToString() => DisplayText;
}

public static class LanguageSettingsUi
{
    public static string GetSystemOptionText() => AppResources.Get("Settings.Language.System");

    public static string GetEnglishOptionText() => AppResources.Get("Language.Option.English");

    public static string GetRussianOptionText() => AppResources.Get("Language.Option.Russian");

    public static UiLanguagePreference ResolveComboSelection(object? selectedItem)
    {
        // Anything that is not a LanguageComboItem, including null, falls back to the last trusted
        // configured language rather than System.
        if (selectedItem is not LanguageComboItem item)
        {
            return LanguageSessionState.LastTrustedConfiguredLanguage;
        }

        return item.Preference;
    }

    public static object CreateComboItem(UiLanguagePreference preference) =>
        new LanguageComboItem(preference, GetDisplayText(preference));

    /// <summary>
    /// Any value other than En or Ru, including System, shows the System option text.
    /// </summary>
    public static string GetDisplayText(UiLanguagePreference preference) =>
        preference switch
        {
            UiLanguagePreference.En => GetEnglishOptionText(),
            UiLanguagePreference.Ru => GetRussianOptionText(),
            _ => GetSystemOptionText(),
        };

    public static bool IsSameCanonicalRaw(
        UiLanguagePreference preference,
        UiLanguageReadResult read)
    {
        // Requires a successful read and an ordinal match with the canonical raw text; a failed
        // read never counts as the same value.
        return read.Outcome == UiLanguageReadOutcome.Ok
            && string.Equals(
                UiLanguageResolver.ToCanonicalRaw(preference),
                read.RawValue,
                StringComparison.Ordinal);
    }

    public static string? BuildInlineMessage(string? mutationError, UiLanguageReadResult readResult)
    {
        // A mutation error takes priority over a read error.
        if (!string.IsNullOrEmpty(mutationError))
        {
            return mutationError;
        }

        if (readResult.Outcome == UiLanguageReadOutcome.ReadError)
        {
            return AppResources.Get("Settings.Error.LanguageRead");
        }

        return null;
    }

    public static EffectiveUiLanguage ResolvePendingEffective(UiLanguagePreference configured) =>
        UiLanguageResolver.ResolveEffective(
            configured,
            LanguageSessionState.WindowsUiCultureAtStartup);

    public static bool RequiresLanguageRestart(UiLanguagePreference configured) =>
        ResolvePendingEffective(configured) != LanguageSessionState.EffectiveLanguageAtStartup;
}
