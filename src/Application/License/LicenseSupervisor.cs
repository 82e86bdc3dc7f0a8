/*
 * Keeps the app's license state as one record and moves it between states using local lease
 * checks, server responses and timers. At construction, the secure store and the machine
 * fingerprint pick the first state, and a locally valid signed paid lease arms the deadline
 * coordinator. Each server check runs through the check coordinator, and its result is applied
 * only while its context is current and the store and fingerprint still match the inputs the
 * request used. Delayed first checks and a single transient retry run on a generation-guarded
 * timer, while deadline callbacks refresh before lease expiry and cut off at it. All state changes
 * go through UpdateState under one lock, and StateChanged is raised outside that lock.
 */
using System.Text.Json;
using AlwaysAwake.App.Domain.License;
using AlwaysAwake.App.Infrastructure.Logging;
using AlwaysAwake.App.Infrastructure.Network;
using AlwaysAwake.App.Infrastructure.Security;
using AlwaysAwake.App.Infrastructure.Storage;

namespace AlwaysAwake.App.Application.License;

public sealed class LicenseSupervisor : IDisposable
{
    /// <summary>
    /// Wait before the first server check after startup or resume. BeginDelayedLicenseCheck always
    /// schedules it, whether or not a local lease is valid.
    /// </summary>
    public static readonly TimeSpan DelayedFirstCheckDelay = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Wait before the one retry after a transient failure on a first delayed check. The retry's
    /// origin is StartupRetry or ResumeRetry, which IsDelayedFirstCheck rejects, so a second
    /// transient failure leads to ServerTemporarilyUnavailableWithValidLease instead of another
    /// retry.
    /// </summary>
    public static readonly TimeSpan StartupRetryDelay = TimeSpan.FromSeconds(60);

    private readonly InstallationIdProvider _idProvider;
    private readonly DpapiProtectedStore _store;
    private readonly FingerprintProvider _fingerprintProvider;
    private readonly A2ApiClient _apiClient;
    private readonly LeaseVerifier _leaseVerifier;
    private readonly ILocalLogger _logger;
    private readonly TimeProvider _timeProvider;
    private readonly CanonicalLicenseCheckCoordinator _checkCoordinator;
    private readonly PaidLeaseDeadlineCoordinator _deadlineCoordinator;
    /// <summary>
    /// Guards _current, _disposed, _deferredCheckCts and _deferredCheckGeneration.
    /// </summary>
    private readonly object _gate = new();
    private LicenseRuntimeState _current;
    /// <summary>
    /// Generation returned by the deadline coordinator's latest Arm or Cancel. The deadline
    /// callbacks compare their generation against it with Volatile.Read and do nothing on a
    /// mismatch, so a timer for a replaced or cancelled lease has no effect.
    /// </summary>
    private long _activeLeaseDeadlineGeneration;
    private bool _disposed;
    private CancellationTokenSource? _deferredCheckCts;
    /// <summary>
    /// Incremented on every schedule and every cancel of a deferred check. A pending run goes ahead
    /// only if the generation it captured still matches.
    /// </summary>
    private long _deferredCheckGeneration;

    public event EventHandler<LicenseRuntimeState>? StateChanged;

    public LicenseSupervisor(
        InstallationIdProvider idProvider,
        DpapiProtectedStore store,
        FingerprintProvider fingerprintProvider,
        A2ApiClient apiClient,
        LeaseVerifier leaseVerifier,
        ILocalLogger logger,
        TimeProvider? timeProvider = null)
    {
        _idProvider = idProvider; _store = store; _fingerprintProvider = fingerprintProvider;
        _apiClient = apiClient; _leaseVerifier = leaseVerifier; _logger = logger;
        _timeProvider = timeProvider ?? TimeProvider.System;
        // The deadline coordinator must exist before LoadInitialState, because a valid local lease
        // arms it during construction.
        _checkCoordinator = new CanonicalLicenseCheckCoordinator(); _deadlineCoordinator = new PaidLeaseDeadlineCoordinator(_timeProvider, RefreshBeforeExpiryAsync, ApplyLeaseCutoff);
        // Runs last because it uses the store, fingerprint provider, lease verifier and deadline
        // coordinator assigned above.
        _current = LoadInitialState();
    }

    public LicenseRuntimeState Current { get { lock (_gate) return _current; } }

    public Task<LicenseRuntimeState> CheckLicenseAsync(CancellationToken cancellationToken) => CheckLicenseAsync(cancellationToken, false);

    /// <summary>
    /// Drops the error from the detailed result. A cancelled check therefore returns Current
    /// instead of throwing.
    /// </summary>
    public async Task<LicenseRuntimeState> CheckLicenseAsync(CancellationToken cancellationToken, bool forceFresh, LicenseCheckOrigin origin = LicenseCheckOrigin.Other)
    {
        return (await CheckLicenseDetailedAsync(cancellationToken, forceFresh, origin).ConfigureAwait(false)).State;
    }

