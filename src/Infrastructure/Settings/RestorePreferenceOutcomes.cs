/*
 * Read and write outcomes for the restore preference, each with success at 0.
 */
namespace AlwaysAwake.App.Infrastructure.Settings;

public enum RestorePreferenceReadOutcome
{
    Ok = 0,
    ReadError = 1,
}

public enum RestorePreferenceWriteOutcome
{
    Succeeded = 0,
    WriteError = 1,
}
