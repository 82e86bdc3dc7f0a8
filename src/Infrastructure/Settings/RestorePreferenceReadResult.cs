namespace AlwaysAwake.App.Infrastructure.Settings;

/// <summary>
/// Enabled is meaningful only when Outcome is Ok; a read error reports false.
/// </summary>
public sealed record RestorePreferenceReadResult(
    RestorePreferenceReadOutcome Outcome,
    bool Enabled);
