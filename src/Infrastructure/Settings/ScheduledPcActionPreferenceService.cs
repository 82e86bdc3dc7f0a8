/*
 * Stores a boolean preference as a DWORD under the current user's settings subkey and reports each
 * attempt as a result record instead of throwing. Read sorts the raw value into Absent, Confirmed
 * with a parsed flag, or ReadError. Write stores 1 or 0, then calls Read to check that the value
 * really landed. Registry access goes through two delegates, which default to the static
 * HKEY_CURRENT_USER helpers at the bottom.
 */
using Microsoft.Win32;
using AlwaysAwake.App.Infrastructure.Startup;

namespace AlwaysAwake.App.Infrastructure.Settings;

public sealed class ScheduledPcActionPreferenceService
{
    internal const string ValueName = "AutoEnableAntiSleepWhenScheduling";

    private const string SettingsSubKey = WindowsRestoreSettingsStore.SettingsSubkey;

    private readonly WindowsRestoreSettingsStore _store;
    private readonly RegistryValueReader _readValue;
    private readonly RegistryDwordWriter _writeDword;

    public ScheduledPcActionPreferenceService(
        WindowsRestoreSettingsStore store,
        RegistryValueReader? readValue = null,
        RegistryDwordWriter? writeDword = null)
    {
        _store = store;
        // Omitted delegates fall back to the real registry helpers below.
        _readValue = readValue ?? DefaultReadValue;
        _writeDword = writeDword ?? DefaultWriteDword;
    }

    public ScheduledPcActionPreferenceReadResult Read()
    {
        try
        {
            object? raw = _readValue(SettingsSubKey, ValueName);
            if (raw is null)
            {
                return new ScheduledPcActionPreferenceReadResult(ScheduledPcActionPreferenceReadOutcome.Absent);
            }

            // A DWORD of 1 reads as true, and a string "false" also reads as true because only "0"
            // counts as off. Other kinds, such as binary data, read as false but still count as
            // Confirmed.
            bool parsed = raw switch
            {
                int i => i != 0,
                long l => l != 0L,
                string s => s != "0",
                _ => false
            };

            return new ScheduledPcActionPreferenceReadResult(ScheduledPcActionPreferenceReadOutcome.Confirmed, parsed);
        }
        catch
        {
            // Any exception from the reader, including an injected one, ends up here.
            return new ScheduledPcActionPreferenceReadResult(ScheduledPcActionPreferenceReadOutcome.ReadError);
        }
    }

    public ScheduledPcActionPreferenceWriteResult Write(bool enabled)
    {
        try
        {
            _writeDword(SettingsSubKey, ValueName, enabled ? 1 : 0);
            // Read catches its own exceptions, so a failed readback yields ReadBackMismatch rather
            // than WriteError.
            var readback = Read();
            return readback.Outcome != ScheduledPcActionPreferenceReadOutcome.Confirmed ||
                   readback.ConfirmedValue != enabled
                ? new ScheduledPcActionPreferenceWriteResult(ScheduledPcActionPreferenceWriteOutcome.ReadBackMismatch)
                : new ScheduledPcActionPreferenceWriteResult(ScheduledPcActionPreferenceWriteOutcome.Succeeded, enabled);
        }
        catch
        {
            // Only exceptions thrown by the writer reach this branch.
            return new ScheduledPcActionPreferenceWriteResult(ScheduledPcActionPreferenceWriteOutcome.WriteError);
        }
    }

    /// <summary>
    /// With a null default, both a missing subkey and a missing value return null, which Read
    /// reports as Absent.
    /// </summary>
    private static object? DefaultReadValue(string subkey, string valueName) =>
        Registry.GetValue(@"HKEY_CURRENT_USER\" + subkey, valueName, null);

    /// <summary>
    /// CreateSubKey opens or creates the key; a null result becomes an exception, which Write
    /// reports as WriteError.
    /// </summary>
    private static void DefaultWriteDword(string subkey, string valueName, int value)
    {
        using RegistryKey key = Registry.CurrentUser.CreateSubKey(subkey, writable: true)
            ?? throw new InvalidOperationException("Registry subkey unavailable.");
        key.SetValue(valueName, value, RegistryValueKind.DWord);
    }
}
