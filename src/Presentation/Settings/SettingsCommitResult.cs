/*
 * Result of a settings commit, with an optional error message and committed baseline that both
 * default to null.
 */
namespace AlwaysAwake.App.Presentation.Settings;

public sealed record SettingsCommitResult(
    SettingsCommitOutcome Outcome,
    string? ErrorMessage = null,
    SettingsCommittedBaseline? CommittedBaseline = null);
