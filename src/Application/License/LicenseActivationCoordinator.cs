/*
 * Drives the license activation and transfer flows against the server: email one-time-code
 * activation, license-key activation, and transferring a license from another device. Each call
 * loads the stored device token and stops with SERVER_TEMPORARILY_UNAVAILABLE when none is stored.
 * It then builds a request with the installation ID and maps the server reply to a result.
 * Exceptions from the server calls are logged and reported with that same code instead of
 * propagating. Successful activations and transfer confirmations then run a canonical refresh, so
 * the returned state comes from that refresh.
 */
using AlwaysAwake.App.Domain.License;
using AlwaysAwake.App.Infrastructure.Localization;
using AlwaysAwake.App.Infrastructure.Logging;
using AlwaysAwake.App.Infrastructure.Network;
using AlwaysAwake.App.Infrastructure.Storage;

namespace AlwaysAwake.App.Application.License;

public sealed class LicenseActivationCoordinator
{
    private readonly InstallationIdProvider _idProvider;
    private readonly DpapiProtectedStore _store;
    private readonly A2ApiClient _apiClient;
    /// <summary>
    /// Supplies the current license state for error results and applies server activation
    /// responses.
    /// </summary>
    private readonly LicenseSupervisor _licenseSupervisor;
    private readonly ILocalLogger _logger;

