/*
 * Preference reads report Absent, Confirmed or ReadError; writes add ReadBackMismatch besides
 * success and write error.
 */
namespace AlwaysAwake.App.Infrastructure.Settings;

public enum ScheduledPcActionPreferenceReadOutcome
{
    Absent = 0,
    Confirmed = 1,
    ReadError = 2,
}

public enum ScheduledPcActionPreferenceWriteOutcome
{
    Succeeded = 0,
    WriteError = 1,
    ReadBackMismatch = 2,
}
