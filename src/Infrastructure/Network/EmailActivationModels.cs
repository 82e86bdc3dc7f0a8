/*
 * Models the request and response bodies for a two-step email activation: the start request sends
 * an address for an installation and can get back a challenge id, which the verify request then
 * carries together with the one-time code.
 */
using System.Text.Json.Serialization;

namespace AlwaysAwake.App.Infrastructure.Network;

public sealed record EmailActivationStartRequest(
    [property: JsonPropertyName("installation_id")] Guid InstallationId,
    [property: JsonPropertyName("device_token")] string DeviceToken,
    [property: JsonPropertyName("email")] string Email,
    [property: JsonPropertyName("email_language")] string EmailLanguage);

/// <summary>
/// Every field except Success is nullable, so a failed start can come back with only a reason code
/// or user message and no challenge id.
/// </summary>
public sealed record EmailActivationStartResponse(
    [property: JsonPropertyName("success")] bool Success,
    [property: JsonPropertyName("reason_code")] string? ReasonCode,
    [property: JsonPropertyName("user_message")] string? UserMessage,
    [property: JsonPropertyName("challenge_id")] Guid? ChallengeId,
    [property: JsonPropertyName("resend_available_at")] DateTimeOffset? ResendAvailableAt,
    [property: JsonPropertyName("expires_at")] DateTimeOffset? ExpiresAt);

/// <summary>
/// Carries the same installation id and device token fields as the start request.
/// </summary>
public sealed record EmailActivationVerifyRequest(
    [property: JsonPropertyName("installation_id")] Guid InstallationId,
    [property: JsonPropertyName("device_token")] string DeviceToken,
    [property: JsonPropertyName("challenge_id")] Guid ChallengeId,
    [property: JsonPropertyName("otp")] string Otp);