    public Task<(LicenseRuntimeState State, Exception? Error)> CheckLicenseDetailedAsync(CancellationToken cancellationToken) => CheckLicenseDetailedAsync(cancellationToken, false);

    public async Task<(LicenseRuntimeState State, Exception? Error)> CheckLicenseDetailedAsync(CancellationToken cancellationToken, bool forceFresh, LicenseCheckOrigin origin = LicenseCheckOrigin.Other)
    {
        // Only checks with the Other origin cancel a pending deferred check. Deferred checks pass
        // their own origin, so they do not cancel themselves.
        if (origin == LicenseCheckOrigin.Other)
        {
            CancelStartupRetry("NewerCheckStarted");
        }
        Exception? error = null;
        // Sets CanonicalCheckInProgress before the coordinator runs, so observers see a pending
        // check while the request is outstanding.
        BeginCanonicalCheck();
        // The closure records the error reported by ExecutePhysicalCheckAsync. The error stays
        // null if the delegate reports none.
        try { await _checkCoordinator.RunAsync(async context => { error = await ExecutePhysicalCheckAsync(context).ConfigureAwait(false); }, forceFresh, origin, cancellationToken).ConfigureAwait(false); }
        catch (OperationCanceledException ex) { return (Current, ex); }
        return (Current, error);
    }

    public async Task<LicenseRuntimeState> RefreshAfterMutationAsync(CancellationToken cancellationToken)
    {
        // Marks the inputs as changed before forcing a fresh check, so results from checks that
        // started before the mutation go through the same staleness handling as a changed store.
        _checkCoordinator.BumpInputEpoch();
        return await CheckLicenseAsync(cancellationToken, forceFresh: true).ConfigureAwait(false);
    }

    public void InvalidateInFlightResponses() => _checkCoordinator.BumpInputEpoch();

    public bool ValidateCurrentEntitlementForResume()
    {
        return _deadlineCoordinator.ValidateNow();
    }

    /// <summary>
    /// Passes no known installation id or fingerprint, so ApplyAuthoritativeResponse reads both
    /// fresh.
    /// </summary>
    public LicenseRuntimeState ProcessServerResponse(LicenseResponse response, AppSecureState? storeState = null, bool suppressTransferredDisplay = false)
    {
        return ApplyAuthoritativeResponse(response);
    }

    public ActivationResult ApplyActivationResponse(ActivateExistingResponse response)
    {
        // Activation responses only map to an outcome; they do not change the license state or the
        // store here.
        return MapProvisionalActivation(ActivationResultMapper.FromActivateExisting(response));
    }

    public ActivationResult ApplyEmailActivationVerifyResponse(EmailActivationVerifyResponse response)
    {
        return MapProvisionalActivation(ActivationResultMapper.FromEmailVerify(response));
    }

    /// <summary>
    /// Tests in order: a corrupted store gives SecureStoreCorrupted, a missing fingerprint gives
    /// MachineIdentityUnavailable, a valid local paid lease gives a grace state and arms the
    /// deadline, and anything else gives Checking. The store is read a second time inside
    /// TryValidateLocalPaidLease, and the grace state is built from that second read.
    /// </summary>
    private LicenseRuntimeState LoadInitialState()
    {
        AppSecureState storeState;
        try { storeState = _store.LoadState(); }
        catch (SecureStoreCorruptedException ex)
        {
            _logger.LogError("secure_store_corrupted", ex);
            return LicenseRuntimeState.Initial() with { State = LicenseState.SecureStoreCorrupted, CanonicalCheckInProgress = false };
        }
        if (!_fingerprintProvider.TryGetFingerprint().IsAvailable)
        {
            return BuildState(LicenseState.MachineIdentityUnavailable, storeState);
        }
        if (TryValidateLocalPaidLease(out var currentStoreState, out var leaseExpiresAt))
        {
            _activeLeaseDeadlineGeneration = _deadlineCoordinator.Arm(leaseExpiresAt);
            _logger.LogInformation("license_local_paid_lease phase=startup valid_paid_lease=true");
            return BuildState(LicenseState.StartupGraceWithValidLease, currentStoreState, leaseExpiresAt);
        }
        _logger.LogInformation("license_local_paid_lease phase=startup valid_paid_lease=false");
        // Stays Checking with the in-progress flag set until a later check replaces it.
        return BuildState(LicenseState.Checking, storeState) with { CanonicalCheckInProgress = true };
    }

