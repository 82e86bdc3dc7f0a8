/*
 * Runs an in-app purchase from legal acceptance through payment to license confirmation, and keeps
 * its progress in the protected store so the state outlives this object. The public methods follow
 * the purchase steps. CreateLegalAcceptanceAsync records document acceptance. StartOwnershipAsync
 * and VerifyOwnershipAsync optionally prove email ownership with a one-time code.
 * CreateSessionAsync creates the server session and opens its confirmation URL. StartPolling then
 * asks the server for the session status until a final state or expiry, and every stored change is
 * announced through SessionUpdated. A lock-guarded generation counter lets StopPolling, or a newer
 * StartPolling, make results from an older polling loop be discarded.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AlwaysAwake.App.Domain.License;
using AlwaysAwake.App.Infrastructure.Localization;
using AlwaysAwake.App.Infrastructure.Network;
using AlwaysAwake.App.Infrastructure.Storage;
using AlwaysAwake.App.Infrastructure.Logging;

namespace AlwaysAwake.App.Application.License;

public sealed class PurchaseFlowCoordinator : IDisposable
{
    /// <summary>
    /// Purchase result kinds are compared to these ignoring case. ActivatedOnThisDevice is also
    /// used as the default when a paid status carries no kind.
    /// </summary>
    private const string PurchaseResultActivatedOnThisDevice = "ACTIVATED_ON_THIS_DEVICE";
    private const string PurchaseResultLicenseKeySent = "LICENSE_KEY_SENT";
    /// <summary>
    /// Limits the license refresh after payment. When it elapses, the check is only logged as
    /// failed and the session stays in PaymentReceivedAwaitingCanonical.
    /// </summary>
    private static readonly TimeSpan FinalLicenseCheckTimeout = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Document codes sent with every legal acceptance request.
    /// </summary>
    private static readonly string[] PurchaseLegalDocumentCodes =
    [
        "PERSONAL_DATA_CONSENT",
        "REFUND_LICENSE_REVOCATION_TERMS"
    ];

    private readonly InstallationIdProvider _idProvider;
    private readonly DpapiProtectedStore _store;
    private readonly A2ApiClient _apiClient;
    private readonly LicenseSupervisor _licenseSupervisor;
    private readonly ILocalLogger _logger;
    /// <summary>
    /// Token source of the live polling loop, or null when none runs. Read and written only under
    /// _pollingGate.
    /// </summary>
    private CancellationTokenSource? _pollingCts;
    /// <summary>
    /// Incremented on every start and every stop, under _pollingGate. A loop or status update
    /// tagged with an older value is ignored.
    /// </summary>
    private long _pollingGeneration;
    private readonly object _pollingGate = new();

    /// <summary>
    /// Carries the new session, or null after the session is cleared. Because of
    /// ConfigureAwait(false), it may be raised on a thread-pool thread from the polling loop.
    /// </summary>
    public event EventHandler<PendingPurchaseSession?>? SessionUpdated;

    public PurchaseFlowCoordinator(
        InstallationIdProvider idProvider,
        DpapiProtectedStore store,
        A2ApiClient apiClient,
        LicenseSupervisor licenseSupervisor,
        ILocalLogger logger)
    {
        _idProvider = idProvider;
        _store = store;
        _apiClient = apiClient;
        _licenseSupervisor = licenseSupervisor;
        _logger = logger;
    }

    /// <summary>
    /// Reads through _store.LoadState on each access instead of keeping the session in a field.
    /// </summary>
    public PendingPurchaseSession? CurrentSession => _store.LoadState().PendingPurchase;

    /// <summary>
    /// Returns the server's acceptance id, or a result with a null id on any failure. Errors are
    /// logged, not thrown, and cancellation is caught the same way because the catch takes every
    /// Exception.
    /// </summary>
    public async Task<LegalAcceptanceResult> CreateLegalAcceptanceAsync(
        string planCode,
        string email,
        CancellationToken cancellationToken)
    {
        var installationId = _idProvider.GetOrCreateInstallationId();
        var emailLanguage = UiLanguageResolver.ToPurchaseEmailLanguage(AppResources.EffectiveLanguage);

        string timestamp;
        // UTC time with second precision and a literal Z, formatted with the invariant culture so
        // digits and separators do not follow the user's locale.
        timestamp = DateTimeOffset.UtcNow.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);

        var request = new CreateLegalAcceptanceRequest(
            installationId,
            email,
            planCode,
            PurchaseLegalDocumentCodes,
            emailLanguage,
            timestamp,
            ResolveAppVersion());

        _logger.LogInformation("legal_acceptance_request_sent: PlanCode=" + planCode);

        try
        {
            var response = await _apiClient.CreateLegalAcceptanceAsync(request, cancellationToken).ConfigureAwait(false);
            _logger.LogInformation("legal_acceptance_created: LegalAcceptanceId=" + response.LegalAcceptanceId);
            return new LegalAcceptanceResult(response.LegalAcceptanceId);
        }
        catch (Exception exception)
        {
            _logger.LogError("legal_acceptance_failed", exception);
            return new LegalAcceptanceResult(null);
        }
    }

    /// <summary>
    /// Returns the new session with a null error, a mapped error code, or null for both when a
    /// non-API failure such as a network error occurs.
    /// </summary>
    public async Task<PurchaseSessionResult> CreateSessionAsync(
        string planCode,
        string email,
        string paymentMethod,
        string? legalAcceptanceId,
        CancellationToken cancellationToken)
    {
        var installationId = _idProvider.GetOrCreateInstallationId();
        var state = _store.LoadState();

        // Without a device token no request is made, because the session call is authorised with
        // it.
        if (string.IsNullOrWhiteSpace(state.DeviceToken))
        {
            return new PurchaseSessionResult(null, "PURCHASE_CONTRACT_ERROR");
        }

        // The stored attempt is reused only when plan, payment method and legal acceptance id
        // match exactly and the email matches ignoring case. A retry with the same inputs
        // therefore sends the same idempotence key. Changing any input, for example the payment
        // method, creates a new GUID key and drops any owner challenge state.
        var matchingAttempt = state.PendingPurchaseAttempt;
        if (matchingAttempt is null ||
            !string.Equals(matchingAttempt.PlanCode, planCode, StringComparison.Ordinal) ||
            !string.Equals(matchingAttempt.Email, email, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(matchingAttempt.PaymentMethod, paymentMethod, StringComparison.Ordinal) ||
            !string.Equals(matchingAttempt.LegalAcceptanceId, legalAcceptanceId, StringComparison.Ordinal))
        {
            matchingAttempt = new PendingPurchaseAttempt(planCode, email, paymentMethod, legalAcceptanceId, Guid.NewGuid().ToString("D"));
            _store.UpdateState(curr => curr.PendingPurchaseAttempt = matchingAttempt);
        }

        var idempotenceKey = matchingAttempt.IdempotenceKey;
        // Only a verified challenge that has expired blocks the request. An unverified challenge
        // is not checked here.
        if (matchingAttempt.OwnerChallengeVerified &&
            matchingAttempt.OwnerChallengeExpiresAtUtc is { } ownerExpiresAt &&
            DateTimeOffset.UtcNow >= ownerExpiresAt)
        {
            return new PurchaseSessionResult(null, "OWNER_CHALLENGE_EXPIRED");
        }

        _logger.LogInformation("purchase_flow_started: PlanCode=" + planCode);
        _logger.LogInformation("purchase_session_request_sent");

        var emailLanguage = UiLanguageResolver.ToPurchaseEmailLanguage(AppResources.EffectiveLanguage);

        // The challenge id is sent only once it has been verified; otherwise null is sent.
        var request = new CreatePurchaseSessionRequest(
            installationId,
            planCode,
            email,
            paymentMethod,
            emailLanguage,
            legalAcceptanceId,
            matchingAttempt.OwnerChallengeVerified ? matchingAttempt.OwnerChallengeId : null);

        try
        {
            var response = await _apiClient.CreatePurchaseSessionAsync(
                request,
                idempotenceKey,
                state.DeviceToken,
                cancellationToken).ConfigureAwait(false);

            _logger.LogInformation("purchase_session_created: SessionId=" + response.PurchaseSessionId);

            // A new session starts as WaitingForPayment with empty decline and result fields.
            var session = new PendingPurchaseSession(
                response.PurchaseSessionId,
                planCode,
                email,
                idempotenceKey,
                response.ConfirmationUrl,
                response.ExpiresAt,
                PurchaseSessionStatus.WaitingForPayment,
                null,
                null,
                null,
                null,
                null);

            // The attempt is cleared in the same update that stores the session, so the next
            // purchase gets a fresh idempotence key.
            _store.UpdateState(state =>
            {
                state.PendingPurchase = session;
                state.PendingPurchaseAttempt = null;
            });

            try
            {
                // UseShellExecute hands the URL to the shell so it opens in the default browser.
                Process.Start(new ProcessStartInfo
                {
                    FileName = response.ConfirmationUrl,
                    UseShellExecute = true
                });
                _logger.LogInformation("browser_opened");
            }
            catch (Exception ex)
            {
                _logger.LogError("Failed to open browser for confirmation_url", ex);
                // We don't fail the operation if the browser fails to open.
            }

            // Raised only after the store holds the session, so handlers reading CurrentSession
            // see it.
            SessionUpdated?.Invoke(this, session);
            return new PurchaseSessionResult(session, null);
        }
        catch (PurchaseSessionException exception)
        {
            _logger.LogError("purchase_failed: Reason=" + exception.ErrorCode, exception);
            return new PurchaseSessionResult(null, PurchaseCreateErrorMapper.Map(exception));
        }
        catch (Exception exception)
        {
            _logger.LogError("purchase_failed: Reason=CreateSessionNetworkError", exception);
            return new PurchaseSessionResult(null, null);
        }
    }

    /// <summary>
    /// Stops any running loop first. Example: with loop generation 3 running, StopPolling makes it
    /// 4 and the new loop gets 5, so the old loop's check of 3 fails. The loop is started without
    /// awaiting it.
    /// </summary>
    public void StartPolling(DateTimeOffset expiresAt)
    {
        StopPolling();

        CancellationTokenSource pollingCts;
        long generation;
        lock (_pollingGate)
        {
            pollingCts = new CancellationTokenSource();
            _pollingCts = pollingCts;
            generation = ++_pollingGeneration;
        }
        _ = PollingLoopAsync(expiresAt, generation, pollingCts);
    }

    /// <summary>
    /// Bumps the generation even when no loop runs, so a status request already in flight is
    /// dropped when it returns. Cancel runs outside the lock, and the source is disposed by the
    /// loop's finally block, not here.
    /// </summary>
    public void StopPolling()
    {
        CancellationTokenSource? pollingCts;
        lock (_pollingGate)
        {
            pollingCts = _pollingCts;
            _pollingCts = null;
            _pollingGeneration++;
        }

        if (pollingCts is not null)
        {
            _logger.LogInformation("purchase_polling_stopped");
            pollingCts.Cancel();
        }
    }

    /// <summary>
    /// Performs one status check with no generation, so its result is always applied.
    /// </summary>
    public Task RefreshSessionAndLicenseAsync(CancellationToken cancellationToken)
    {
        return PollSessionStatusOnceAsync(cancellationToken);
    }

    private async Task PollingLoopAsync(DateTimeOffset expiresAt, long generation, CancellationTokenSource pollingCts)
    {
        var token = pollingCts.Token;
        try
        {
            _logger.LogInformation("payment_polling_started");
            int attempt = 0;
            // Continues while not cancelled, before expiry, and while this loop is still the
            // current generation.
            while (!token.IsCancellationRequested && DateTimeOffset.UtcNow < expiresAt && IsCurrentPollingGeneration(generation))
            {
                attempt++;
                _logger.LogInformation($"payment_pending: Attempt={attempt}");

                // True means a final state was applied or the generation went stale during the
                // request.
                bool isDone = await PollSessionStatusOnceAsync(token, generation).ConfigureAwait(false);
                if (isDone)
                {
                    return;
                }

                // Back-off grows by two seconds per attempt and caps at ten: 2, 4, 6, 8, then 10
                // for every later attempt.
                var delay = TimeSpan.FromSeconds(Math.Min(10, attempt * 2));
                try
                {
                    await Task.Delay(delay, token).ConfigureAwait(false);
                }
                catch (TaskCanceledException)
                {
                    break;
                }
            }

            // Timeout is recorded only when the loop ended by reaching expiry. It is not recorded
            // for cancellation or a newer generation.
            if (!token.IsCancellationRequested && IsCurrentPollingGeneration(generation) && DateTimeOffset.UtcNow >= expiresAt)
            {
                _logger.LogWarning("purchase_timeout");
                UpdateSessionStatus(PurchaseSessionStatus.CanceledOrTimeout, expectedPollingGeneration: generation);
            }
        }
        finally
        {
            // Clears the field only if it still holds this loop's source, so a newer loop's source
            // is not dropped.
            lock (_pollingGate)
            {
                if (ReferenceEquals(_pollingCts, pollingCts))
                {
                    _pollingCts = null;
                }
            }

            pollingCts.Dispose();
        }
    }

    /// <summary>
    /// Requires a stored attempt, which CreateSessionAsync saves before it contacts the server, and
    /// a device token. The challenge is requested for that attempt's email.
    /// </summary>
    public async Task<PurchaseOwnershipResult> StartOwnershipAsync(CancellationToken cancellationToken)
    {
        var state = _store.LoadState();
        var attempt = state.PendingPurchaseAttempt;
        if (attempt is null || string.IsNullOrWhiteSpace(state.DeviceToken))
        {
            return new PurchaseOwnershipResult(PurchaseOwnershipOutcome.ContractError, null, null, null, "PURCHASE_CONTRACT_ERROR");
        }

        try
        {
            var response = await _apiClient.StartPurchaseOwnershipAsync(
                new PurchaseOwnerStartRequest(
                    _idProvider.GetOrCreateInstallationId(),
                    state.DeviceToken,
                    attempt.Email,
                    UiLanguageResolver.ToPurchaseEmailLanguage(AppResources.EffectiveLanguage)),
                cancellationToken).ConfigureAwait(false);

            // Saves the challenge only if the stored attempt still has the same idempotence key,
            // so an attempt replaced or cancelled during the request is not revived. Verified is
            // reset because this is a new challenge. Started is returned even when nothing was
            // saved.
            _store.UpdateState(current =>
            {
                if (current.PendingPurchaseAttempt?.IdempotenceKey != attempt.IdempotenceKey)
                {
                    return;
                }

                current.PendingPurchaseAttempt = attempt with
                {
                    OwnerChallengeId = response.ChallengeId,
                    OwnerChallengeExpiresAtUtc = response.ExpiresAt,
                    OwnerResendAvailableAtUtc = response.ResendAvailableAt,
                    OwnerChallengeVerified = false
                };
            });

            return new PurchaseOwnershipResult(
                PurchaseOwnershipOutcome.Started,
                response.ChallengeId,
                response.ResendAvailableAt,
                response.ExpiresAt);
        }
        catch (PurchaseSessionException exception)
        {
            _logger.LogError("purchase_owner_start_failed", exception);
            return new PurchaseOwnershipResult(
                MapOwnershipFailure(exception),
                null,
                null,
                null,
                exception.ErrorCode);
        }
        catch (Exception exception)
        {
            _logger.LogError("purchase_owner_start_failed", exception);
            return new PurchaseOwnershipResult(
                PurchaseOwnershipOutcome.NetworkError,
                null,
                null,
                null,
                "PURCHASE_NETWORK_ERROR");
        }
    }

    /// <summary>
    /// Needs a challenge id from StartOwnershipAsync and a device token.
    /// </summary>
    public async Task<PurchaseOwnershipResult> VerifyOwnershipAsync(string otp, CancellationToken cancellationToken)
    {
        var state = _store.LoadState();
        var attempt = state.PendingPurchaseAttempt;
        if (attempt?.OwnerChallengeId is not { } challengeId || string.IsNullOrWhiteSpace(state.DeviceToken))
        {
            return new PurchaseOwnershipResult(
                PurchaseOwnershipOutcome.ContractError,
                null,
                null,
                null,
                "PURCHASE_CONTRACT_ERROR");
        }

        // A missing or passed expiry returns Expired without calling the server.
        if (attempt.OwnerChallengeExpiresAtUtc is not { } expiresAt || DateTimeOffset.UtcNow >= expiresAt)
        {
            return new PurchaseOwnershipResult(
                PurchaseOwnershipOutcome.Expired,
                attempt.OwnerChallengeId,
                attempt.OwnerResendAvailableAtUtc,
                attempt.OwnerChallengeExpiresAtUtc,
                "OWNER_CHALLENGE_EXPIRED");
        }

        try
        {
            var response = await _apiClient.VerifyPurchaseOwnershipAsync(
                new PurchaseOwnerVerifyRequest(
                    _idProvider.GetOrCreateInstallationId(),
                    state.DeviceToken,
                    attempt.OwnerChallengeId.Value,
                    otp.Trim()),
                cancellationToken).ConfigureAwait(false);

            // A reply for a different challenge id is treated like a failed check, with the
            // server's reason code.
            if (!response.Success || response.ChallengeId != attempt.OwnerChallengeId.Value)
            {
                return new PurchaseOwnershipResult(
                    PurchaseOwnershipOutcome.BusinessError,
                    attempt.OwnerChallengeId,
                    attempt.OwnerResendAvailableAtUtc,
                    attempt.OwnerChallengeExpiresAtUtc,
                    response.ReasonCode);
            }

            // Uses the same idempotence-key guard as StartOwnershipAsync. Setting
            // OwnerChallengeVerified makes CreateSessionAsync send the challenge id.
            _store.UpdateState(current =>
            {
                if (current.PendingPurchaseAttempt?.IdempotenceKey == attempt.IdempotenceKey)
                {
                    current.PendingPurchaseAttempt = attempt with { OwnerChallengeVerified = true };
                }
            });

            return new PurchaseOwnershipResult(
                PurchaseOwnershipOutcome.Verified,
                attempt.OwnerChallengeId,
                attempt.OwnerResendAvailableAtUtc,
                attempt.OwnerChallengeExpiresAtUtc);
        }
        catch (PurchaseSessionException exception)
        {
            _logger.LogError("purchase_owner_verify_failed", exception);
            return new PurchaseOwnershipResult(
                MapOwnershipFailure(exception),
                attempt.OwnerChallengeId,
                attempt.OwnerResendAvailableAtUtc,
                attempt.OwnerChallengeExpiresAtUtc,
                exception.ErrorCode);
        }
        catch (Exception exception)
        {
            _logger.LogError("purchase_owner_verify_failed", exception);
            return new PurchaseOwnershipResult(
                PurchaseOwnershipOutcome.NetworkError,
                attempt.OwnerChallengeId,
                attempt.OwnerResendAvailableAtUtc,
                attempt.OwnerChallengeExpiresAtUtc,
                "PURCHASE_NETWORK_ERROR");
        }
    }

    /// <summary>
    /// Removes the attempt and any owner challenge, so the next CreateSessionAsync creates a new
    /// idempotence key.
    /// </summary>
    public void CancelPendingAttempt()
    {
        _store.UpdateState(state => state.PendingPurchaseAttempt = null);
    }

    internal async Task<bool> PollSessionStatusOnceAsync(CancellationToken token)
    {
        return await PollSessionStatusOnceAsync(token, null).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns false when there is no session or the request fails, so the polling loop retries
    /// until expiry. An empty string is sent when no device token is stored.
    /// </summary>
    private async Task<bool> PollSessionStatusOnceAsync(CancellationToken token, long? expectedPollingGeneration)
    {
        var currentSession = CurrentSession;
        if (currentSession is null)
        {
            return false;
        }

        try
        {
            var currentDeviceToken = _store.LoadState().DeviceToken ?? string.Empty;
            var statusResponse = await _apiClient.GetPurchaseSessionStatusAsync(
                currentSession.PurchaseSessionId,
                currentDeviceToken,
                token).ConfigureAwait(false);
            // When the generation changed while the request was pending, returns true to end this
            // loop without applying the stale status.
            if (expectedPollingGeneration is { } generation && !IsCurrentPollingGeneration(generation))
            {
                return true;
            }

            _logger.LogInformation("purchase_polling_status_received: Status=" + statusResponse.Status);

            return await ApplyServerStatusAsync(statusResponse, token, expectedPollingGeneration).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError("Failed to get purchase session status", ex);
            return false;
        }
    }

    internal Task<bool> ApplyServerStatusAsync(
        PurchaseSessionStatusResponse statusResponse,
        CancellationToken token)
    {
        return ApplyServerStatusAsync(statusResponse, token, null);
    }

    /// <summary>
    /// True tells the caller polling should end. Paid and FulfillmentBlocked always end it,
    /// Terminal ends it only when the mapping gives a local status, and Pending stores its local
    /// status but keeps polling. Any other case changes nothing and returns false.
    /// </summary>
    private async Task<bool> ApplyServerStatusAsync(
        PurchaseSessionStatusResponse statusResponse,
        CancellationToken token,
        long? expectedPollingGeneration)
    {
        var mapping = PurchaseServerStatusMapping.Map(statusResponse.Status);
        switch (mapping.Kind)
        {
            case PurchaseServerStatusKind.Paid:
                await HandleSuccessfulPaymentAsync(statusResponse, token, expectedPollingGeneration).ConfigureAwait(false);
                return true;
            case PurchaseServerStatusKind.FulfillmentBlocked:
                UpdateSessionStatus(
                    PurchaseSessionStatus.FulfillmentBlocked,
                    statusResponse,
                    expectedPollingGeneration: expectedPollingGeneration);
                StopPolling();
                return true;
            case PurchaseServerStatusKind.Terminal:
                if (mapping.TerminalStatus is { } terminalStatus)
                {
                    UpdateSessionStatus(terminalStatus, statusResponse, expectedPollingGeneration: expectedPollingGeneration);
                    return true;
                }

                break;
            case PurchaseServerStatusKind.Pending:
                if (mapping.PendingLocalStatus is { } pendingLocalStatus)
                {
                    UpdateSessionStatus(pendingLocalStatus, expectedPollingGeneration: expectedPollingGeneration);
                    return false;
                }

                break;
        }

        return false;
    }

    /// <summary>
    /// Wraps a bare status with every other field null. For example, a paid status then has no
    /// result kind, so the session is stored with ActivatedOnThisDevice.
    /// </summary>
    internal bool ApplyServerStatus(string serverStatus)
    {
        return ApplyServerStatus(new PurchaseSessionStatusResponse(
            serverStatus,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null));
    }

    /// <summary>
    /// Same mapping as the async path, but a paid status does not stop polling or run the final
    /// license check, and no generation is checked.
    /// </summary>
    internal bool ApplyServerStatus(PurchaseSessionStatusResponse statusResponse)
    {
        var mapping = PurchaseServerStatusMapping.Map(statusResponse.Status);
        switch (mapping.Kind)
        {
            case PurchaseServerStatusKind.Paid:
                HandleSuccessfulPayment(statusResponse);
                return true;
            case PurchaseServerStatusKind.FulfillmentBlocked:
                UpdateSessionStatus(PurchaseSessionStatus.FulfillmentBlocked, statusResponse);
                StopPolling();
                return true;
            case PurchaseServerStatusKind.Terminal:
                if (mapping.TerminalStatus is { } terminalStatus)
                {
                    UpdateSessionStatus(terminalStatus, statusResponse);
                    return true;
                }

                break;
            case PurchaseServerStatusKind.Pending:
                if (mapping.PendingLocalStatus is { } pendingLocalStatus)
                {
                    UpdateSessionStatus(pendingLocalStatus);
                    return false;
                }

                break;
        }

        return false;
    }

    /// <summary>
    /// LICENSE_KEY_SENT is handled first. Otherwise the session is marked as awaiting the license,
    /// polling is stopped, and the license is refreshed with its own timeout. Only a PaidActive
    /// license promotes the session. The promotion passes no generation because StopPolling has
    /// already made this loop's generation stale, and passing it would drop the update.
    /// </summary>
    private async Task HandleSuccessfulPaymentAsync(
        PurchaseSessionStatusResponse statusResponse,
        CancellationToken pollingToken,
        long? expectedPollingGeneration)
    {
        if (TryHandleLicenseKeySent(statusResponse))
        {
            return;
        }

        LogUnknownPurchaseResultKindIfNeeded(statusResponse.PurchaseResultKind);

        // Local paid_active is trusted only after endpoint-fresh canonical consistency.
        MarkAwaitingCanonicalAndNotify(statusResponse.PurchaseResultKind, expectedPollingGeneration);
        StopPolling();

        using var finalCheckCts = new CancellationTokenSource(FinalLicenseCheckTimeout);
        try
        {
            _logger.LogInformation("purchase_final_license_check_started");
            var license = await _licenseSupervisor.RefreshAfterMutationAsync(finalCheckCts.Token).ConfigureAwait(false);
            if (license.State == LicenseState.PaidActive)
            {
                UpdateSessionStatus(PurchaseSessionStatus.PaidActive);
                _logger.LogInformation("purchase_final_license_check_completed");
            }
            else
            {
                _logger.LogInformation("purchase_final_license_check_failed");
            }
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("purchase_final_license_check_failed");
        }
        catch (Exception exception)
        {
            _logger.LogError("purchase_final_license_check_failed", exception);
        }
    }

    /// <summary>
    /// No license check here, so the session remains PaymentReceivedAwaitingCanonical until
    /// something else updates it.
    /// </summary>
    private void HandleSuccessfulPayment(PurchaseSessionStatusResponse statusResponse)
    {
        if (TryHandleLicenseKeySent(statusResponse))
        {
            return;
        }

        LogUnknownPurchaseResultKindIfNeeded(statusResponse.PurchaseResultKind);

        // Local paid_active is trusted only after endpoint-fresh canonical consistency.
        MarkAwaitingCanonicalAndNotify(statusResponse.PurchaseResultKind, null);
    }

    /// <summary>
    /// Returns false for every other result kind. For LICENSE_KEY_SENT it stores LicenseKeySent
    /// with the purchased email, starts a background license refresh and stops polling.
    /// </summary>
    private bool TryHandleLicenseKeySent(PurchaseSessionStatusResponse statusResponse)
    {
        if (!IsPurchaseResultKind(statusResponse.PurchaseResultKind, PurchaseResultLicenseKeySent))
        {
            return false;
        }

        MarkLicenseKeySentAndNotify(statusResponse.PurchasedEmail);
        StopPolling();
        return true;
    }

    private void MarkPaidActiveAndNotify()
    {
        _logger.LogInformation("purchase_session_marked_paid_active");
        UpdateSessionStatus(PurchaseSessionStatus.PaidActive);
    }

    private void MarkLicenseKeySentAndNotify(string? purchasedEmail)
    {
        _logger.LogInformation("purchase_session_marked_license_key_sent");
        UpdateSessionStatus(
            PurchaseSessionStatus.LicenseKeySent,
            null,
            purchasedEmail,
            PurchaseResultLicenseKeySent);
        // Not awaited; failures are logged inside the method.
        _ = RefreshLicenseAfterPurchaseMutationAsync();
    }

    private void MarkAwaitingCanonicalAndNotify(string? purchaseResultKind, long? expectedPollingGeneration)
    {
        _logger.LogInformation("purchase_session_payment_received_awaiting_canonical");
        UpdateSessionStatus(
            PurchaseSessionStatus.PaymentReceivedAwaitingCanonical,
            null,
            null,
            purchaseResultKind ?? PurchaseResultActivatedOnThisDevice,
            expectedPollingGeneration);
    }

    /// <summary>
    /// Has no cancellation or timeout, unlike the final check in HandleSuccessfulPaymentAsync.
    /// </summary>
    private async Task RefreshLicenseAfterPurchaseMutationAsync()
    {
        try
        {
            await _licenseSupervisor.RefreshAfterMutationAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            _logger.LogError("purchase_final_license_check_failed", exception);
        }
    }

    /// <summary>
    /// Blank kinds and ActivatedOnThisDevice are expected. LICENSE_KEY_SENT never reaches here
    /// because it is handled earlier.
    /// </summary>
    private void LogUnknownPurchaseResultKindIfNeeded(string? purchaseResultKind)
    {
        if (string.IsNullOrWhiteSpace(purchaseResultKind) || IsPurchaseResultKind(purchaseResultKind, PurchaseResultActivatedOnThisDevice))
        {
            return;
        }

        _logger.LogWarning("purchase_result_kind_unknown: Kind=" + purchaseResultKind);
    }

    private static bool IsPurchaseResultKind(string? actual, string expected)
    {
        return string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Does nothing when the generation is stale or no session is stored, and then raises no event.
    /// Decline fields, purchased email and result kind are rebuilt on every call. For example,
    /// promoting to PaidActive with no arguments clears the stored result kind, and a later Pending
    /// update clears a decline reason.
    /// </summary>
    private void UpdateSessionStatus(
        PurchaseSessionStatus status,
        PurchaseSessionStatusResponse? statusResponse = null,
        string? purchasedEmail = null,
        string? purchaseResultKind = null,
        long? expectedPollingGeneration = null)
    {
        if (expectedPollingGeneration is { } generation && !IsCurrentPollingGeneration(generation))
        {
            return;
        }

        PendingPurchaseSession? updated = null;
        _store.UpdateState(state =>
        {
            if (state.PendingPurchase is { } s)
            {
                string? reasonCode = null;
                string? userMessage = null;
                string? cancellationReason = null;

                // Decline details are kept only for server-reported Failed or Cancelled. The local
                // CanceledOrTimeout never stores them.
                if (ShouldStoreDeclineInfo(status, statusResponse))
                {
                    reasonCode = statusResponse.ReasonCode;
                    userMessage = statusResponse.UserMessage;
                    cancellationReason = PurchaseSessionStatusResponseHelper.TryGetCancellationReason(statusResponse.CancellationDetails);
                    _logger.LogInformation($"purchase_terminal_decline: ReasonCode={reasonCode ?? cancellationReason ?? "none"}");
                }

                // The result kind falls back to the server response's kind when no explicit kind
                // is passed.
                updated = s with
                {
                    Status = status,
                    DeclineReasonCode = reasonCode,
                    DeclineUserMessage = userMessage,
                    CancellationReason = cancellationReason,
                    PurchasedEmail = purchasedEmail,
                    PurchaseResultKind = purchaseResultKind ?? statusResponse?.PurchaseResultKind
                };
                state.PendingPurchase = updated;
            }
        });

        // The event is raised outside the store update, and only when a session was actually
        // changed.
        if (updated is not null)
        {
            SessionUpdated?.Invoke(this, updated);
        }
    }

    /// <summary>
    /// The pattern binds as "status is (Failed or Cancelled)", combined with the null check on the
    /// response.
    /// </summary>
    private static bool ShouldStoreDeclineInfo(PurchaseSessionStatus status, PurchaseSessionStatusResponse? statusResponse) =>
        statusResponse is not null && status is PurchaseSessionStatus.Failed or PurchaseSessionStatus.Cancelled;

    /// <summary>
    /// Polling stops first so a late poll result is dropped instead of overwriting the
    /// cancellation. The update carries no generation, so it always applies if a session exists.
    /// </summary>
    public void CancelCurrentSession()
    {
        StopPolling();
        UpdateSessionStatus(PurchaseSessionStatus.CanceledOrTimeout);
    }

    /// <summary>
    /// Leaves the session in place unless the supervisor's current license state is PaidActive.
    /// </summary>
    public void TryClearPendingPurchaseSession()
    {
        if (_licenseSupervisor.Current.State != LicenseState.PaidActive)
        {
            _logger.LogInformation("purchase_pending_clear_deferred_until_paid_active");
            return;
        }

        ClearPendingPurchaseSession();
    }

    /// <summary>
    /// Stops polling before clearing so no loop writes a status to a session that is gone. The null
    /// event is raised only if a session existed, so repeated calls stay silent.
    /// </summary>
    public void ClearPendingPurchaseSession()
    {
        StopPolling();
        var hadPendingSession = false;
        _store.UpdateState(state =>
        {
            hadPendingSession = state.PendingPurchase is not null;
            state.PendingPurchase = null;
        });

        if (hadPendingSession)
        {
            _logger.LogInformation("purchase_state_cleared");
            SessionUpdated?.Invoke(this, null);
        }
    }

    /// <summary>
    /// Cancels the polling loop. Its token source is disposed by the loop itself.
    /// </summary>
    public void Dispose()
    {
        StopPolling();
    }

    internal LicenseSupervisor GetSupervisorForTests()
    {
        return _licenseSupervisor;
    }

    /// <summary>
    /// Takes the informational version and cuts everything from the first '+', for example
    /// "1.2.3+abc" becomes "1.2.3". Falls back to a fixed string when the attribute is absent.
    /// </summary>
    private static string ResolveAppVersion()
    {
        var fullVersion = typeof(PurchaseFlowCoordinator).Assembly
            .GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
            .OfType<System.Reflection.AssemblyInformationalVersionAttribute>()
            .FirstOrDefault()?.InformationalVersion ?? "0.1.16";
        var plusIndex = fullVersion.IndexOf('+', StringComparison.Ordinal);
        return plusIndex >= 0 ? fullVersion[..plusIndex] : fullVersion;
    }

    /// <summary>
    /// Read under the lock because the generation is changed from the UI and polling threads.
    /// </summary>
    private bool IsCurrentPollingGeneration(long generation)
    {
        lock (_pollingGate)
        {
            return generation == _pollingGeneration;
        }
    }

    /// <summary>
    /// Any category not listed, including ones added later, is reported as NetworkError.
    /// </summary>
    private static PurchaseOwnershipOutcome MapOwnershipFailure(PurchaseSessionException exception)
    {
        return exception.Category switch
        {
            PurchaseFailureCategory.Authentication => PurchaseOwnershipOutcome.AuthenticationError,
            PurchaseFailureCategory.Contract => PurchaseOwnershipOutcome.ContractError,
            PurchaseFailureCategory.Business => PurchaseOwnershipOutcome.BusinessError,
            _ => PurchaseOwnershipOutcome.NetworkError
        };
    }
}
