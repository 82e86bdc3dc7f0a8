/*
 * Checks a signed paid-lease token against this device's identity and the current time, returning
 * the expiry on success or the first failing check. Verify decodes the three parts, checks the
 * header algorithm and the Ed25519 signature, then checks each claim's presence, JSON type and
 * match with the context, and finally the lifetime. The public key is parsed once and reused for
 * every call.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using AlwaysAwake.App.Infrastructure.Logging;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace AlwaysAwake.App.Infrastructure.Security;

/// <summary>
/// Verifies a server-signed paid lease: a compact <c>header.payload.signature</c> token of
/// base64url parts, signed with Ed25519 (<c>alg</c> EdDSA) by the licence server's key. The checks
/// run in the order of <see cref="PaidLeaseValidationFailure"/> and the first failure is returned.
/// </summary>
public sealed class LeaseVerifier
{
    internal const string PaidLeaseType = "paid";
    /// <summary>Tolerated clock difference for the issue time.</summary>
    private static readonly TimeSpan ClockSkew = TimeSpan.FromMinutes(5);

    private readonly ILocalLogger _logger;
    private readonly Ed25519PublicKeyParameters _publicKey;

    /// <param name="publicKey">Base64url DER SubjectPublicKeyInfo of the server's Ed25519 key.</param>
    public LeaseVerifier(ILocalLogger logger, string publicKey)
    {
        _logger = logger;
        // A malformed base64url string throws from DecodeFromChars, and a key of another algorithm
        // fails the cast, so a bad key stops construction rather than each later verification.
        _publicKey = (Ed25519PublicKeyParameters)PublicKeyFactory.CreateKey(Base64Url.DecodeFromChars(publicKey));
    }

    public PaidLeaseValidationResult VerifyPaidLease(string signedLease, PaidLeaseValidationContext context)
    {
        // Only the failure kind is logged, never the token or its claims.
        var result = Verify(signedLease, context);
        if (!result.IsValid)
            _logger.LogWarning($"paid_lease_rejected failure={result.Failure}");
        return result;
    }

    private PaidLeaseValidationResult Verify(string signedLease, PaidLeaseValidationContext context)
    {
        if (string.IsNullOrWhiteSpace(signedLease))
            return PaidLeaseValidationResult.Fail(PaidLeaseValidationFailure.Empty);

        // Surrounding whitespace is trimmed before splitting; a token with one dot or three gives
        // the wrong part count and fails as Format.
        var parts = signedLease.Trim().Split('.');
        if (parts.Length != 3 || !TryDecodeJson(parts[0], out var header) || !TryDecodeJson(parts[1], out var payload)
            || !TryDecode(parts[2], out var signature))
            return PaidLeaseValidationResult.Fail(PaidLeaseValidationFailure.Format);

        // A missing, non-string or different alg fails as Header before any signature work; other
        // header fields are ignored.
        if (!header.TryGetProperty("alg", out var alg) || alg.ValueKind != JsonValueKind.String || alg.GetString() != "EdDSA")
            return PaidLeaseValidationResult.Fail(PaidLeaseValidationFailure.Header);

        var signer = new Ed25519Signer();
        signer.Init(false, _publicKey);
        // The signature covers the header and payload text exactly as it appears in the token, not
        // re-encoded JSON, so any change to either part fails the check.
        var signedBytes = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
        signer.BlockUpdate(signedBytes, 0, signedBytes.Length);
        if (!signer.VerifySignature(signature))
            return PaidLeaseValidationResult.Fail(PaidLeaseValidationFailure.Signature);

        // Presence is checked first so that a missing claim reports MissingClaim, and so that the
        // GetProperty calls below, which throw on an absent name, run only on present claims.
        string[] required = ["lease_type", "installation_id", "support_id", "fingerprint_version", "fingerprint_hash", "iat", "exp"];
        if (required.Any(name => !payload.TryGetProperty(name, out _)))
            return PaidLeaseValidationResult.Fail(PaidLeaseValidationFailure.MissingClaim);

        // The number kinds are tested first because TryGetInt32 and TryGetInt64 throw on a
        // non-number element; a fractional or out-of-range number, such as a fingerprint_version
        // of 1.5, then fails the Try call as InvalidClaim.
        if (!TryReadString(payload, "lease_type", out var leaseType)
            || !TryReadString(payload, "installation_id", out var installationText) || !Guid.TryParse(installationText, out var installationId)
            || !TryReadString(payload, "support_id", out var supportId)
            || new[] { "fingerprint_version", "iat", "exp" }.Any(name => payload.GetProperty(name).ValueKind != JsonValueKind.Number)
            || !payload.GetProperty("fingerprint_version").TryGetInt32(out var fingerprintVersion)
            || !TryReadString(payload, "fingerprint_hash", out var fingerprintHash) || !FingerprintProvider.TryDecodeRawHash(fingerprintHash, out var leaseBinding)
            || !payload.GetProperty("iat").TryGetInt64(out var issuedAtSeconds)
            || !payload.GetProperty("exp").TryGetInt64(out var expiresAtSeconds))
            return PaidLeaseValidationResult.Fail(PaidLeaseValidationFailure.InvalidClaim);

        if (leaseType != PaidLeaseType)
            return PaidLeaseValidationResult.Fail(PaidLeaseValidationFailure.WrongType);
        if (installationId != context.InstallationId)
            return PaidLeaseValidationResult.Fail(PaidLeaseValidationFailure.WrongInstallation);
        if (!string.Equals(supportId, context.SupportId, StringComparison.Ordinal))
            return PaidLeaseValidationResult.Fail(PaidLeaseValidationFailure.WrongSupportId);
        if (fingerprintVersion != context.FingerprintVersion)
            return PaidLeaseValidationResult.Fail(PaidLeaseValidationFailure.WrongFingerprintVersion);
        // The bindings are compared as raw bytes in constant time; a context hash that cannot be
        // decoded, or one of a different length, fails as WrongDeviceBinding.
        if (!FingerprintProvider.TryDecodeRawHash(context.FingerprintHash, out var deviceBinding)
            || !CryptographicOperations.FixedTimeEquals(leaseBinding, deviceBinding))
            return PaidLeaseValidationResult.Fail(PaidLeaseValidationFailure.WrongDeviceBinding);

        DateTimeOffset issuedAt, expiresAt;
        // FromUnixTimeSeconds throws for seconds outside years 1 to 9999, for example an exp of
        // 10^13, and that throw is mapped to InvalidLifetime.
        try
        {
            issuedAt = DateTimeOffset.FromUnixTimeSeconds(issuedAtSeconds);
            expiresAt = DateTimeOffset.FromUnixTimeSeconds(expiresAtSeconds);
        }
        catch (ArgumentOutOfRangeException)
        {
            return PaidLeaseValidationResult.Fail(PaidLeaseValidationFailure.InvalidLifetime);
        }

        // Skew applies only to the issue time: with now at 12:00, an iat of 12:04 passes and 12:06
        // fails; an exp not later than iat also fails.
        if (expiresAt <= issuedAt || issuedAt > context.NowUtc + ClockSkew)
            return PaidLeaseValidationResult.Fail(PaidLeaseValidationFailure.InvalidLifetime);
        // Expiry has no tolerance: a lease counts as expired from the exact second of exp.
        if (context.NowUtc >= expiresAt)
            return PaidLeaseValidationResult.Fail(PaidLeaseValidationFailure.Expired);

        return new PaidLeaseValidationResult(true, PaidLeaseValidationFailure.None, new PaidLeaseClaims(expiresAt));
    }

    private static bool TryDecode(string part, out byte[] bytes)
    {
        try
        {
            bytes = Base64Url.DecodeFromChars(part);
            // An empty part decodes to zero bytes and is rejected, so a token like "a..c" fails as
            // Format.
            return bytes.Length > 0;
        }
        catch (FormatException)
        {
            bytes = [];
            return false;
        }
    }

    private static bool TryDecodeJson(string part, out JsonElement json)
    {
        json = default;
        if (!TryDecode(part, out var bytes))
            return false;
        try
        {
            json = JsonDocument.Parse(bytes).RootElement;
            // Valid JSON that is not an object, such as an array, is rejected, because
            // TryGetProperty throws on non-object elements.
            return json.ValueKind == JsonValueKind.Object;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private static bool TryReadString(JsonElement payload, string name, out string value)
    {
        var claim = payload.GetProperty(name);
        value = claim.ValueKind == JsonValueKind.String ? claim.GetString()! : string.Empty;
        return claim.ValueKind == JsonValueKind.String;
    }
}

/// <summary>Claims is set only when IsValid; Failure is None then.</summary>
public sealed record PaidLeaseValidationResult(bool IsValid, PaidLeaseValidationFailure Failure, PaidLeaseClaims? Claims)
{
    internal static PaidLeaseValidationResult Fail(PaidLeaseValidationFailure failure) => new(false, failure, null);
}

public sealed record PaidLeaseClaims(DateTimeOffset ExpiresAtUtc);
