/*
 * Checks how the stored UI language token is parsed and written back. Also checks how a
 * preference, together with the Windows culture, becomes the language actually shown.
 */
using System.Globalization;
using AlwaysAwake.App.Infrastructure.Localization;
using Xunit;

namespace AlwaysAwake.App.Tests.Infrastructure;

public sealed class UiLanguageResolverTests
{
    private static readonly CultureInfo Russian = CultureInfo.GetCultureInfo("ru-RU");
    private static readonly CultureInfo German = CultureInfo.GetCultureInfo("de-DE");

    [Fact]
    public void StoredTokens_ParseTrimmedAndCaseInsensitive_AndWriteBackCanonical()
    {
        Assert.Equal(UiLanguagePreference.Ru, UiLanguageResolver.ParseConfigured("  RU "));
        Assert.Equal(UiLanguagePreference.En, UiLanguageResolver.ParseConfigured("En"));
        // A token outside the known ones, here de, falls back to System instead of failing.
        Assert.Equal(UiLanguagePreference.System, UiLanguageResolver.ParseConfigured("de"));
        Assert.Equal(UiLanguageResolver.CanonicalRu, UiLanguageResolver.ToCanonicalRaw(UiLanguagePreference.Ru));
        Assert.Equal(UiLanguageResolver.CanonicalSystem, UiLanguageResolver.ToCanonicalRaw(UiLanguagePreference.System));
    }

    [Fact]
    public void System_FollowsWindowsCulture_WhileAChoiceOverridesIt()
    {
        Assert.Equal(EffectiveUiLanguage.Ru, UiLanguageResolver.ResolveEffective(UiLanguagePreference.System, Russian));
        // Under System only a Russian culture yields Ru. Any other culture, German here, yields
        // En.
        Assert.Equal(EffectiveUiLanguage.En, UiLanguageResolver.ResolveEffective(UiLanguagePreference.System, German));
        Assert.Equal(EffectiveUiLanguage.En, UiLanguageResolver.ResolveEffective(UiLanguagePreference.En, Russian));
    }

    [Fact]
    public void FailedRead_FallsBackToSystemLanguage()
    {
        // The failed read still carries En as its preference, yet resolution ignores it and
        // follows the culture, giving Ru for ru-RU.
        var failed = new UiLanguageReadResult(UiLanguageReadOutcome.ReadError, UiLanguagePreference.En, null);

        Assert.Equal(EffectiveUiLanguage.Ru, UiLanguageResolver.ResolveEffectiveFromRead(failed, Russian));
    }
}
