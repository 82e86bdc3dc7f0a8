/*
 * Request and response records for a transfer-confirm exchange serialized with System.Text.Json;
 * each JsonPropertyName attribute maps a positional property to its snake_case wire name.
 */
using System.Text.Json.Serialization;

namespace AlwaysAwake.App.Infrastructure.Network;

public sealed record TransferConfirmRequest(
    [property: JsonPropertyName("installation_id")] Guid InstallationId,
    [property: JsonPropertyName("device_token")] string DeviceToken,
    [property: JsonPropertyName("challenge_id")] Guid ChallengeId,
    [property: JsonPropertyName("target_support_id")] string TargetSupportId);

/// <summary>
/// Only Success is non-nullable; ReasonCode and UserMessage may be null when absent from the
/// response.
/// </summary>
public sealed record TransferConfirmResponse(
    [property: JsonPropertyName("success")] bool Success,
    [property: JsonPropertyName("reason_code")] string? ReasonCode,
    [property: JsonPropertyName("user_message")] string? UserMessage);
