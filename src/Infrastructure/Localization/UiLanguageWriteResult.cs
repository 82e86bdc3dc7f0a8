namespace AlwaysAwake.App.Infrastructure.Localization;

/// <summary>
/// Result of a best-effort write of the UI language setting.
/// </summary>
public sealed record UiLanguageWriteResult(UiLanguageWriteOutcome Outcome);
