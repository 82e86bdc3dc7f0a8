/*
 * Active snapshot read results; Missing is 0, so it is the default.
 */
namespace AlwaysAwake.App.Infrastructure.Settings;

public enum ActiveSnapshotReadOutcome
{
    Missing = 0,
    Ok = 1,
    Malformed = 2,
    Invalid = 3,
}
