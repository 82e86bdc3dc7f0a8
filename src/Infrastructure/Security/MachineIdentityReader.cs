using Microsoft.Win32;

namespace AlwaysAwake.App.Infrastructure.Security;

/// <summary>
/// Reads the Windows machine id (<c>HKLM\SOFTWARE\Microsoft\Cryptography</c>, value
/// <c>MachineGuid</c>) from the 64-bit view, so a 32-bit process sees the same value.
/// </summary>
public sealed class MachineIdentityReader
{
    private const string CryptographySubkey = @"SOFTWARE\Microsoft\Cryptography";
    private const string MachineGuidValueName = "MachineGuid";

    private readonly Func<object?> _readRaw;

    public MachineIdentityReader() : this(ReadRegistryValue)
    {
    }

    internal MachineIdentityReader(Func<object?> readRaw) => _readRaw = readRaw;

    /// <summary>Unavailable when the value is missing, blank, not a string or cannot be read.</summary>
    public MachineIdentity Read()
    {
        try
        {
            return _readRaw() is string raw && !string.IsNullOrWhiteSpace(raw)
                ? new MachineIdentity(true, raw.Trim().ToLowerInvariant(), MachineGuidValueName)
                : MachineIdentity.Unavailable;
        }
        catch (Exception)
        {
            return MachineIdentity.Unavailable;
        }
    }

    private static object? ReadRegistryValue()
    {
        using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = baseKey.OpenSubKey(CryptographySubkey);
        return key?.GetValue(MachineGuidValueName);
    }
}

public sealed record MachineIdentity(bool IsAvailable, string NormalizedId, string? Source)
{
    public static MachineIdentity Unavailable { get; } = new(false, string.Empty, null);
}
