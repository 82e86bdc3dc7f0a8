/*
 * Runs A2ApiClient against a local HTTP server started for each test. The tests cover installation
 * registration, licence checks, purchase sessions, owner verification by a one-time code, and
 * activation. InitializeAsync starts the server and points the client at its base address;
 * DisposeAsync releases the client before the server. Server time only moves when the test calls
 * _server.Time.Advance, so expiry is reached without waiting. Failures are judged by the kind
 * carried in LicenseCheckException or PurchaseSessionException, and by the codes the app's mappers
 * derive from them.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using AlwaysAwake.App.Application.License;
using AlwaysAwake.App.Domain.License;
using AlwaysAwake.App.Infrastructure.Network;
using AlwaysAwake.App.Infrastructure.Security;
using AlwaysAwake.App.Infrastructure.Storage;
using AlwaysAwake.App.Tests.Support;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Xunit;

namespace AlwaysAwake.App.Tests.Licensing;

public sealed class A2ApiClientTests : IAsyncLifetime
{
    private const string DeviceToken = "device-token-1";
    /// <summary>
    /// A 64-character hash of repeated 'a', sent by every request in this class, including the
    /// second installation in the ownership test.
    /// </summary>
    private static readonly string FingerprintHash = new('a', 64);
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own installation id.
    /// </summary>
    private readonly Guid _installationId = Guid.NewGuid();
    private StandInServer _server = null!;
    private A2ApiClient _client = null!;

    public async Task InitializeAsync()
    {
        _server = await StandInServer.StartAsync();
        _client = new A2ApiClient(_server.BaseAddress);
    }

    public async Task DisposeAsync()
    {
        _client.Dispose();
        await _server.DisposeAsync();
    }

    /// <summary>
    /// Registers _installationId with fingerprint version 2 and DeviceToken. Most tests call this
    /// first, because their later calls act on behalf of a registered installation.
    /// </summary>
    private Task<RegisterInstallationResponse> RegisterAsync() =>
        _client.RegisterInstallationAsync(new RegisterInstallationRequest(_installationId, 2, FingerprintHash, DeviceToken, "PC"), default);

    [Fact]
    public async Task RegisteredInstallation_IsRefusedAsTrialExpiredWithoutLease()
    {
        var registered = await RegisterAsync();

        // The check repeats the id, fingerprint and token used at registration, so the server
        // matches it to that installation.
        var licence = await _client.CheckLicenseAsync(new LicenseCheckRequest(_installationId, 2, FingerprintHash, DeviceToken), default);

        Assert.False(string.IsNullOrEmpty(registered.SupportId));
        Assert.Equal(registered.SupportId, licence.SupportId);
        Assert.Equal("TRIAL_EXPIRED", licence.LicenseState);
        Assert.Null(licence.SignedLease);
        // The trial end equals the server's current time, so a just-registered installation is
        // already past its trial on this server and gets no signed lease.
        Assert.Equal(_server.Time.GetUtcNow(), licence.TrialExpiresAt);
    }

    [Fact]
    public async Task CheckOfUnknownInstallation_IsDefinitiveWithItsStatus_AndAnOffContractAnswerCarriesNone()
    {
        var request = new LicenseCheckRequest(_installationId, 2, FingerprintHash, DeviceToken);
        // A second server on a free loopback port answers the check route with a bare JSON string
        // instead of a licence object. The reply succeeds at HTTP level but does not fit the
        // contract.
        await using var offContract = WebApplication.Create(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);
        offContract.MapPost("/api/licenses/check", () => Results.Text("\"not a licence\"", "application/json"));
        await offContract.StartAsync();
        using var offContractClient = new A2ApiClient(new Uri(offContract.Urls.First() + "/"));

        // _installationId was never registered on the main server, so this check is answered with
        // 404 and classified as Definitive.
        var ex = await Assert.ThrowsAsync<LicenseCheckException>(() => _client.CheckLicenseAsync(request, default));
        var contract = await Assert.ThrowsAsync<LicenseCheckException>(() => offContractClient.CheckLicenseAsync(request, default));

        Assert.Equal(LicenseCheckFailureKind.Definitive, ex.Kind);
        Assert.Equal(HttpStatusCode.NotFound, ex.StatusCode);
        // LicenseSupervisor records a status-less failure as CONTRACT_ERROR rather than HTTP_200.
        Assert.Equal(LicenseCheckFailureKind.Contract, contract.Kind);
        Assert.Null(contract.StatusCode);
    }

    [Fact]
    public async Task CheckAgainstUnreachableServer_IsTransient()
    {
        // Binding to port 0 lets the OS pick a free port. Stopping the listener at once leaves
        // that port closed, so the client's connection fails and the failure is Transient.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        using var offline = new A2ApiClient(new Uri($"http://127.0.0.1:{port}/"));

        var ex = await Assert.ThrowsAsync<LicenseCheckException>(() =>
            offline.CheckLicenseAsync(new LicenseCheckRequest(_installationId, 2, FingerprintHash, DeviceToken), default));

        Assert.Equal(LicenseCheckFailureKind.Transient, ex.Kind);
    }

    [Fact]
    public async Task PurchaseSession_StaysUnpaidUntilItExpires()
    {
        await RegisterAsync();

        // The second call sends the same key, built from the installation id, and the test expects
        // it to return the same session rather than a new one.
        var session = await PurchaseAsync(_installationId, DeviceToken, null);
        var again = await PurchaseAsync(_installationId, DeviceToken, null);
        var pending = await _client.GetPurchaseSessionStatusAsync(session.PurchaseSessionId, DeviceToken, default);
        // Moves the server clock forward by exactly the time left until ExpiresAt. The status read
        // at that instant must already report Expired.
        _server.Time.Advance(session.ExpiresAt - _server.Time.GetUtcNow());
        var expired = await _client.GetPurchaseSessionStatusAsync(session.PurchaseSessionId, DeviceToken, default);

        Assert.Equal(session.PurchaseSessionId, again.PurchaseSessionId);
        Assert.StartsWith(_server.BaseAddress.ToString(), session.ConfirmationUrl);
        Assert.Equal(PurchaseServerStatusKind.Pending, PurchaseServerStatusMapping.Map(pending.Status).Kind);
        Assert.Equal(PurchaseSessionStatus.Expired, PurchaseServerStatusMapping.Map(expired.Status).TerminalStatus);
    }

    [Fact]
    public async Task PurchaseWithEmailOfAnotherInstallation_NeedsTheOwnerCodeAndStaysUnpaid()
    {
        var otherId = Guid.NewGuid();
        // A second installation buys first with the same email address, so that address already
        // belongs to it when _installationId tries to buy.
        await _client.RegisterInstallationAsync(new RegisterInstallationRequest(otherId, 2, FingerprintHash, "device-token-2", "PC"), default);
        await PurchaseAsync(otherId, "device-token-2", null);
        await RegisterAsync();

        // Without an owner challenge the purchase is refused, and the mapper reports the refusal
        // as OWNER_AUTH_REQUIRED.
        var refused = await Assert.ThrowsAsync<PurchaseSessionException>(() => PurchaseAsync(_installationId, DeviceToken, null));
        var console = new StringWriter();
        var previousOut = Console.Out;
        // The one-time code is read from console output, so standard output is captured while
        // ownership is started. Console.Out is process-wide, so it is restored in finally even if
        // the call throws.
        Console.SetOut(console);
        PurchaseOwnerStartResponse started;
        try
        {
            started = await _client.StartPurchaseOwnershipAsync(new PurchaseOwnerStartRequest(_installationId, DeviceToken, "a@example.invalid", "en"), default);
        }
        finally
        {
            Console.SetOut(previousOut);
        }

        // Picks the six digits that follow the challenge id in the captured output; the doubled
        // braces in the interpolated string produce the regex quantifier {6}. If nothing matches,
        // the code is empty and verification fails.
        var code = Regex.Match(console.ToString(), $@"challenge {started.ChallengeId:D}\): (\d{{6}})").Groups[1].Value;
        var verified = await _client.VerifyPurchaseOwnershipAsync(new PurchaseOwnerVerifyRequest(_installationId, DeviceToken, started.ChallengeId, code), default);
        // This time the verified challenge id goes into the purchase, which lets the session be
        // created. The session then stays pending, since nothing pays it.
        var session = await PurchaseAsync(_installationId, DeviceToken, started.ChallengeId);
        var status = await _client.GetPurchaseSessionStatusAsync(session.PurchaseSessionId, DeviceToken, default);

        Assert.Equal("OWNER_AUTH_REQUIRED", PurchaseCreateErrorMapper.Map(refused));
        Assert.True(verified.Success);
        Assert.Equal(PurchaseServerStatusKind.Pending, PurchaseServerStatusMapping.Map(status.Status).Kind);
    }

    private async Task<CreatePurchaseSessionResponse> PurchaseAsync(Guid installationId, string deviceToken, Guid? ownerChallengeId)
    {
        // Each purchase first records a legal acceptance, because the session request that follows
        // needs its id.
        var acceptance = await _client.CreateLegalAcceptanceAsync(
            new CreateLegalAcceptanceRequest(installationId, "a@example.invalid", "PC_1", ["PERSONAL_DATA_CONSENT"], "en", "2026-12-01T09:00:00Z", "1.0.0"), default);
        var request = new CreatePurchaseSessionRequest(installationId, "PC_1", "a@example.invalid", "sbp", "en", acceptance.LegalAcceptanceId, ownerChallengeId);
        // The key is a fixed prefix plus the installation id in N format, so every purchase for
        // one installation reuses one key.
        return await _client.CreatePurchaseSessionAsync(request, "key-" + installationId.ToString("N"), deviceToken, default);
    }

    [Fact]
    public async Task PurchaseWithForeignDeviceToken_FailsAsAuthentication()
    {
        await RegisterAsync();
        // The legal acceptance id does not refer to a real acceptance, and the device token below
        // belongs to no installation. The expected failure is Authentication, mapped to
        // DEVICE_AUTHENTICATION.
        var request = new CreatePurchaseSessionRequest(_installationId, "PC_1", "a@example.invalid", "sbp", "en", "none");

        var ex = await Assert.ThrowsAsync<PurchaseSessionException>(() =>
            _client.CreatePurchaseSessionAsync(request, "key-2", "someone-else", default));

        Assert.Equal(PurchaseFailureCategory.Authentication, ex.Category);
        Assert.Equal("DEVICE_AUTHENTICATION", PurchaseCreateErrorMapper.Map(ex));
    }

    [Fact]
    public async Task OwnerCode_WrongCodeIsRefusedForTheSameChallenge()
    {
        await RegisterAsync();
        var started = await _client.StartPurchaseOwnershipAsync(new PurchaseOwnerStartRequest(_installationId, DeviceToken, "a@example.invalid", "en"), default);

        // A wrong code yields a result with Success false rather than an exception. The result
        // names the same challenge, with reason OTP_INVALID.
        var verified = await _client.VerifyPurchaseOwnershipAsync(new PurchaseOwnerVerifyRequest(_installationId, DeviceToken, started.ChallengeId, "not-the-code"), default);

        Assert.False(verified.Success);
        Assert.Equal(started.ChallengeId, verified.ChallengeId);
        Assert.Equal("OTP_INVALID", verified.ReasonCode);
    }

    [Fact]
    public async Task ActivationByKey_IsRefusedAndShownAsInvalidKey()
    {
        await RegisterAsync();
        // The protected store file sits in a new random folder under the temp path, so no earlier
        // run's stored state is read.
        var store = new DpapiProtectedStore(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "store.dat"));
        // The supervisor is built from real providers, a fixed machine identity and the same
        // client. Here it is only used to apply the activation response.
        using var supervisor = new LicenseSupervisor(
            new InstallationIdProvider(store),
            store,
            new FingerprintProvider(new MachineIdentityReader(() => "machine")),
            _client,
            new LeaseVerifier(NullLogger.Instance, ServerConfig.Ed25519PublicKeyBase64),
            NullLogger.Instance);

        // This server refuses activation by licence key. The response becomes Error, which the
        // flow shows as the business-error panel with the invalid-key text.
        var response = await _client.ActivateExistingAsync(new ActivateExistingRequest(_installationId, DeviceToken, ActivationMethod.LICENSE_KEY, LicenseKey: "AAAA-BBBB"), default);
        var result = supervisor.ApplyActivationResponse(response);

        Assert.Equal(ActivationOutcome.Error, result.Outcome);
        Assert.Equal(ActivateLicensePanel.BusinessError, ActivateLicenseFlowState.ResolvePanel(result));
        Assert.Equal("Activation.Error.InvalidLicenseKey", ActivationReasonCodeMapper.MapToResourceKey(result.ReasonCode!));
    }

    [Fact]
    public async Task EmailActivationAndTransfer_AreRefused()
    {
        await RegisterAsync();

        // Email activation start and transfer verification pass through ActivationResultMapper.
        // The transfer and device calls use random challenge ids that the server never issued, so
        // all three are refused.
        var start = ActivationResultMapper.FromEmailStart(await _client.StartEmailActivationAsync(
            new EmailActivationStartRequest(_installationId, DeviceToken, "a@example.invalid", "en"), default));
        var transfer = ActivationResultMapper.FromTransferEmailVerify(await _client.VerifyTransferEmailOtpAsync(
            new TransferEmailVerifyRequest(_installationId, DeviceToken, Guid.NewGuid(), "123456"), default));
        var devices = await _client.GetTransferDevicesAsync(_installationId, DeviceToken, Guid.NewGuid(), default);

        Assert.Equal(EmailActivationStartOutcome.BusinessError, start.Outcome);
        Assert.Equal("Activation.Error.LicenseNotAvailable", ActivationReasonCodeMapper.MapToResourceKey(start.ReasonCode!));
        Assert.False(transfer.Success);
        Assert.Null(transfer.TransferChallengeId);
        Assert.False(devices.Success);
    }
}
