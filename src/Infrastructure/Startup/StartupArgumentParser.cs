namespace AlwaysAwake.App.Infrastructure.Startup;

/// <summary>
/// Purpose of this launch, derived from the command line.
/// </summary>
public enum StartupIntent
{
    Manual = 0,
    WindowsAutostart = 1,
    PurchaseComplete = 2,
    DevResetLocalLicenseState = 3,
}

/// <summary>
/// Raw parse result; language restart and installer exit are handled before they become a
/// StartupIntent.
/// </summary>
public enum StartupParseKind
{
    Manual = 0,
    WindowsAutostart = 1,
    LanguageChangeRestart = 2,
    InvalidLanguageRestartArgument = 3,
    PurchaseComplete = 4,
    DevResetLocalLicenseState = 5,
    InstallerRequestExit = 6,
}

/// <summary>
/// RestartId is set only for LanguageChangeRestart.
/// </summary>
public sealed record StartupParseResult(StartupParseKind Kind, Guid? RestartId = null);

/// <summary>
/// Reads the launch purpose from the command line. Only the first argument decides; a language
/// restart carries its restart id ("N" form) as the second. Anything unknown is a manual start.
/// </summary>
public static class StartupIntentParser
{
    internal const string LanguageRestartArgument = "--language-restart";
    internal const string PurchaseCompleteArgument = "--purchase-complete";
    internal const string ResetLicenseStateArgument = "--reset-license-state";
    internal const string InstallerExitArgument = "--installer-exit";

    public static StartupParseResult Parse(string[] args)
    {
        if (args.Length == 0)
            return new StartupParseResult(StartupParseKind.Manual);

        return args[0] switch
        {
            AutostartRunValueParser.AutostartArgument => new StartupParseResult(StartupParseKind.WindowsAutostart),
            LanguageRestartArgument => args.Length == 2 && Guid.TryParseExact(args[1], "N", out var restartId) && restartId != Guid.Empty
                ? new StartupParseResult(StartupParseKind.LanguageChangeRestart, restartId)
                : new StartupParseResult(StartupParseKind.InvalidLanguageRestartArgument),
            PurchaseCompleteArgument => new StartupParseResult(StartupParseKind.PurchaseComplete),
            ResetLicenseStateArgument => new StartupParseResult(StartupParseKind.DevResetLocalLicenseState),
            InstallerExitArgument => new StartupParseResult(StartupParseKind.InstallerRequestExit),
            _ => new StartupParseResult(StartupParseKind.Manual),
        };
    }
}
