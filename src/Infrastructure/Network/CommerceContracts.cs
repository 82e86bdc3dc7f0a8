/*
 * Defines the JSON wire contracts as immutable records, mapping each PascalCase property to the
 * snake_case key set by JsonPropertyName for System.Text.Json. They form request/response pairs
 * for verifying a purchase owner by one-time code, creating a purchase session, and recording
 * acceptance of legal documents.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace AlwaysAwake.App.Infrastructure.Network;

public sealed record PurchaseOwnerVerifyRequest(
    [property: JsonPropertyName("installation_id")] Guid InstallationId,
    [property: JsonPropertyName("device_token")] string DeviceToken,
    [property: JsonPropertyName("challenge_id")] Guid ChallengeId,
    [property: JsonPropertyName("otp")] string Otp);

/// <summary>
/// ReasonCode defaults to null, so a response without reason_code still deserializes through the
/// constructor.
/// </summary>
public sealed record PurchaseOwnerVerifyResponse(
    [property: JsonPropertyName("success")] bool Success,
    [property: JsonPropertyName("challenge_id")] Guid ChallengeId,
    [property: JsonPropertyName("reason_code")] string? ReasonCode = null);

/// <summary>
/// AmountRub is decimal so money amounts parse without binary floating-point rounding, and
/// ExpiresAt keeps the timestamp's UTC offset.
/// </summary>
public sealed record CreatePurchaseSessionResponse(
    [property: JsonPropertyName("purchase_session_id")] string PurchaseSessionId,
    [property: JsonPropertyName("idempotency_key")] string IdempotencyKey,
    [property: JsonPropertyName("confirmation_url")] string ConfirmationUrl,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("amount_rub")] decimal AmountRub,
    [property: JsonPropertyName("currency")] string Currency,
    [property: JsonPropertyName("expires_at")] DateTimeOffset ExpiresAt);

/// <summary>
/// Email and SelectedPlanCode may be null; under default serializer options they are written as
/// JSON null rather than omitted.
/// </summary>
public sealed record CreateLegalAcceptanceRequest(
    [property: JsonPropertyName("installation_id")] Guid InstallationId,
    [property: JsonPropertyName("email")] string? Email,
    [property: JsonPropertyName("selected_plan_code")] string? SelectedPlanCode,
    [property: JsonPropertyName("document_codes")] IReadOnlyList<string> DocumentCodes,
    [property: JsonPropertyName("locale")] string Locale,
    [property: JsonPropertyName("accepted_at_source")] string AcceptedAtSource,
    [property: JsonPropertyName("app_version")] string AppVersion);

public sealed record CreateLegalAcceptanceResponse(
    [property: JsonPropertyName("legal_acceptance_id")] string LegalAcceptanceId);
