/*
 * Data records for an email-based license activation and transfer exchange, mapped to snake_case
 * JSON names through System.Text.Json attributes. A transfer start request carries installation,
 * device, key, address and email language. A verify response reports the outcome and can nest a
 * license summary and transfer flags.
 */
using System;
using System.Text.Json.Serialization;

namespace AlwaysAwake.App.Infrastructure.Network;

/// <summary>
/// Start request for the instructional-email transfer flow. Carries the license key the operator
/// already has, plus the address to send the confirmation link to. <see cref="EmailLanguage"/>
/// selects the language of the outgoing email.
/// </summary>
public sealed record TransferEmailStartRequest(
    [property: JsonPropertyName("installation_id")] Guid InstallationId,
    [property: JsonPropertyName("device_token")] string DeviceToken,
    [property: JsonPropertyName("license_key")] string LicenseKey,
    [property: JsonPropertyName("email")] string Email,
    [property: JsonPropertyName("email_language")] string EmailLanguage);

/// <summary>
/// Every member is nullable, so properties missing from the JSON come out as null rather than zero
/// or an error; seat counts stay unknown instead of reading as 0.
/// </summary>
public sealed record EmailActivationLicenseSummary(
    [property: JsonPropertyName("support_id")] string? SupportId,
    [property: JsonPropertyName("license_state")] string? LicenseState,
    [property: JsonPropertyName("licensed_seat_count")] int? LicensedSeatCount,
    [property: JsonPropertyName("activated_seat_count")] int? ActivatedSeatCount,
    [property: JsonPropertyName("trial_expires_at")] DateTimeOffset? TrialExpiresAt);

/// <summary>
/// Three independent flags with no nullable form, so a missing property deserializes as false.
/// </summary>
public sealed record EmailActivationTransferInfo(
    [property: JsonPropertyName("requires_transfer")] bool RequiresTransfer,
    [property: JsonPropertyName("transfer_supported")] bool TransferSupported,
    [property: JsonPropertyName("devices_available")] bool DevicesAvailable);

/// <summary>
/// Success is the only non-nullable member; lease, session, challenge and both nested objects are
/// null whenever the JSON omits them.
/// </summary>
public sealed record EmailActivationVerifyResponse(
    [property: JsonPropertyName("success")] bool Success,
    [property: JsonPropertyName("reason_code")] string? ReasonCode,
    [property: JsonPropertyName("user_message")] string? UserMessage,
    [property: JsonPropertyName("challenge_id")] Guid? ChallengeId,
    [property: JsonPropertyName("signed_lease")] string? SignedLease,
    [property: JsonPropertyName("lease_expires_at")] DateTimeOffset? LeaseExpiresAt,
    [property: JsonPropertyName("session_id")] string? SessionId,
    [property: JsonPropertyName("license_summary")] EmailActivationLicenseSummary? LicenseSummary,
    [property: JsonPropertyName("transfer")] EmailActivationTransferInfo? Transfer);
