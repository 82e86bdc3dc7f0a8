/*
 * Makes sure this installation has a support ID and a device token, and registers it with the
 * server when needed. Stored values skip registration. Otherwise a hardware fingerprint is read, a
 * device token is reused or generated, and a register request is sent. Only a successful response
 * is persisted, and both failure paths return an unregistered state that still carries a token.
 */
using AlwaysAwake.App.Domain.License;
using AlwaysAwake.App.Infrastructure.Logging;
using AlwaysAwake.App.Infrastructure.Network;
using AlwaysAwake.App.Infrastructure.Security;
using AlwaysAwake.App.Infrastructure.Storage;

namespace AlwaysAwake.App.Application.License;

public sealed class InstallationRegistrar
{
    private readonly InstallationIdProvider _idProvider;
    private readonly DpapiProtectedStore _store;
    private readonly FingerprintProvider _fingerprintProvider;
    private readonly DeviceTokenGenerator _tokenGenerator;
    private readonly A2ApiClient _apiClient;
    private readonly ILocalLogger _logger;

    public InstallationRegistrar(
        InstallationIdProvider idProvider,
        DpapiProtectedStore store,
        FingerprintProvider fingerprintProvider,
        DeviceTokenGenerator tokenGenerator,
        A2ApiClient apiClient,
        ILocalLogger logger)
    {
        _idProvider = idProvider;
        _store = store;
        _fingerprintProvider = fingerprintProvider;
        _tokenGenerator = tokenGenerator;
        _apiClient = apiClient;
        _logger = logger;
    }

    public async Task<InstallationState> EnsureRegisteredAsync(CancellationToken cancellationToken)
    {
        var installationId = _idProvider.GetOrCreateInstallationId();
        var state = _store.LoadState();

        // Both values must be present. A stored token without a support ID still goes through
        // registration, and that token is reused.
        if (!string.IsNullOrEmpty(state.SupportId) && !string.IsNullOrEmpty(state.DeviceToken))
        {
            return new InstallationState(installationId, state.SupportId, state.DeviceToken, true);
        }

        var fingerprint = _fingerprintProvider.TryGetFingerprint();
        if (!fingerprint.IsAvailable)
        {
            _logger.LogInformation("fingerprint_read version=2 source=None outcome=Unavailable");
            // The generated token is not saved on this path, so each call that has no fingerprint
            // and no stored token returns a different one.
            var fallbackToken = state.DeviceToken ?? _tokenGenerator.GenerateToken();
            return new InstallationState(installationId, null, fallbackToken, false);
        }

        var deviceToken = state.DeviceToken ?? _tokenGenerator.GenerateToken();

        _logger.LogInformation($"fingerprint_read version=2 source={fingerprint.Source} outcome=Ok");
        _logger.LogInformation($"Registering installation: {installationId}");
        var request = new RegisterInstallationRequest(installationId, fingerprint.Version, fingerprint.Hash, deviceToken, Environment.MachineName);

        try
        {
            var response = await _apiClient.RegisterInstallationAsync(request, cancellationToken);

            // The token and the support ID are saved together, and only after the server accepts
            // the request, so a failed attempt leaves the stored state unchanged.
            _store.UpdateState(current =>
            {
                current.DeviceToken = deviceToken;
                current.SupportId = response.SupportId;
            });

            _logger.LogInformation($"Installation registered. SupportId: {response.SupportId}");
            return new InstallationState(installationId, response.SupportId, deviceToken, true);
        }
        catch (Exception ex)
        {
            _logger.LogError("Failed to register installation", ex);
            return new InstallationState(installationId, null, deviceToken, false);
        }
    }
}