    /// <summary>
    /// Re-validates the local lease and enters the grace state only when the current state is
    /// neither PaidActive nor an authoritative denial, so a server verdict is not overwritten by a
    /// local lease. The deferred check is scheduled in every case, with origin ResumeInitial for
    /// resume and StartupInitial otherwise.
    /// </summary>
    public void BeginDelayedLicenseCheck(LicenseCheckPhase phase)
    {
        var phaseName = PhaseName(phase);
        var hasLease = TryValidateLocalPaidLease(out var storeState, out var leaseExpiresAt);
        _logger.LogInformation($"license_local_paid_lease phase={phaseName} valid_paid_lease={(hasLease ? "true" : "false")}");
        if (hasLease)
        {
            var currentState = Current;
            if (!IsAuthoritativeDenial(currentState.State) && currentState.State != LicenseState.PaidActive)
            {
                _activeLeaseDeadlineGeneration = _deadlineCoordinator.Arm(leaseExpiresAt);
                UpdateState(BuildState(LicenseState.StartupGraceWithValidLease, storeState, leaseExpiresAt));
            }
        }
        ScheduleDeferredCheck(DelayedFirstCheckDelay, phase == LicenseCheckPhase.Resume ? LicenseCheckOrigin.ResumeInitial : LicenseCheckOrigin.StartupInitial, phaseName, false);
    }

    /// <summary>
    /// Returns false on a corrupted store, a missing lease or installation id, an unavailable
    /// fingerprint or empty hash, or a lease the verifier rejects. The out values are meaningful
    /// only when it returns true, and callers read them only in that case.
    /// </summary>
    private bool TryValidateLocalPaidLease(out AppSecureState storeState, out DateTimeOffset leaseExpiresAtUtc)
    {
        storeState = null!;
        leaseExpiresAtUtc = default;
        try { storeState = _store.LoadState(); }
        catch (SecureStoreCorruptedException) { return false; }
        // The property pattern unwraps the nullable installation id into installationId and
        // rejects null.
        if (string.IsNullOrWhiteSpace(storeState.SignedLease) || storeState.InstallationId is not { } installationId)
        {
            return false;
        }
        var fingerprint = _fingerprintProvider.TryGetFingerprint();
        if (!fingerprint.IsAvailable || string.IsNullOrEmpty(fingerprint.Hash))
        {
            return false;
        }
        // Checks the stored lease against this installation id, the stored support id, the current
        // fingerprint version and hash, and the current time.
        var validation = _leaseVerifier.VerifyPaidLease(
            storeState.SignedLease,
            new PaidLeaseValidationContext(installationId, storeState.SupportId, fingerprint.Version, fingerprint.Hash, _timeProvider.GetUtcNow()));
        if (!validation.IsValid)
        {
            return false;
        }
        leaseExpiresAtUtc = validation.Claims!.ExpiresAtUtc;
        return true;
    }

    /// <summary>
    /// If the current state does not allow power requests, it switches to Checking. Otherwise it
    /// keeps the state, for example PaidActive, and only sets the in-progress flag.
    /// </summary>
    private void BeginCanonicalCheck()
    {
        var current = Current;
        var next = !current.IsPowerRequestAllowed
            ? current with { State = LicenseState.Checking, CanonicalCheckInProgress = true }
            : current with { CanonicalCheckInProgress = true };
        UpdateState(next);
    }

