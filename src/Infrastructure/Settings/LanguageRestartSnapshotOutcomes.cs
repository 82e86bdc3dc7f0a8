/*
 * Read outcomes, clear-reason strings and delete outcomes for the language-restart snapshot; reads
 * add RestartIdMismatch and Expired beyond the four active-snapshot read outcomes.
 */
namespace AlwaysAwake.App.Infrastructure.Settings;

public enum LanguageRestartSnapshotReadOutcome
{
    Missing = 0,
    Ok = 1,
    Malformed = 2,
    Invalid = 3,
    RestartIdMismatch = 4,
    Expired = 5,
}

/// <summary>
/// Lowercase snake_case string constants; being const, their values are compiled into every caller.
/// </summary>
public static class LanguageRestartSnapshotClearReasons
{
    public const string Consumed = "consumed";
    public const string Invalid = "invalid";
    public const string Expired = "expired";
    public const string RestartFailed = "restart_failed";
    public const string WriteFailed = "write_failed";
    public const string ProcessStartFailed = "process_start_failed";
    public const string MutexTimeout = "mutex_timeout";
}

public enum LanguageRestartSnapshotDeleteOutcome
{
    Succeeded = 0,
    SkippedMissing = 1,
    SkippedMismatch = 2,
    Failed = 3,
}
