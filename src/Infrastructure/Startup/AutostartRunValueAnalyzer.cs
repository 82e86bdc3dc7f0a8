/*
 * Delegates for reading, writing and deleting registry values by subkey and value name, plus enums
 * for the actual autostart state and mutation outcomes.
 */
namespace AlwaysAwake.App.Infrastructure.Startup;

public delegate object? RegistryValueReader(string subkey, string valueName);

public delegate void RegistryStringWriter(string subkey, string valueName, string value);

public delegate void RegistryValueDeleter(string subkey, string valueName);

public enum AutostartActualState
{
    Disabled = 0,
    Enabled = 1,
    LegacyEnabled = 2,
    Conflict = 3,
    ReadError = 4,
}

public enum AutostartMutationOutcome
{
    Succeeded = 0,
    Blocked = 1,
    WriteError = 2,
}
