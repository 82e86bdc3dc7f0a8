/*
 * Checks how the Run-key value for autostart is written and how a stored value is classified
 * against the installed executable path. Classify takes the raw value, which may be null or not a
 * string at all, and sorts it into Disabled, Enabled, LegacyEnabled or Conflict.
 */
using AlwaysAwake.App.Infrastructure.Startup;
using Xunit;

namespace AlwaysAwake.App.Tests.Infrastructure;

public sealed class AutostartRunValueParserTests
{
    private const string InstalledPath = @"C:\Program Files\Always Awake\AlwaysAwake.exe";

    [Fact]
    public void WrittenValue_ReadsBackAsEnabled()
    {
        // The canonical value puts the path in quotes so its spaces do not split the command, then
        // appends --autostart. Classifying that value back must give Enabled.
        var written = AutostartRunValueParser.FormatCanonicalRunValue(InstalledPath);

        Assert.Equal("\"" + InstalledPath + "\" --autostart", written);
        Assert.Equal(AutostartActualState.Enabled, AutostartRunValueParser.Classify(written, InstalledPath));
    }

    [Fact]
    public void LegacyValueWithoutArgument_IsLegacyEnabled()
    {
        var legacy = AutostartRunValueParser.FormatLegacyRunValue(InstalledPath);

        Assert.Equal(AutostartActualState.LegacyEnabled, AutostartRunValueParser.Classify(legacy, InstalledPath));
        Assert.True(AutostartRunValueParser.IsAutostartEnabled(AutostartActualState.LegacyEnabled));
    }

    [Fact]
    public void SamePathInAnotherSpelling_IsStillOurs()
    {
        // Lower-case drive and folder names, forward slashes and the ./bin/.. segments all resolve
        // to the installed path, so this value still counts as the app's own.
        var raw = "\"c:/program files/Always Awake/./bin/../AlwaysAwake.exe\" --autostart";

        Assert.Equal(AutostartActualState.Enabled, AutostartRunValueParser.Classify(raw, InstalledPath));
    }

    [Fact]
    public void ForeignOrMalformedValues_AreConflictAndMissingIsDisabled()
    {
        Assert.Equal(AutostartActualState.Disabled, AutostartRunValueParser.Classify(null, InstalledPath));
        Assert.Equal(AutostartActualState.Conflict, AutostartRunValueParser.Classify(new byte[] { 1 }, InstalledPath));
        Assert.Equal(AutostartActualState.Conflict, AutostartRunValueParser.Classify(@"""C:\Other\app.exe"" --autostart", InstalledPath));
        Assert.Equal(AutostartActualState.Conflict, AutostartRunValueParser.Classify("\"" + InstalledPath + "\" --minimized", InstalledPath));
        // The bare installed path, unquoted and with no argument, is a Conflict rather than the
        // legacy form. A quoted relative path is a Conflict too.
        Assert.Equal(AutostartActualState.Conflict, AutostartRunValueParser.Classify(InstalledPath, InstalledPath));
        Assert.Equal(AutostartActualState.Conflict, AutostartRunValueParser.Classify(@"""relative\app.exe""", InstalledPath));
    }
}
