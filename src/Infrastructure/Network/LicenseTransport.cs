/*
 * Defines the JSON shapes exchanged with a licensing service: a license status reply, a
 * purchase-session request, and the request and reply that start an owner email challenge. Each
 * positional record puts JsonPropertyName on its generated properties through the property:
 * target, so the snake_case wire keys stay fixed even if a C# parameter is renamed.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace AlwaysAwake.App.Infrastructure.Network;

/// <summary>
/// Only the last three parameters have null defaults, so code constructing this record directly may
/// leave the seat counts and email out while still supplying every earlier value.
/// </summary>
public sealed record LicenseResponse(
    [property: System.Text.Json.Serialization.JsonPropertyName("support_id")] string SupportId,
    [property: System.Text.Json.Serialization.JsonPropertyName("license_state")] string LicenseState,
    [property: System.Text.Json.Serialization.JsonPropertyName("reason_code")] string ReasonCode,
    [property: System.Text.Json.Serialization.JsonPropertyName("signed_lease")] string? SignedLease,
    [property: System.Text.Json.Serialization.JsonPropertyName("trial_expires_at")] DateTimeOffset? TrialExpiresAt,
    [property: System.Text.Json.Serialization.JsonPropertyName("lease_expires_at")] DateTimeOffset? LeaseExpiresAt,
    [property: System.Text.Json.Serialization.JsonPropertyName("session_id")] string? SessionId,
    [property: System.Text.Json.Serialization.JsonPropertyName("licensed_seat_count")] int? LicensedSeatCount = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("activated_seat_count")] int? ActivatedSeatCount = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("license_email")] string? LicenseEmail = null);

/// <summary>
/// OwnerChallengeId defaults to null; unless the serializer options skip nulls, it is still written
/// as "owner_challenge_id": null rather than being omitted.
/// </summary>
public sealed record CreatePurchaseSessionRequest(
    [property: System.Text.Json.Serialization.JsonPropertyName("installation_id")] Guid InstallationId,
    [property: System.Text.Json.Serialization.JsonPropertyName("plan_code")] string PlanCode,
    [property: System.Text.Json.Serialization.JsonPropertyName("email")] string Email,
    [property: System.Text.Json.Serialization.JsonPropertyName("payment_method")] string PaymentMethod,
    [property: System.Text.Json.Serialization.JsonPropertyName("email_language")] string EmailLanguage,
    [property: System.Text.Json.Serialization.JsonPropertyName("legal_acceptance_id")] string LegalAcceptanceId,
    [property: System.Text.Json.Serialization.JsonPropertyName("owner_challenge_id")] Guid? OwnerChallengeId = null);

/// <summary>
/// EmailLanguage is optional here, whereas the purchase-session request above requires it as a
/// non-nullable string.
/// </summary>
public sealed record PurchaseOwnerStartRequest(
    [property: System.Text.Json.Serialization.JsonPropertyName("installation_id")] Guid InstallationId,
    [property: System.Text.Json.Serialization.JsonPropertyName("device_token")] string DeviceToken,
    [property: System.Text.Json.Serialization.JsonPropertyName("email")] string Email,
    [property: System.Text.Json.Serialization.JsonPropertyName("email_language")] string? EmailLanguage = null);

/// <summary>
/// ExpiresAt is a non-nullable DateTimeOffset and ResendAvailableAt is nullable, so a null in the
/// JSON is accepted only for the resend time.
/// </summary>
public sealed record PurchaseOwnerStartResponse(
    [property: System.Text.Json.Serialization.JsonPropertyName("challenge_id")] Guid ChallengeId,
    [property: System.Text.Json.Serialization.JsonPropertyName("resend_available_at")] DateTimeOffset? ResendAvailableAt,
    [property: System.Text.Json.Serialization.JsonPropertyName("expires_at")] DateTimeOffset ExpiresAt,
    [property: System.Text.Json.Serialization.JsonPropertyName("reason_code")] string? ReasonCode = null);
