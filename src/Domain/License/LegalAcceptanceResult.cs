/*
 * Carries a legal acceptance id and an optional error code, bound to camelCase JSON names.
 */
using System.Text.Json.Serialization;

namespace AlwaysAwake.App.Domain.License;

public sealed record LegalAcceptanceResult(
    [property: JsonPropertyName("legalAcceptanceId")] string? LegalAcceptanceId,
    [property: JsonPropertyName("errorCode")] string? ErrorCode = null);
