/*
 * Records that carry the JSON bodies of an email check, each property bound to a snake_case name
 * by System.Text.Json attributes. A start response may give a challenge id, and a verify request
 * must carry one together with the code the user types.
 */
using System;
using System.Text.Json.Serialization;

namespace AlwaysAwake.App.Infrastructure.Network;

/// <summary>
/// ChallengeId and both times are nullable, so a failed start can omit them; check Success before
/// reading them.
/// </summary>
public sealed record TransferEmailStartResponse(
    [property: JsonPropertyName("success")] bool Success,
    [property: JsonPropertyName("reason_code")] string ReasonCode,
    [property: JsonPropertyName("user_message")] string UserMessage,
    [property: JsonPropertyName("challenge_id")] Guid? ChallengeId,
    [property: JsonPropertyName("resend_available_at")] DateTimeOffset? ResendAvailableAt,
    [property: JsonPropertyName("expires_at")] DateTimeOffset? ExpiresAt);

/// <summary>
/// Otp stays a string, which keeps any leading zeros the user typed.
/// </summary>
public sealed record TransferEmailVerifyRequest(
    [property: JsonPropertyName("installation_id")] Guid InstallationId,
    [property: JsonPropertyName("device_token")] string DeviceToken,
    [property: JsonPropertyName("challenge_id")] Guid ChallengeId,
    [property: JsonPropertyName("otp")] string Otp);

public sealed record TransferEmailVerifyTransferInfo(
    [property: JsonPropertyName("requires_transfer")] bool RequiresTransfer,
    [property: JsonPropertyName("transfer_supported")] bool TransferSupported,
    [property: JsonPropertyName("devices_available")] bool DevicesAvailable);

/// <summary>
/// Transfer defaults to null, so a body without a transfer object still deserializes and callers
/// must test it for null.
/// </summary>
public sealed record TransferEmailVerifyResponse(
    [property: JsonPropertyName("success")] bool Success,
    [property: JsonPropertyName("reason_code")] string ReasonCode,
    [property: JsonPropertyName("user_message")] string UserMessage,
    [property: JsonPropertyName("challenge_id")] Guid? ChallengeId,
    [property: JsonPropertyName("transfer")] TransferEmailVerifyTransferInfo? Transfer = null);

/// <summary>
/// Only PublicDeviceId is required; the seat number, display name and last check time may each be
/// absent.
/// </summary>
public sealed record TransferDeviceItem(
    [property: JsonPropertyName("public_device_id")] string PublicDeviceId,
    [property: JsonPropertyName("seat_no")] int? SeatNo,
    [property: JsonPropertyName("display_name")] string? DisplayName,
    [property: JsonPropertyName("last_check_at")] DateTimeOffset? LastCheckAt);