    public LicenseActivationCoordinator(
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

    public async Task<EmailActivationStartResult> StartEmailActivationAsync(string email, CancellationToken cancellationToken)
    {
        var state = _store.LoadState();
        // No request is sent without a stored device token. This gives the same TechnicalError and
        // code as a network failure, so the two results are identical.
        if (string.IsNullOrEmpty(state.DeviceToken))
        {
            return new EmailActivationStartResult(EmailActivationStartOutcome.TechnicalError, "SERVER_TEMPORARILY_UNAVAILABLE", null, null);
        }

        var installationId = _idProvider.GetOrCreateInstallationId();
        // The email language follows the app's effective UI language, converted by
        // UiLanguageResolver.
        var lang = UiLanguageResolver.ToPurchaseEmailLanguage(AppResources.EffectiveLanguage);
        // The address is trimmed before sending. A null email throws here, outside the try block,
        // so the exception reaches the caller.
        var request = new EmailActivationStartRequest(installationId, state.DeviceToken, email.Trim(), lang);

        _logger.LogInformation("license_activation_started: Method=EMAIL_START");
        try
        {
            var response = await _apiClient.StartEmailActivationAsync(request, cancellationToken);
            // The mapper alone decides how server replies become start outcomes; this method adds
            // no checks of its own.
            return ActivationResultMapper.FromEmailStart(response);
        }
        catch (Exception ex)
        {
            _logger.LogError("network_error: Reason=EmailActivationStartFailed", ex);
            return new EmailActivationStartResult(EmailActivationStartOutcome.TechnicalError, "SERVER_TEMPORARILY_UNAVAILABLE", null, null);
        }
    }

    public async Task<ActivationResult> VerifyEmailActivationOtpAsync(Guid challengeId, string otp, CancellationToken cancellationToken)
    {
        var state = _store.LoadState();
        if (string.IsNullOrEmpty(state.DeviceToken))
        {
            // Error results carry the supervisor's current state unchanged instead of an empty
            // state.
            return new ActivationResult(ActivationOutcome.Error, "SERVER_TEMPORARILY_UNAVAILABLE", _licenseSupervisor.Current);
        }

        var installationId = _idProvider.GetOrCreateInstallationId();
        var request = new EmailActivationVerifyRequest(installationId, state.DeviceToken, challengeId, otp.Trim());

        _logger.LogInformation("license_activation_started: Method=EMAIL_VERIFY");
        try
        {
            var response = await _apiClient.VerifyEmailActivationOtpAsync(request, cancellationToken);
            // The supervisor applies the verify response and returns the canonical result. Only a
            // Success outcome triggers the follow-up refresh; other outcomes are returned as they
            // are.
            var canonical = _licenseSupervisor.ApplyEmailActivationVerifyResponse(response);
            if (canonical.Outcome == ActivationOutcome.Success)
            {
                _logger.LogInformation("license_activation_succeeded: Method=EMAIL_VERIFY ReasonCode=" + (response.ReasonCode ?? "None"));
                return await RefreshCanonicalStateAfterSuccessAsync(canonical, "EMAIL_VERIFY", cancellationToken);
            }
            return canonical;
        }
        catch (Exception ex)
        {
            _logger.LogError("network_error: Reason=EmailActivationVerifyFailed", ex);
            return new ActivationResult(ActivationOutcome.Error, "SERVER_TEMPORARILY_UNAVAILABLE", _licenseSupervisor.Current);
        }
    }

    /// <summary>
    /// The key is trimmed before the internal method runs. A null key therefore throws
    /// synchronously from this wrapper instead of inside the returned task.
    /// </summary>
    public Task<ActivationResult> ActivateByLicenseKeyAsync(string licenseKey, CancellationToken cancellationToken)
    {
        return ActivateByLicenseKeyInternalAsync(licenseKey.Trim(), cancellationToken);
    }

    private async Task<ActivationResult> ActivateByLicenseKeyInternalAsync(string licenseKey, CancellationToken cancellationToken)
    {
        var state = _store.LoadState();
        if (string.IsNullOrEmpty(state.DeviceToken))
        {
            return new ActivationResult(ActivationOutcome.Error, "SERVER_TEMPORARILY_UNAVAILABLE", _licenseSupervisor.Current);
        }

        var installationId = _idProvider.GetOrCreateInstallationId();
        // License-key activation reuses the generic activate-existing request with method
        // LICENSE_KEY, passing one argument as null.
        var request = new ActivateExistingRequest(installationId, state.DeviceToken, ActivationMethod.LICENSE_KEY, null, licenseKey);

        _logger.LogInformation("license_activation_started: Method=LICENSE_KEY");
        try
        {
            var response = await _apiClient.ActivateExistingAsync(request, cancellationToken);
            var canonical = _licenseSupervisor.ApplyActivationResponse(response);
            if (canonical.Outcome == ActivationOutcome.Success)
            {
                _logger.LogInformation("license_activation_succeeded: Method=LICENSE_KEY ReasonCode=" + (response.ReasonCode ?? "None"));
                return await RefreshCanonicalStateAfterSuccessAsync(canonical, "LICENSE_KEY", cancellationToken);
            }
            return canonical;
        }
        catch (Exception ex)
        {
            _logger.LogError("network_error: Reason=ActivateExistingFailed", ex);
            return new ActivationResult(ActivationOutcome.Error, "SERVER_TEMPORARILY_UNAVAILABLE", _licenseSupervisor.Current);
        }
    }

    /// <summary>
    /// После успешной A2-активации подтягиваем каноничный A1 resolve, чтобы entitlementFingerprint/VIP_ONLY
    /// в оболочке совпадали с ответом сервера.
    /// </summary>
    private async Task<ActivationResult> RefreshCanonicalStateAfterSuccessAsync(
        ActivationResult result,
        string method,
        CancellationToken cancellationToken)
    {
        // Refresh exceptions, including cancellation, propagate to the caller's catch block. A
        // successful activation whose refresh fails is therefore reported as an Error.
        _logger.LogInformation("license_activation_canonical_refresh_started: Method=" + method);
        var refreshedState = await _licenseSupervisor.RefreshAfterMutationAsync(cancellationToken);
        _logger.LogInformation("license_activation_canonical_refresh_completed: Method=" + method);
        // Only State is replaced; the Outcome and ReasonCode from the activation result are kept.
        return result with { State = refreshedState };
    }

    public async Task<EmailActivationStartResult> StartTransferOwnerEmailAsync(
        string licenseKey,
        string email,
        CancellationToken cancellationToken)
    {
        var state = _store.LoadState();
        if (string.IsNullOrEmpty(state.DeviceToken))
        {
            return new EmailActivationStartResult(EmailActivationStartOutcome.TechnicalError, "SERVER_TEMPORARILY_UNAVAILABLE", null, null);
        }

        var installationId = _idProvider.GetOrCreateInstallationId();
        var lang = UiLanguageResolver.ToPurchaseEmailLanguage(AppResources.EffectiveLanguage);
        // Both the license key and the email are trimmed before the request is built.
        var request = new TransferEmailStartRequest(installationId, state.DeviceToken, licenseKey.Trim(), email.Trim(), lang);

        _logger.LogInformation("license_transfer_started: Method=TRANSFER_EMAIL_START");
        try
        {
            var response = await _apiClient.StartTransferEmailAsync(request, cancellationToken);
            return ActivationResultMapper.FromTransferEmailStart(response);
        }
        catch (Exception ex)
        {
            _logger.LogError("network_error: Reason=TransferEmailStartFailed", ex);
            return new EmailActivationStartResult(EmailActivationStartOutcome.TechnicalError, "SERVER_TEMPORARILY_UNAVAILABLE", null, null);
        }
    }

    public async Task<TransferEmailVerifyResult> VerifyTransferOwnerOtpAsync(Guid challengeId, string otp, CancellationToken cancellationToken)
    {
        var state = _store.LoadState();
        if (string.IsNullOrEmpty(state.DeviceToken))
        {
            // Transfer verification returns its own result type with a false success flag instead
            // of an ActivationResult.
            return new TransferEmailVerifyResult(false, "SERVER_TEMPORARILY_UNAVAILABLE", null, null);
        }

        var installationId = _idProvider.GetOrCreateInstallationId();
        var request = new TransferEmailVerifyRequest(installationId, state.DeviceToken, challengeId, otp.Trim());

        _logger.LogInformation("license_transfer_started: Method=TRANSFER_EMAIL_VERIFY");
        try
        {
            var response = await _apiClient.VerifyTransferEmailOtpAsync(request, cancellationToken);
            // This method makes no supervisor call, unlike the activation verify path. The license
            // state is refreshed only in ConfirmTransferAsync.
            return ActivationResultMapper.FromTransferEmailVerify(response);
        }
        catch (Exception ex)
        {
            _logger.LogError("network_error: Reason=TransferEmailVerifyFailed", ex);
            return new TransferEmailVerifyResult(false, "SERVER_TEMPORARILY_UNAVAILABLE", null, null);
        }
    }

    public async Task<TransferDevicesLoadResult> LoadTransferDevicesAsync(Guid challengeId, CancellationToken cancellationToken)
    {
        var state = _store.LoadState();
        if (string.IsNullOrEmpty(state.DeviceToken))
        {
            // A missing token is reported here as a business error, whereas the other methods use
            // a technical error, an Error outcome or a false flag.
            return new TransferDevicesLoadResult(
                TransferDevicesLoadOutcome.BusinessError,
                "SERVER_TEMPORARILY_UNAVAILABLE",
                null);
        }

        var installationId = _idProvider.GetOrCreateInstallationId();
        _logger.LogInformation(
            $"license_transfer_devices_load_started: installation_id={installationId:D}&challenge_id={challengeId:D}");
        try
        {
            var response = await _apiClient.GetTransferDevicesAsync(
                installationId,
                state.DeviceToken,
                challengeId,
                cancellationToken);

            if (response.Success)
            {
                // A success reply with a null or empty device list becomes the business error
                // NO_TRANSFER_DEVICES, so a Success result always carries at least one device.
                var deviceCount = response.Devices?.Count ?? 0;
                if (deviceCount > 0)
                {
                    _logger.LogInformation("license_transfer_devices_load_completed");
                    return new TransferDevicesLoadResult(
                        TransferDevicesLoadOutcome.Success,
                        null,
                        response.Devices);
                }

                return new TransferDevicesLoadResult(
                    TransferDevicesLoadOutcome.BusinessError,
                    "NO_TRANSFER_DEVICES",
                    null);
            }

            // A failed reply without a reason code is reported as GENERIC.
            var reason = response.ReasonCode ?? "GENERIC";
            return new TransferDevicesLoadResult(
                TransferDevicesLoadOutcome.BusinessError,
                reason,
                null);
        }
        catch (Exception ex)
        {
            // Only exceptions map to TechnicalError here; every failure the server reports becomes
            // a BusinessError.
            _logger.LogError("network_error: Reason=TransferDevicesLoadFailed", ex);
            return new TransferDevicesLoadResult(
                TransferDevicesLoadOutcome.TechnicalError,
                "SERVER_TEMPORARILY_UNAVAILABLE",
                null);
        }
    }

    public async Task<ActivationResult> ConfirmTransferAsync(Guid challengeId, string targetSupportId, CancellationToken cancellationToken)
    {
        var state = _store.LoadState();
        if (string.IsNullOrEmpty(state.DeviceToken))
        {
            return new ActivationResult(ActivationOutcome.Error, "SERVER_TEMPORARILY_UNAVAILABLE", _licenseSupervisor.Current);
        }

        var installationId = _idProvider.GetOrCreateInstallationId();
        var request = new TransferConfirmRequest(installationId, state.DeviceToken, challengeId, targetSupportId.Trim());

        _logger.LogInformation("license_transfer_confirm_started");
        try
        {
            var response = await _apiClient.ConfirmTransferAsync(request, cancellationToken);
            if (!response.Success)
            {
                _logger.LogInformation("license_transfer_confirm_failed: ReasonCode=" + (response.ReasonCode ?? "None"));
                // A failure whose reason code is exactly SERVER_TEMPORARILY_UNAVAILABLE (ordinal,
                // case-sensitive) becomes an Error, like a network failure. Any other code,
                // including null, becomes a BusinessError.
                return new ActivationResult(
                    string.Equals(response.ReasonCode, "SERVER_TEMPORARILY_UNAVAILABLE", StringComparison.Ordinal) 
                        ? ActivationOutcome.Error 
                        : ActivationOutcome.BusinessError, 
                    response.ReasonCode, 
                    _licenseSupervisor.Current);
            }

            _logger.LogInformation("license_transfer_confirm_succeeded");
            // Unlike activation, the confirm response is not passed to the supervisor. The success
            // result starts from the current state, and the refresh then replaces it.
            var successResult = new ActivationResult(ActivationOutcome.Success, response.ReasonCode, _licenseSupervisor.Current);
            return await RefreshCanonicalStateAfterSuccessAsync(successResult, "TRANSFER_CONFIRM", cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError("network_error: Reason=TransferConfirmFailed", ex);
            return new ActivationResult(ActivationOutcome.Error, "SERVER_TEMPORARILY_UNAVAILABLE", _licenseSupervisor.Current);
        }
    }
}
