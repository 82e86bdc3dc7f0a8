using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlwaysAwake.App.Infrastructure.Network;

/// <summary>Request body for installation registration.</summary>
public sealed record RegisterInstallationRequest(
    [property: JsonPropertyName("installation_id")] Guid InstallationId,
    [property: JsonPropertyName("fingerprint_version")] int FingerprintVersion,
    [property: JsonPropertyName("fingerprint_hash")] string FingerprintHash,
    [property: JsonPropertyName("device_token")] string DeviceToken,
    [property: JsonPropertyName("device_display_name")] string DeviceDisplayName);

/// <summary>Request body for license check.</summary>
public sealed record LicenseCheckRequest(
    [property: JsonPropertyName("installation_id")] Guid InstallationId,
    [property: JsonPropertyName("fingerprint_version")] int FingerprintVersion,
    [property: JsonPropertyName("fingerprint_hash")] string FingerprintHash,
    [property: JsonPropertyName("device_token")] string DeviceToken);

/// <summary>Installer acceptance sync request.</summary>
public sealed record InstallerAcceptanceSyncRequest(
    [property: JsonPropertyName("installation_id")] Guid InstallationId,
    [property: JsonPropertyName("document_codes")] IReadOnlyList<string> DocumentCodes,
    [property: JsonPropertyName("locale")] string Locale,
    [property: JsonPropertyName("accepted_at_source")] string AcceptedAtSource,
    [property: JsonPropertyName("installer_version")] string InstallerVersion,
    [property: JsonPropertyName("app_version")] string AppVersion,
    [property: JsonPropertyName("legal_bundle_effective_date")] string LegalBundleEffectiveDate);

/// <summary>Result of installer acceptance sync.</summary>
public sealed record InstallerAcceptanceSyncResult(
    bool Success,
    System.Net.HttpStatusCode? StatusCode,
    string? ReasonCode);
