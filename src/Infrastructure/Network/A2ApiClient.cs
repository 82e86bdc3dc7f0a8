/*
 * Wraps one HttpClient, bound to the server base address with a 20-second timeout, and gives each
 * licensing endpoint a typed method that posts or gets snake_case JSON records. Calls follow one
 * of three paths. PostAsync and GetAsync let HttpClient exceptions through and throw on an error
 * status. CheckLicenseAsync and SendPurchaseAsync turn transport, status and body failures into
 * classified exceptions. SyncInstallerAcceptanceAsync returns the status instead of throwing. Both
 * classifying paths share IsTransientStatus, and TryReadErrorAsync reads the server's error body
 * for the purchase and acceptance paths.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using AlwaysAwake.App.Infrastructure.Security;

namespace AlwaysAwake.App.Infrastructure.Network;

/// <summary>
/// HTTP client of the licence server, shared by every licensing caller and safe to call
/// concurrently. Request and reply bodies are the snake_case records of this namespace; the device
/// token and idempotency key that callers pass beside a record travel as headers.
/// </summary>
public sealed class A2ApiClient : IDisposable
{
    internal const string DeviceTokenHeader = "X-Device-Token";
    internal const string IdempotencyKeyHeader = "Idempotency-Key";
    /// <summary>
    /// HttpClient reports this timeout as an OperationCanceledException while the caller's token is
    /// still uncancelled; the classifying paths rely on that to file a timeout as a network failure
    /// rather than a caller cancellation.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(20);

    /// <summary>
    /// One instance serves every call for the life of this object and is released only by Dispose;
    /// after that, any call throws ObjectDisposedException.
    /// </summary>
    private readonly HttpClient _http;

    public A2ApiClient() : this(ServerConfig.ApiBaseAddress)
    {
    }

    /// <summary>
    /// The routes below are relative with no leading slash, so they resolve against this base
    /// address; under standard URI resolution, a base path that does not end in a slash loses its
    /// last segment.
    /// </summary>
    internal A2ApiClient(Uri baseAddress)
    {
        _http = new HttpClient { BaseAddress = baseAddress, Timeout = RequestTimeout };
    }

    public Task<RegisterInstallationResponse> RegisterInstallationAsync(RegisterInstallationRequest request, CancellationToken cancellationToken) =>
        PostAsync<RegisterInstallationResponse>("api/installations/register", request, cancellationToken);

    /// <summary>
    /// Fails only with <see cref="LicenseCheckException"/>: no answer, a timeout or a server-side
    /// status is Transient, any other error status Definitive, an unreadable body Contract. An
    /// <see cref="OperationCanceledException"/> passes through only when the caller cancelled.
    /// </summary>
    public async Task<LicenseResponse> CheckLicenseAsync(LicenseCheckRequest request, CancellationToken cancellationToken)
    {
        HttpResponseMessage response;
        try
        {
            // A failure here means no response arrived: an HttpRequestException for connection
            // errors, or a cancellation the caller did not ask for, which is the 20-second
            // timeout. A caller's own cancellation is not caught and reaches the caller unchanged.
            response = await _http.PostAsJsonAsync("api/licenses/check", request, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException || (ex is OperationCanceledException && !cancellationToken.IsCancellationRequested))
        {
            throw new LicenseCheckException(LicenseCheckFailureKind.Transient, "Licence server unreachable.", innerException: ex);
        }

        using (response)
        {
            if (!response.IsSuccessStatusCode)
            {
                // For example, 503 or 429 gives Transient and 404 gives Definitive; the message
                // carries the numeric code, as in "answered 404".
                var kind = IsTransientStatus(response.StatusCode) ? LicenseCheckFailureKind.Transient : LicenseCheckFailureKind.Definitive;
                throw new LicenseCheckException(kind, $"Licence check answered {(int)response.StatusCode}.", response.StatusCode);
            }

            try
            {
                // A body of JSON null deserialises to null, so the ?? turns it into a
                // JsonException, which the filter below reports as Contract like any malformed
                // body.
                return await response.Content.ReadFromJsonAsync<LicenseResponse>(cancellationToken).ConfigureAwait(false)
                    ?? throw new JsonException("Empty licence response.");
            }
            catch (Exception ex) when (ex is JsonException or NotSupportedException)
            {
                throw new LicenseCheckException(LicenseCheckFailureKind.Contract, "Licence response does not match the contract.", innerException: ex);
            }
        }
    }

    /// <summary>An error status is returned in the result; only a transport failure throws.</summary>
    public async Task<InstallerAcceptanceSyncResult> SyncInstallerAcceptanceAsync(InstallerAcceptanceSyncRequest request, CancellationToken cancellationToken)
    {
        // There is no try here, so a transport failure or timeout surfaces as the raw
        // HttpRequestException or OperationCanceledException.
        using var response = await _http.PostAsJsonAsync("api/legal/installer-acceptance", request, cancellationToken).ConfigureAwait(false);
        if (response.IsSuccessStatusCode)
            return new InstallerAcceptanceSyncResult(true, response.StatusCode, null);

        // The error body is read on a best-effort basis: an unreadable body gives a null error and
        // so a null ErrorCode, while the status is still reported.
        var error = await TryReadErrorAsync(response, cancellationToken).ConfigureAwait(false);
        return new InstallerAcceptanceSyncResult(false, response.StatusCode, error?.ErrorCode);
    }

    public Task<CreateLegalAcceptanceResponse> CreateLegalAcceptanceAsync(CreateLegalAcceptanceRequest request, CancellationToken cancellationToken) =>
        PostAsync<CreateLegalAcceptanceResponse>("api/legal/acceptances", request, cancellationToken);

    public Task<CreatePurchaseSessionResponse> CreatePurchaseSessionAsync(
        CreatePurchaseSessionRequest request,
        string idempotenceKey,
        string deviceToken,
        CancellationToken cancellationToken)
    {
        // The headers go on this message rather than on the shared HttpClient, so they apply to
        // this call alone.
        var message = new HttpRequestMessage(HttpMethod.Post, "api/requests/purchase") { Content = JsonContent.Create(request) };
        message.Headers.Add(IdempotencyKeyHeader, idempotenceKey);
        message.Headers.Add(DeviceTokenHeader, deviceToken);
        return SendPurchaseAsync<CreatePurchaseSessionResponse>(message, cancellationToken);
    }

    /// <summary>
    /// Unlike session creation, the ownership start and verify calls add no device token or
    /// idempotency key; they carry only the request record.
    /// </summary>
    public Task<PurchaseOwnerStartResponse> StartPurchaseOwnershipAsync(PurchaseOwnerStartRequest request, CancellationToken cancellationToken) =>
        SendPurchaseAsync<PurchaseOwnerStartResponse>(
            new HttpRequestMessage(HttpMethod.Post, "api/requests/purchase/owner/start") { Content = JsonContent.Create(request) },
            cancellationToken);

    public Task<PurchaseOwnerVerifyResponse> VerifyPurchaseOwnershipAsync(PurchaseOwnerVerifyRequest request, CancellationToken cancellationToken) =>
        SendPurchaseAsync<PurchaseOwnerVerifyResponse>(
            new HttpRequestMessage(HttpMethod.Post, "api/requests/purchase/owner/verify") { Content = JsonContent.Create(request) },
            cancellationToken);

    /// <summary>
    /// The session id is escaped so that a slash or question mark inside it stays part of one path
    /// segment instead of changing the route.
    /// </summary>
    public Task<PurchaseSessionStatusResponse> GetPurchaseSessionStatusAsync(string purchaseSessionId, string deviceToken, CancellationToken cancellationToken) =>
        GetAsync<PurchaseSessionStatusResponse>($"api/requests/purchase/{Uri.EscapeDataString(purchaseSessionId)}", deviceToken, cancellationToken);

    public Task<EmailActivationStartResponse> StartEmailActivationAsync(EmailActivationStartRequest request, CancellationToken cancellationToken) =>
        PostAsync<EmailActivationStartResponse>("api/activation/email/start", request, cancellationToken);

    public Task<EmailActivationVerifyResponse> VerifyEmailActivationOtpAsync(EmailActivationVerifyRequest request, CancellationToken cancellationToken) =>
        PostAsync<EmailActivationVerifyResponse>("api/activation/email/verify", request, cancellationToken);

    public Task<ActivateExistingResponse> ActivateExistingAsync(ActivateExistingRequest request, CancellationToken cancellationToken) =>
        PostAsync<ActivateExistingResponse>("api/activation/existing", request, cancellationToken);

    public Task<TransferEmailStartResponse> StartTransferEmailAsync(TransferEmailStartRequest request, CancellationToken cancellationToken) =>
        PostAsync<TransferEmailStartResponse>("api/transfer/email/start", request, cancellationToken);

    public Task<TransferEmailVerifyResponse> VerifyTransferEmailOtpAsync(TransferEmailVerifyRequest request, CancellationToken cancellationToken) =>
        PostAsync<TransferEmailVerifyResponse>("api/transfer/email/verify", request, cancellationToken);

    /// <summary>
    /// The GUIDs are written in the hyphenated D format, whose characters need no escaping in a
    /// query string.
    /// </summary>
    public Task<TransferDevicesResponse> GetTransferDevicesAsync(Guid installationId, string deviceToken, Guid challengeId, CancellationToken cancellationToken) =>
        GetAsync<TransferDevicesResponse>($"api/transfer/devices?installation_id={installationId:D}&challenge_id={challengeId:D}", deviceToken, cancellationToken);

    public Task<TransferConfirmResponse> ConfirmTransferAsync(TransferConfirmRequest request, CancellationToken cancellationToken) =>
        PostAsync<TransferConfirmResponse>("api/transfer/confirm", request, cancellationToken);

    /// <summary>
    /// Disposing ends the shared HttpClient for every caller holding this instance.
    /// </summary>
    public void Dispose() => _http.Dispose();

    /// <summary>408, 429 and server errors may pass; any other error status is the server's answer.</summary>
    private static bool IsTransientStatus(HttpStatusCode status) =>
        status is HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests || (int)status >= 500;

    /// <summary>
    /// Plain path: transport failures and timeouts escape unwrapped, an error status throws
    /// HttpRequestException from EnsureSuccessStatusCode, and a null body throws JsonException.
    /// </summary>
    private async Task<T> PostAsync<T>(string route, object request, CancellationToken cancellationToken)
    {
        using var response = await _http.PostAsJsonAsync(route, request, cancellationToken).ConfigureAwait(false);
        return await ReadSuccessAsync<T>(response, cancellationToken).ConfigureAwait(false);
    }

    private async Task<T> GetAsync<T>(string route, string deviceToken, CancellationToken cancellationToken)
    {
        using var message = new HttpRequestMessage(HttpMethod.Get, route);
        message.Headers.Add(DeviceTokenHeader, deviceToken);
        using var response = await _http.SendAsync(message, cancellationToken).ConfigureAwait(false);
        return await ReadSuccessAsync<T>(response, cancellationToken).ConfigureAwait(false);
    }

    private static async Task<T> ReadSuccessAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        // This throws before the body is read, so the server's error body is never parsed on this
        // path.
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<T>(cancellationToken).ConfigureAwait(false)
            ?? throw new JsonException($"Empty {typeof(T).Name} body.");
    }

    /// <summary>
    /// Purchase calls fail with <see cref="PurchaseSessionException"/> carrying the server's
    /// error_code: 401/403 are Authentication, 408/429/5xx and no answer Network, an unreadable
    /// body Contract, any other error status Business.
    /// </summary>
    private async Task<T> SendPurchaseAsync<T>(HttpRequestMessage message, CancellationToken cancellationToken)
    {
        // This method owns the message passed in and disposes it, so each call needs a fresh
        // HttpRequestMessage.
        using (message)
        {
            HttpResponseMessage response;
            try
            {
                response = await _http.SendAsync(message, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is HttpRequestException || (ex is OperationCanceledException && !cancellationToken.IsCancellationRequested))
            {
                // A timeout, seen as a cancellation the caller did not request, lands here too and
                // becomes a Network failure with code PURCHASE_NETWORK_ERROR.
                throw new PurchaseSessionException("PURCHASE_NETWORK_ERROR", "Licence server unreachable.", PurchaseFailureCategory.Network, innerException: ex);
            }

            using (response)
            {
                if (!response.IsSuccessStatusCode)
                {
                    // The error body is read before classifying so that its error_code and detail
                    // can travel in the exception.
                    var error = await TryReadErrorAsync(response, cancellationToken).ConfigureAwait(false);
                    // The arms are tried in order, so 401 and 403 count as Authentication before
                    // the transient test runs; for example, 500 gives Network and 409 gives
                    // Business.
                    var category = response.StatusCode switch
                    {
                        HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => PurchaseFailureCategory.Authentication,
                        var status when IsTransientStatus(status) => PurchaseFailureCategory.Network,
                        _ => PurchaseFailureCategory.Business,
                    };
                    // When the error body cannot be read, the code falls back to the status, for
                    // example HTTP_409, and the detail falls back to a generic message.
                    throw new PurchaseSessionException(
                        error?.ErrorCode ?? $"HTTP_{(int)response.StatusCode}",
                        error?.Detail ?? $"Purchase request answered {(int)response.StatusCode}.",
                        category,
                        response.StatusCode);
                }

                try
                {
                    // As in the licence check, a JSON null body becomes a JsonException and so a
                    // Contract failure.
                    return await response.Content.ReadFromJsonAsync<T>(cancellationToken).ConfigureAwait(false)
                        ?? throw new JsonException($"Empty {typeof(T).Name} body.");
                }
                catch (Exception ex) when (ex is JsonException or NotSupportedException)
                {
                    throw new PurchaseSessionException("PURCHASE_CONTRACT_ERROR", "Purchase response does not match the contract.", PurchaseFailureCategory.Contract, response.StatusCode, ex);
                }
            }
        }
    }

    /// <summary>
    /// Only JsonException and NotSupportedException are turned into null; a caller cancellation or
    /// a stream failure while reading still throws.
    /// </summary>
    private static async Task<ApiErrorResponse?> TryReadErrorAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            return await response.Content.ReadFromJsonAsync<ApiErrorResponse>(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            return null;
        }
    }
}
