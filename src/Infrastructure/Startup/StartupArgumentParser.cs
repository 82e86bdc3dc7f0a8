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