    /// <summary>
    /// Returns any failure as a value instead of throwing, except for cancellation of its own
    /// token, which returns null. Each state change is guarded, either by IsCurrent before the
    /// request or by CanApplyResponse after it, so a superseded check writes nothing.
    /// </summary>
    private async Task<Exception?> ExecutePhysicalCheckAsync(CanonicalCheckExecutionContext context)
    {
        Guid installationId;
        AppSecureState storeState;
        FingerprintResult fingerprint;
        LicenseCheckRequest? request;
        try
        {
            // Only these three reads are covered by the corrupted-store handler below; other
            // exceptions propagate to the caller.
            installationId = _idProvider.GetOrCreateInstallationId();
            storeState = _store.LoadState();
            fingerprint = _fingerprintProvider.TryGetFingerprint();
        }
        catch (SecureStoreCorruptedException ex)
        {
            if (_checkCoordinator.IsCurrent(context)) UpdateState(BuildFatalLocalState(LicenseState.SecureStoreCorrupted, ex));
            return ex;
        }
        // With no device token, the state becomes LicenseCheckRequired without contacting the
        // server, and the method reports no error.
        if (string.IsNullOrEmpty(storeState.DeviceToken))
        {
            if (_checkCoordinator.IsCurrent(context)) UpdateState(BuildState(LicenseState.LicenseCheckRequired, storeState));
            return null;
        }
        if (!fingerprint.IsAvailable || string.IsNullOrEmpty(fingerprint.Hash))
        {
            _logger.LogInformation("license_check_skipped reason=MachineIdentityUnavailable");
            if (_checkCoordinator.IsCurrent(context)) UpdateState(BuildState(LicenseState.MachineIdentityUnavailable, storeState));
            return null;
        }
        // The token is captured so CanApplyResponse can confirm that the store still holds the
        // same token once the response arrives.
        var capturedToken = storeState.DeviceToken;
        request = new LicenseCheckRequest(installationId, fingerprint.Version, fingerprint.Hash, capturedToken);
        try
        {
            _logger.LogInformation("license_check_started");
            var response = await _apiClient.CheckLicenseAsync(request, context.CancellationToken).ConfigureAwait(false);
            // If the inputs changed while the request was in flight, the response is dropped and
            // no error is reported.
            if (!CanApplyResponse(context, installationId, capturedToken, fingerprint)) return null;
            ApplyAuthoritativeResponse(response, installationId, fingerprint);
            return null;
        }
        catch (LicenseCheckException ex)
        {
            // A stale failure is still returned to the caller but does not change the state.
            if (!CanApplyResponse(context, installationId, capturedToken, fingerprint)) return ex;
            // Transient failures fall back to the local lease. Definitive failures become
            // ErrorStopped, and any other kind becomes LicenseContractError. The reason code is
            // "HTTP_" plus the numeric status, for example HTTP_503, or CONTRACT_ERROR when there
            // is no status.
            if (ex.Kind == LicenseCheckFailureKind.Transient) ApplyTransientFailure(context, storeState, installationId, fingerprint);
            else ApplyPersistentFailure(ex.Kind == LicenseCheckFailureKind.Definitive ? LicenseState.ErrorStopped : LicenseState.LicenseContractError, ex.StatusCode.HasValue ? $"HTTP_{(int)ex.StatusCode.Value}" : "CONTRACT_ERROR");
            _logger.LogError($"license_check_failed kind={ex.Kind}", ex);
            return ex;
        }
        catch (OperationCanceledException) when (context.CancellationToken.IsCancellationRequested) { return null; }
        catch (Exception ex)
        {
            // Any other exception becomes a persistent contract error, but only if the inputs are
            // still current.
            if (CanApplyResponse(context, installationId, capturedToken, fingerprint))
                ApplyPersistentFailure(LicenseState.LicenseContractError, "UNEXPECTED_LICENSE_CHECK_FAILURE");
            _logger.LogError("license_check_failed kind=Unexpected", ex);
            return ex;
        }
    }

    /// <summary>
    /// Re-reads the store and fingerprint and requires the installation id, device token,
    /// fingerprint availability, version and hash to match the values the request was built from;
    /// string comparisons are ordinal. On a mismatch it bumps the input epoch before returning
    /// false. A corrupted store returns false without bumping.
    /// </summary>
    private bool CanApplyResponse(
        CanonicalCheckExecutionContext context,
        Guid installationId,
        string? capturedToken,
        FingerprintResult fingerprint)
    {
        if (!_checkCoordinator.IsCurrent(context)) return false;
        try
        {
            var storeState = _store.LoadState();
            var currentFingerprint = _fingerprintProvider.TryGetFingerprint();
            var same = storeState.InstallationId == installationId
                && string.Equals(storeState.DeviceToken, capturedToken, StringComparison.Ordinal)
                && currentFingerprint.IsAvailable
                && currentFingerprint.Version == fingerprint.Version
                && string.Equals(currentFingerprint.Hash, fingerprint.Hash, StringComparison.Ordinal);
            if (!same) _checkCoordinator.BumpInputEpoch();
            return same;
        }
        catch (SecureStoreCorruptedException)
        {
            return false;
        }
    }

