/*
 * Produces a device fingerprint as a lowercase hex SHA-256 digest, using one of two schemes.
 * Version 2 hashes "v2|" plus the normalized machine id returned by the injected identity reader,
 * and version 1 hashes machine name, user name and OS version joined by "|". TryGetFingerprint
 * picks the scheme from the version number. TryDecodeRawHash turns a stored 64-character hash back
 * into its 32 raw bytes.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace AlwaysAwake.App.Infrastructure.Security;

/// <summary>
/// Computes the device fingerprint.
/// v2: SHA256("v2|" + normalized machine ID) from <see cref="MachineIdentityReader"/>.
/// v1 (legacy): SHA256(MachineName + "|" + UserName + "|" + OSVersion).
/// </summary>
public sealed class FingerprintProvider
{
    public const int Version = 2;
    public const int LegacyVersion = 1;

    private readonly MachineIdentityReader _identityReader;

    public FingerprintProvider() : this(new MachineIdentityReader())
    {
    }

    /// <summary>
    /// Takes an injected reader in place of a new MachineIdentityReader.
    /// </summary>
    internal FingerprintProvider(MachineIdentityReader identityReader) => _identityReader = identityReader;

    public FingerprintResult TryGetFingerprint() => TryGetFingerprint(Version);

    /// <summary>
    /// Only LegacyVersion selects v1. Any other value, such as 0 or 3, takes the v2 path and
    /// reports Version 2. If the reader reports no identity, the result is unavailable, with a null
    /// hash and source "None".
    /// </summary>
    public FingerprintResult TryGetFingerprint(int version)
    {
        if (version == LegacyVersion)
            return new FingerprintResult(IsAvailable: true, Hash: ComputeLegacyHash(), Version: LegacyVersion, Source: "Legacy");

        var machine = _identityReader.Read();
        if (!machine.IsAvailable)
            return new FingerprintResult(IsAvailable: false, Hash: null, Version: Version, Source: "None");

        var hash = ComputeV2Hash(machine.NormalizedId);
        return new FingerprintResult(IsAvailable: true, Hash: hash, Version: Version, Source: machine.Source);
    }

    /// <summary>
    /// A normalized id "abc" becomes the canonical string "v2|abc" before hashing.
    /// </summary>
    internal static string BuildCanonicalV2(string normalizedMachineId) => "v2|" + normalizedMachineId;

    internal static string ComputeV2Hash(string normalizedMachineId) =>
        HashCanonical(BuildCanonicalV2(normalizedMachineId));

    internal static string ComputeLegacyHash() =>
        HashCanonical($"{Environment.MachineName}|{Environment.UserName}|{Environment.OSVersion}");

    /// <summary>
    /// The 32-byte SHA-256 digest of the UTF-8 bytes becomes 64 lowercase hex characters, which is
    /// exactly the form TryDecodeRawHash accepts.
    /// </summary>
    internal static string HashCanonical(string canonical)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(canonical));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    public static bool TryDecodeRawHash(string hash, out byte[] rawHash)
    {
        rawHash = [];
        // Uppercase hex is rejected here even though Convert.FromHexString would accept it. On
        // every false return, rawHash is left empty.
        if (hash is null || hash.Length != 64 || hash.Any(c => !char.IsAsciiHexDigitLower(c)))
            return false;

        try
        {
            rawHash = Convert.FromHexString(hash);
            return rawHash.Length == 32;
        }
        catch (FormatException)
        {
            rawHash = [];
            return false;
        }
    }
}

public sealed record FingerprintResult(bool IsAvailable, string? Hash, int Version, string? Source);
