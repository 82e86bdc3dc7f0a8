/*
 * Records one purchase attempt's plan, email, payment method, legal acceptance and idempotence
 * key, plus an optional owner challenge with its timing and verification flag.
 */
namespace AlwaysAwake.App.Domain.License;

public sealed record PendingPurchaseAttempt(
    string PlanCode,
    string Email,
    string PaymentMethod,
    string LegalAcceptanceId,
    string IdempotenceKey,
    Guid? OwnerChallengeId = null,
    DateTimeOffset? OwnerChallengeExpiresAtUtc = null,
    DateTimeOffset? OwnerResendAvailableAtUtc = null,
    bool OwnerChallengeVerified = false);
