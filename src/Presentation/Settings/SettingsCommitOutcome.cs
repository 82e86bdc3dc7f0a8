/*
 * Result of committing settings, naming the failure kind; Succeeded is 0.
 */
namespace AlwaysAwake.App.Presentation.Settings;

public enum SettingsCommitOutcome
{
    Succeeded = 0,
    AutostartFailed = 1,
    PersistenceFailed = 2,
    SnapshotSideEffectFailed = 3,
}
