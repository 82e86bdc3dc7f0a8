/*
 * Delegate that writes an int as a named value under a registry subkey.
 */
namespace AlwaysAwake.App.Infrastructure.Settings;

public delegate void RegistryDwordWriter(string subkey, string valueName, int value);
