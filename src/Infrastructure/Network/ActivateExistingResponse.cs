/*
 * Models the JSON body returned when an existing license is activated, binding each snake_case
 * field to a C# property through System.Text.Json attribute names; it carries data only.
 */
using System.Text.Json.Serialization;

namespace AlwaysAwake.App.Infrastructure.Network;

/// <summary>
/// The seat counts and transfer details default to null, so the record can be built without them.
/// </summary>
public sealed record ActivateExistingResponse(
    [property: JsonPropertyName("support_id")] string SupportId,
    [property: JsonPropertyName("license_state")] string LicenseState,
    [property: JsonPropertyName("reason_code")] string ReasonCode,
    [property: JsonPropertyName("signed_lease")] string SignedLease,
    [property: JsonPropertyName("trial_expires_at")] DateTimeOffset? TrialExpiresAt,
    [property: JsonPropertyName("lease_expires_at")] DateTimeOffset? LeaseExpiresAt,
    [property: JsonPropertyName("session_id")] string SessionId,
    [property: JsonPropertyName("licensed_seat_count")] int? LicensedSeatCount = null,
    [property: JsonPropertyName("activated_seat_count")] int? ActivatedSeatCount = null,
    [property: JsonPropertyName("transfer")] ActivateExistingTransferInfo? Transfer = null);