    /// <summary>
    /// Rejects, in order: an unknown state string or blank support id, a trial state without a
    /// trial expiry, an unavailable fingerprint, and a paid state with a missing or invalid lease.
    /// Each rejection goes through ApplyPersistentFailure, which clears the stored lease. For
    /// example, TRIAL_ACTIVE with no TrialExpiresAt becomes LicenseContractError with reason
    /// TRIAL_EXPIRY_MISSING.
    /// </summary>
    private LicenseRuntimeState ApplyAuthoritativeResponse(
        LicenseResponse response,
        Guid? knownInstallationId = null,
        FingerprintResult? knownFingerprint = null)
    {
        var mappedState = ParseLicenseState(response.LicenseState);
        if (mappedState is null || string.IsNullOrWhiteSpace(response.SupportId))
            return ApplyPersistentFailure(LicenseState.LicenseContractError, "INCOMPATIBLE_LICENSE_RESPONSE");
        if (mappedState is LicenseState.TrialActive or LicenseState.TrialExpired && response.TrialExpiresAt is null)
            return ApplyPersistentFailure(LicenseState.LicenseContractError, "TRIAL_EXPIRY_MISSING");
        var now = _timeProvider.GetUtcNow();
        var installationId = knownInstallationId ?? _idProvider.GetOrCreateInstallationId();
        var fingerprint = knownFingerprint ?? _fingerprintProvider.TryGetFingerprint();
        if (!fingerprint.IsAvailable || string.IsNullOrEmpty(fingerprint.Hash))
            return ApplyPersistentFailure(LicenseState.MachineIdentityUnavailable, "MACHINE_IDENTITY_UNAVAILABLE");
        DateTimeOffset? leaseExpiresAt = null;
        if (mappedState == LicenseState.PaidActive)
        {
            if (string.IsNullOrWhiteSpace(response.SignedLease))
                return ApplyPersistentFailure(LicenseState.LicenseContractError, "PAID_LEASE_MISSING");
            // Verifies the lease against the support id from the response, not the stored one,
            // because the store is updated only afterwards.
            var validation = _leaseVerifier.VerifyPaidLease(response.SignedLease, new PaidLeaseValidationContext(installationId, response.SupportId, fingerprint.Version, fingerprint.Hash, now));
            if (!validation.IsValid)
                return ApplyPersistentFailure(LicenseState.LicenseContractError, $"PAID_LEASE_{validation.Failure}");
            leaseExpiresAt = validation.Claims!.ExpiresAtUtc;
        }
        if (IsAuthoritativeDenial(mappedState.Value))
        {
            _logger.LogInformation($"license_authoritative_denial_received state={response.LicenseState} reason_code={response.ReasonCode ?? "none"}");
        }
        // A bad seat count does not reject the response; it only sets the counter-error flag on
        // the resulting state.
        var contractError = HasCounterContractError(mappedState.Value, response.LicensedSeatCount, response.ActivatedSeatCount);
        AppSecureState? saved = null;
        // Writes the server's fields and the check time. The signed lease is kept only for
        // PaidActive and cleared otherwise. FormerPaidEntitlement is set for PaidActive and
        // LicenseTransferred, and this method never clears it.
        _store.UpdateState(state =>
        {
            state.SupportId = response.SupportId; state.TrialExpiresAtUtc = response.TrialExpiresAt;
            state.LicensedSeatCount = response.LicensedSeatCount; state.ActivatedSeatCount = response.ActivatedSeatCount;
            state.LicenseEmail = response.LicenseEmail;
            state.LastCheckedAtUtc = now;
            if (mappedState == LicenseState.PaidActive) { state.SignedLease = response.SignedLease; state.FormerPaidEntitlement = true; }
            else
            {
                state.SignedLease = null;
                if (mappedState == LicenseState.LicenseTransferred) state.FormerPaidEntitlement = true;
            }
            // Captures the updated store object so BuildState reflects the values just written.
            saved = state;
        });
        // Replacing the deadline generation makes callbacks from any earlier lease timer return
        // without acting.
        if (mappedState == LicenseState.PaidActive)
        {
            _activeLeaseDeadlineGeneration = _deadlineCoordinator.Arm(leaseExpiresAt!.Value);
        }
        else
        {
            _activeLeaseDeadlineGeneration = _deadlineCoordinator.Cancel();
        }
        return UpdateState(BuildState(mappedState.Value, saved!, leaseExpiresAt, response.ReasonCode, contractError));
    }

