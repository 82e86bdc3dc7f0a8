/*
 * Checks paid-lease verification and the machine fingerprint. A lease is three Base64Url parts
 * joined by dots: a header, a JSON payload matching Context, and a signature. Each malformed
 * variant must stop at the first check it breaks. The fingerprint tests feed MachineIdentityReader
 * fixed values or failures and check what TryGetFingerprint makes of them.
 */
using System.Buffers.Text;
using System.Text;
using AlwaysAwake.App.Infrastructure.Security;
using AlwaysAwake.App.Tests.Support;
using Xunit;

namespace AlwaysAwake.App.Tests.Licensing;

public sealed class LeaseAndIdentityTests
{
    private static readonly LeaseVerifier Verifier = new(NullLogger.Instance, ServerConfig.Ed25519PublicKeyBase64);
    /// <summary>
    /// The payload repeats the installation id, support id, fingerprint version and hash of
    /// Context, so its claims agree with the context they are checked against.
    /// </summary>
    private static readonly PaidLeaseValidationContext Context =
        new(Guid.NewGuid(), "AA-1", FingerprintProvider.Version, new string('a', 64), DateTimeOffset.UtcNow);

    private static string Part(string json) => Base64Url.EncodeToString(Encoding.UTF8.GetBytes(json));

    private static readonly string Payload = Part(
        $$"""{"lease_type":"paid","installation_id":"{{Context.InstallationId}}","support_id":"AA-1","fingerprint_version":2,"fingerprint_hash":"{{Context.FingerprintHash}}","iat":1,"exp":4102444800}""");

    [Fact]
    public void Lease_IsRejectedWithTheFirstFailingCheck()
    {
        // This value has the 64-byte length of an Ed25519 signature but was not made with the
        // server's key, so it decodes yet cannot verify.
        var signature = Base64Url.EncodeToString(new byte[64]);

        // Whitespace alone counts as Empty. Two parts instead of three, or a header that is not
        // Base64Url JSON, is Format. A header naming alg none fails as Header.
        Assert.Equal(PaidLeaseValidationFailure.Empty, Verifier.VerifyPaidLease(" ", Context).Failure);
        Assert.Equal(PaidLeaseValidationFailure.Format, Verifier.VerifyPaidLease(Part("""{"alg":"EdDSA"}""") + "." + Payload, Context).Failure);
        Assert.Equal(PaidLeaseValidationFailure.Format, Verifier.VerifyPaidLease("not-json." + Payload + "." + signature, Context).Failure);
        Assert.Equal(PaidLeaseValidationFailure.Header, Verifier.VerifyPaidLease(Part("""{"alg":"none"}""") + "." + Payload + "." + signature, Context).Failure);

        var tampered = Verifier.VerifyPaidLease(Part("""{"alg":"EdDSA"}""") + "." + Payload + "." + signature, Context);
        Assert.False(tampered.IsValid);
        Assert.Equal(PaidLeaseValidationFailure.Signature, tampered.Failure);
        // A lease that fails its signature check exposes no claims.
        Assert.Null(tampered.Claims);
    }

    [Fact]
    public void Fingerprint_HashesTheNormalisedMachineIdOrIsUnavailable()
    {
        // Leading and trailing spaces and letter case do not change the hash, so both spellings of
        // the same id give equal fingerprints.
        var fromRegistry = new FingerprintProvider(new MachineIdentityReader(() => "  ABCD-1234 ")).TryGetFingerprint();
        var sameId = new FingerprintProvider(new MachineIdentityReader(() => "abcd-1234")).TryGetFingerprint();
        var missing = new FingerprintProvider(new MachineIdentityReader(() => null)).TryGetFingerprint();
        // An id that is missing, or whose read throws, gives an unavailable fingerprint instead of
        // an exception.
        var unreadable = new FingerprintProvider(new MachineIdentityReader(() => throw new UnauthorizedAccessException())).TryGetFingerprint();

        Assert.True(fromRegistry.IsAvailable);
        Assert.Equal(sameId.Hash, fromRegistry.Hash);
        Assert.True(FingerprintProvider.TryDecodeRawHash(fromRegistry.Hash!, out _));
        Assert.False(missing.IsAvailable);
        Assert.Null(missing.Hash);
        Assert.False(unreadable.IsAvailable);
    }
}
