/*
 * Checks how StartupIntentParser maps command-line arguments to a StartupParseKind. No arguments
 * give Manual. Matching is case-sensitive, so --AUTOSTART also falls back to Manual.
 * --language-restart needs a following GUID, and a missing value, unparsable text or Guid.Empty
 * each give InvalidLanguageRestartArgument.
 */
using AlwaysAwake.App.Infrastructure.Startup;
using Xunit;

namespace AlwaysAwake.App.Tests.Startup;

public sealed class StartupIntentParserTests
{
    [Fact]
    public void EachLaunchArgument_GivesItsKind_AndUnknownIsManual()
    {
        Assert.Equal(StartupParseKind.Manual, StartupIntentParser.Parse([]).Kind);
        Assert.Equal(StartupParseKind.WindowsAutostart, StartupIntentParser.Parse(["--autostart"]).Kind);
        Assert.Equal(StartupParseKind.PurchaseComplete, StartupIntentParser.Parse(["--purchase-complete"]).Kind);
        Assert.Equal(StartupParseKind.DevResetLocalLicenseState, StartupIntentParser.Parse(["--reset-license-state"]).Kind);
        Assert.Equal(StartupParseKind.InstallerRequestExit, StartupIntentParser.Parse(["--installer-exit"]).Kind);
        Assert.Equal(StartupParseKind.Manual, StartupIntentParser.Parse(["--AUTOSTART"]).Kind);
    }

    [Fact]
    public void LanguageRestart_CarriesItsIdAndRefusesAMissingOrMalformedOne()
    {
        var restartId = Guid.NewGuid();

        // The id is passed in the "N" format: 32 hex digits without hyphens.
        var parsed = StartupIntentParser.Parse(["--language-restart", restartId.ToString("N")]);

        Assert.Equal(StartupParseKind.LanguageChangeRestart, parsed.Kind);
        Assert.Equal(restartId, parsed.RestartId);
        Assert.Equal(StartupParseKind.InvalidLanguageRestartArgument, StartupIntentParser.Parse(["--language-restart"]).Kind);
        Assert.Equal(StartupParseKind.InvalidLanguageRestartArgument, StartupIntentParser.Parse(["--language-restart", "not-a-guid"]).Kind);
        Assert.Equal(StartupParseKind.InvalidLanguageRestartArgument, StartupIntentParser.Parse(["--language-restart", Guid.Empty.ToString("N")]).Kind);
    }
}