    /// <summary>
    /// Runs only after CanApplyResponse has accepted the check. A stored lease that verifies is
    /// re-armed, giving a grace state plus one scheduled retry on a first delayed check and
    /// ServerTemporarilyUnavailableWithValidLease otherwise. A stored lease that fails gives
    /// PaidLeaseExpired for Expired and LicenseContractError for anything else. With no usable
    /// lease or fingerprint, the state is PaidLeaseExpired if paid entitlement was held before and
    /// ErrorStopped if not.
    /// </summary>
    private void ApplyTransientFailure(
        CanonicalCheckExecutionContext context,
        AppSecureState storeState,
        Guid installationId,
        FingerprintResult fingerprint)
    {
        if (!string.IsNullOrWhiteSpace(storeState.SignedLease) && fingerprint.IsAvailable && !string.IsNullOrEmpty(fingerprint.Hash))
        {
            var validation = _leaseVerifier.VerifyPaidLease(storeState.SignedLease, new PaidLeaseValidationContext(installationId, storeState.SupportId, fingerprint.Version, fingerprint.Hash, _timeProvider.GetUtcNow()));
            if (validation.IsValid)
            {
                _activeLeaseDeadlineGeneration = _deadlineCoordinator.Arm(validation.Claims!.ExpiresAtUtc);
                if (IsDelayedFirstCheck(context.Origin))
                {
                    var phaseName = PhaseName(context.Origin);
                    UpdateState(BuildState(LicenseState.StartupGraceWithValidLease, storeState, validation.Claims.ExpiresAtUtc));
                    _logger.LogInformation($"license_startup_transient_suppressed retry_delay_seconds={(int)StartupRetryDelay.TotalSeconds} phase={phaseName}");
                    ScheduleDeferredCheck(StartupRetryDelay, context.Origin == LicenseCheckOrigin.ResumeInitial ? LicenseCheckOrigin.ResumeRetry : LicenseCheckOrigin.StartupRetry, phaseName, true);
                    return;
                }
                UpdateState(BuildState(LicenseState.ServerTemporarilyUnavailableWithValidLease, storeState, validation.Claims.ExpiresAtUtc));
            }
            else
            {
                var state = validation.Failure == PaidLeaseValidationFailure.Expired ? LicenseState.PaidLeaseExpired : LicenseState.LicenseContractError;
                // For example, an expired lease produces reason OFFLINE_LEASE_Expired.
                var reason = $"OFFLINE_LEASE_{validation.Failure}";
                UpdateState(BuildState(state, storeState, reasonCode: reason));
            }
            return;
        }
        UpdateState(BuildState(storeState.FormerPaidEntitlement ? LicenseState.PaidLeaseExpired : LicenseState.ErrorStopped, storeState, reasonCode: "TRANSIENT_WITHOUT_VALID_PAID_LEASE"));
    }

    /// <summary>
    /// Allows at most one pending deferred check: any earlier one is cancelled first, and nothing
    /// is scheduled after disposal. The new generation and token are taken under the lock, and the
    /// run is started without awaiting it.
    /// </summary>
    private void ScheduleDeferredCheck(TimeSpan delay, LicenseCheckOrigin origin, string phaseName, bool isRetry)
    {
        CancellationToken token;
        long generation;
        lock (_gate)
        {
            if (_disposed) return;
            CancelDeferredCheckCore("Rescheduling");
            _deferredCheckGeneration++;
            generation = _deferredCheckGeneration;
            _deferredCheckCts = new CancellationTokenSource();
            token = _deferredCheckCts.Token;
        }
        var seconds = (int)delay.TotalSeconds;
        _logger.LogInformation(isRetry ? $"license_startup_retry_scheduled delay_seconds={seconds} phase={phaseName}" : $"license_delayed_check_scheduled delay_seconds={seconds} phase={phaseName}");
        _ = RunDeferredCheckAsync(delay, origin, phaseName, isRetry, generation, token);
    }

    /// <summary>
    /// After the delay, it checks under the lock that the supervisor is not disposed, the
    /// generation is unchanged and the token is not cancelled. It then takes the token source by
    /// clearing the field, so a later CancelDeferredCheckCore cannot cancel or dispose it
    /// mid-check, and disposes it in finally.
    /// </summary>
    private async Task RunDeferredCheckAsync(TimeSpan delay, LicenseCheckOrigin origin, string phaseName, bool isRetry, long generation, CancellationToken token)
    {
        try { await Task.Delay(delay, _timeProvider, token).ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }
        CancellationTokenSource? owned;
        lock (_gate)
        {
            if (_disposed || _deferredCheckGeneration != generation || token.IsCancellationRequested) return;
            owned = _deferredCheckCts;
            _deferredCheckCts = null;
        }
        var seconds = (int)delay.TotalSeconds;
        _logger.LogInformation(isRetry ? $"license_startup_retry_started delay_seconds={seconds} phase={phaseName}" : $"license_delayed_check_started delay_seconds={seconds} phase={phaseName}");
        try
        {
            // Passes a non-Other origin, so this check does not cancel the deferred slot it came
            // from.
            var result = await CheckLicenseDetailedAsync(token, true, origin).ConfigureAwait(false);
            if (!isRetry) return;
            // Logs success only for PaidActive with no error.
            // ServerTemporarilyUnavailableWithValidLease means the retry also failed transiently,
            // and since a retry origin schedules no further retry, no further attempt follows.
            if (result.Error is null && result.State.State == LicenseState.PaidActive) _logger.LogInformation($"license_startup_retry_succeeded phase={phaseName}");
            else if (result.State.State == LicenseState.ServerTemporarilyUnavailableWithValidLease) _logger.LogInformation($"license_startup_retry_transient_exhausted phase={phaseName}");
        }
        catch (Exception ex) { _logger.LogError("license_startup_retry_failed", ex); }
        finally { owned?.Dispose(); }
    }

