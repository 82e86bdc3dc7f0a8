/*
 * Checks the localized resources, in English and Russian, against a tab-separated list of keys and
 * placeholder counts copied beside the test binary. Also checks that legal documents and tray
 * icons are embedded. Each test sets its language through UseLanguage, and Dispose resets
 * AppResources after every test.
 */
using System.Text.RegularExpressions;
using AlwaysAwake.App.Infrastructure.Localization;
using AlwaysAwake.App.Presentation.License;
using AlwaysAwake.App.Presentation.Tray;
using Xunit;

namespace AlwaysAwake.App.Tests.Localization;

/// <summary>AppResources is process-wide, so every test that sets its language lives here.</summary>
public sealed class ResourceTests : IDisposable
{
    /// <summary>
    /// Lines starting with # are skipped. Every other line must hold a key, a tab and an integer
    /// argument count, or the static initializer throws and every test in the class fails.
    /// </summary>
    private static readonly (string Key, int Args)[] Keys = File.ReadLines(Path.Combine(AppContext.BaseDirectory, "Data", "resource-keys.txt"))
        .Where(line => !line.StartsWith('#'))
        .Select(line => line.Split('\t'))
        .Select(parts => (parts[0], int.Parse(parts[1])))
        .ToArray();

    public void Dispose() => AppResources.ResetForTests();

    /// <summary>
    /// Resets before initializing, so the language chosen by an earlier call does not stay in
    /// effect.
    /// </summary>
    private static void UseLanguage(EffectiveUiLanguage language)
    {
        AppResources.ResetForTests();
        AppResources.Initialize(language);
    }

    [Theory]
    [InlineData(EffectiveUiLanguage.En)]
    [InlineData(EffectiveUiLanguage.Ru)]
    public void EveryKey_HasAText_WithExactlyThePlaceholdersItsCallPasses(EffectiveUiLanguage language)
    {
        UseLanguage(language);

        foreach (var (key, args) in Keys)
        {
            var text = AppResources.Get(key);
            // A text equal to its own key is treated as a missing entry.
            Assert.NotEqual(key, text);
            // The distinct placeholder indices, sorted, must be exactly 0 to args-1. A key called
            // with 2 arguments needs {0} and {1}, may repeat them, and must not use {2}.
            var placeholders = Regex.Matches(text, @"\{(\d+)\}").Select(m => int.Parse(m.Groups[1].Value)).Distinct().Order();
            Assert.True(placeholders.SequenceEqual(Enumerable.Range(0, args)), $"{language} {key}: {text}");
            // Formatting with args dummy values throws FormatException on broken braces, which the
            // regex alone would not catch.
            _ = string.Format(text, Enumerable.Range(0, args).Select(i => (object)i).ToArray());
        }

        // Every public field of AppResourceKeys is read as a static string and must appear in the
        // key list, so a new key cannot bypass these checks.
        Assert.All(typeof(AppResourceKeys).GetFields(), field => Assert.Contains(Keys, entry => entry.Key == (string)field.GetValue(null)!));
    }

    [Fact]
    public void RussianSet_IsEmbeddedBesideTheEnglishOne()
    {
        UseLanguage(EffectiveUiLanguage.En);
        var english = AppResources.Get(AppResourceKeys.TrayExit);
        UseLanguage(EffectiveUiLanguage.Ru);

        Assert.NotEqual(english, AppResources.Get(AppResourceKeys.TrayExit));
    }

    [Theory]
    [InlineData(EffectiveUiLanguage.En)]
    [InlineData(EffectiveUiLanguage.Ru)]
    public void EveryLegalDocument_LoadsWithTitleAndText(EffectiveUiLanguage language)
    {
        UseLanguage(language);

        foreach (var kind in Enum.GetValues<LegalDocumentKind>())
        {
            var document = LegalDocumentProvider.Load(kind);
            Assert.False(string.IsNullOrWhiteSpace(document.Title));
            // The text must be longer than 40 characters, so an empty or near-empty document
            // fails; the kind is named in the failure message.
            Assert.True(document.Text.Length > 40, kind.ToString());
        }
    }

    [Fact]
    public void TrayIcons_AreEmbeddedUnderNamesTheIconSetFinds()
    {
        var names = typeof(TrayIconSet).Assembly.GetManifestResourceNames();
        string[] files = ["tray-passive-on-light.ico", "tray-passive-on-dark.ico", "tray-active.ico", "tray-active-clock.ico",
            "tray-active-display.ico", "tray-active-display-clock.ico", "tray-warning.ico", "tray-error.ico"];

        foreach (var file in files)
            Assert.Single(names, name => name.EndsWith(file, StringComparison.OrdinalIgnoreCase));
    }
}
