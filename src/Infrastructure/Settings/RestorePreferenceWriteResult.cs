namespace AlwaysAwake.App.Infrastructure.Settings;

public sealed record RestorePreferenceWriteResult(RestorePreferenceWriteOutcome Outcome);