    /// <summary>
    /// Cancels whichever deferred check is pending, whether an initial delayed check or a retry.
    /// </summary>
    public void CancelStartupRetry(string reason) { lock (_gate) CancelDeferredCheckCore(reason); }
    /// <summary>
    /// The caller must hold _gate. Bumping the generation also stops a run whose delay has already
    /// finished. Exceptions from Cancel and Dispose are swallowed, and nothing is logged when no
    /// check is pending.
    /// </summary>
    private void CancelDeferredCheckCore(string reason)
    {
        if (_deferredCheckCts is null) return;
        var token = _deferredCheckCts; _deferredCheckCts = null; _deferredCheckGeneration++;
        try { token.Cancel(); token.Dispose(); } catch { }
        _logger.LogInformation($"license_startup_retry_cancelled reason={reason}");
    }
    private static bool IsDelayedFirstCheck(LicenseCheckOrigin origin) => origin is LicenseCheckOrigin.StartupInitial or LicenseCheckOrigin.ResumeInitial;
    private static string PhaseName(LicenseCheckOrigin origin) => origin is LicenseCheckOrigin.ResumeInitial or LicenseCheckOrigin.ResumeRetry ? "resume" : "startup";
    private static string PhaseName(LicenseCheckPhase phase) => phase == LicenseCheckPhase.Resume ? "resume" : "startup";

    /// <summary>
    /// These five server states are treated as final denials. BeginDelayedLicenseCheck does not
    /// replace them with a local grace state, and receiving one is logged.
    /// </summary>
    private static bool IsAuthoritativeDenial(LicenseState state)
    {
        return state is LicenseState.LicenseRevoked or LicenseState.LicenseSuspended or LicenseState.LicenseRefunded or LicenseState.SeatExtensionRefunded or LicenseState.LicenseTransferred;
    }

    /// <summary>
    /// Clears the stored lease, cancels the deadline and sets the given state and reason. If the
    /// store is corrupted, the state becomes SecureStoreCorrupted instead, and the deadline is left
    /// armed.
    /// </summary>
    private LicenseRuntimeState ApplyPersistentFailure(LicenseState state, string reasonCode)
    {
        AppSecureState? saved = null;
        try { _store.UpdateState(storeState => { storeState.SignedLease = null; saved = storeState; }); }
        catch (SecureStoreCorruptedException ex)
        {
            _logger.LogError("secure_store_corrupted", ex);
            return UpdateState(BuildFatalLocalState(LicenseState.SecureStoreCorrupted, ex));
        }
        _activeLeaseDeadlineGeneration = _deadlineCoordinator.Cancel();
        return UpdateState(BuildState(state, saved!, reasonCode: reasonCode));
    }
    /// <summary>
    /// Priority is: transfer required, then the reason SEAT_LIMIT_REACHED (compared ordinally),
    /// then success, then error. Success means a recognised success reason, or a signed lease
    /// together with a TRIAL_ACTIVE or PAID_ACTIVE state. A successful result carries no transfer
    /// challenge id, and every result carries a snapshot of Current.
    /// </summary>
    private ActivationResult MapProvisionalActivation(ActivationPayload payload)
    {
        if (payload.Transfer?.RequiresTransfer == true)
            return new ActivationResult(ActivationOutcome.RequiresTransfer, payload.ReasonCode, Current, payload.Transfer, payload.TransferChallengeId);
        if (string.Equals(payload.ReasonCode, "SEAT_LIMIT_REACHED", StringComparison.Ordinal))
            return new ActivationResult(ActivationOutcome.SeatLimitReached, payload.ReasonCode, Current, payload.Transfer, payload.TransferChallengeId);
        var success = ActivationReasonCodes.IsSuccess(payload.ReasonCode) || (!string.IsNullOrEmpty(payload.SignedLease)
            && ParseLicenseState(payload.LicenseState) is LicenseState.TrialActive or LicenseState.PaidActive);
        return success
            ? new ActivationResult(ActivationOutcome.Success, payload.ReasonCode, Current, payload.Transfer, null)
            : new ActivationResult(ActivationOutcome.Error, payload.ReasonCode, Current, payload.Transfer, payload.TransferChallengeId);
    }

    /// <summary>
    /// A deadline callback for a generation that is no longer active does nothing. It uses
    /// CancellationToken.None so nothing can cancel the refresh, and it logs failures instead of
    /// rethrowing them into the coordinator.
    /// </summary>
    private async Task RefreshBeforeExpiryAsync(long generation)
    {
        if (generation != Volatile.Read(in _activeLeaseDeadlineGeneration)) return;
        try
        {
            _checkCoordinator.BumpInputEpoch();
            await CheckLicenseAsync(CancellationToken.None, true).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError("paid_lease_pre_expiry_refresh_failed", ex);
        }
    }

    /// <summary>
    /// Ignores stale generations. Otherwise it cancels any pending deferred check, bumps the input
    /// epoch and sets PaidLeaseExpired, or SecureStoreCorrupted if the store cannot be read. The
    /// stored lease is not cleared here.
    /// </summary>
    private void ApplyLeaseCutoff(long generation)
    {
        if (generation != Volatile.Read(in _activeLeaseDeadlineGeneration)) return;
        CancelStartupRetry("LeaseExpired");
        _checkCoordinator.BumpInputEpoch();
        AppSecureState storeState;
        try { storeState = _store.LoadState(); }
        catch (SecureStoreCorruptedException ex)
        {
            UpdateState(BuildFatalLocalState(LicenseState.SecureStoreCorrupted, ex));
            return;
        }
        UpdateState(BuildState(LicenseState.PaidLeaseExpired, storeState, reasonCode: "PAID_LEASE_EXPIRED"));
    }
    /// <summary>
    /// Logs the failure and returns a state with every store-derived field null and both flags
    /// false.
    /// </summary>
    private LicenseRuntimeState BuildFatalLocalState(LicenseState state, Exception error)
    {
        _logger.LogError($"license_local_failure state={state}", error);
        return new LicenseRuntimeState(state, null, null, null, null, null, null, null, null, null, null, false, false, 0);
    }
    /// <summary>
    /// Copies the displayed fields from the store, passes false for both flags except counterError
    /// and a fixed 0. A new generation number is assigned only in UpdateState.
    /// </summary>
    private LicenseRuntimeState BuildState(LicenseState state, AppSecureState storeState, DateTimeOffset? leaseExpiresAt = null, string? reasonCode = null, bool counterError = false)
        => new(state, null, leaseExpiresAt, storeState.PendingPurchase, storeState.SupportId, storeState.TrialExpiresAtUtc, storeState.LastCheckedAtUtc,
            storeState.LicensedSeatCount, storeState.ActivatedSeatCount, reasonCode, storeState.LicenseEmail, false, counterError, 0);
    /// <summary>
    /// The handler is read under the lock but invoked outside it, so subscribers can call Current
    /// or other locked members without deadlocking. For example, current generation 5 plus a
    /// differing state stores and raises generation 6. After disposal, the current state is
    /// returned unchanged.
    /// </summary>
    private LicenseRuntimeState UpdateState(LicenseRuntimeState next)
    {
        EventHandler<LicenseRuntimeState>? handler = null;
        lock (_gate)
        {
            if (_disposed) return _current;
            // Records compare by value, so an identical state raises no event and does not bump
            // Generation; the incoming Generation is left out of the comparison.
            if (_current != next with { Generation = _current.Generation })
            {
                next = next with { Generation = _current.Generation + 1 };
                _current = next;
                handler = StateChanged;
            }
        }
        handler?.Invoke(this, next);
        return next;
    }
    /// <summary>
    /// Matches exact, case-sensitive server strings. Null or any other value gives null, which
    /// ApplyAuthoritativeResponse rejects as INCOMPATIBLE_LICENSE_RESPONSE.
    /// </summary>
    private static LicenseState? ParseLicenseState(string? value) => value switch
    {
        "TRIAL_ACTIVE" => LicenseState.TrialActive,
        "TRIAL_EXPIRED" => LicenseState.TrialExpired,
        "PAID_ACTIVE" => LicenseState.PaidActive,
        "LICENSE_CHECK_REQUIRED" => LicenseState.LicenseCheckRequired,
        "LICENSE_REVOKED" => LicenseState.LicenseRevoked,
        "LICENSE_SUSPENDED" => LicenseState.LicenseSuspended,
        "LICENSE_REFUNDED" => LicenseState.LicenseRefunded,
        "SEAT_EXTENSION_REFUNDED" => LicenseState.SeatExtensionRefunded,
        "LICENSE_TRANSFERRED" => LicenseState.LicenseTransferred,
        _ => null
    };
    /// <summary>
    /// Applies only to PaidActive. For example, 3 licensed and 4 activated, a missing count, or a
    /// negative count each give true, while 3 licensed and 3 activated give false.
    /// </summary>
    private static bool HasCounterContractError(LicenseState state, int? licensed, int? activated)
        => state == LicenseState.PaidActive && (licensed is null || activated is null || licensed < 0 || activated < 0 || activated > licensed);
    /// <summary>
    /// Safe to call more than once. It clears subscribers and cancels the deferred check under the
    /// lock, then disposes both coordinators outside it. Afterwards UpdateState and
    /// ScheduleDeferredCheck do nothing.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            StateChanged = null;
            CancelDeferredCheckCore("Shutdown");
        }
        _deadlineCoordinator.Dispose(); _checkCoordinator.Dispose();
    }
}
