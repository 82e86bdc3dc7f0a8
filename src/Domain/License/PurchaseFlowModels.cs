/*
 * Holds three fixed purchase plans and the immutable records that carry the results of
 * purchase-session, ownership and device-transfer operations.
 */
namespace AlwaysAwake.App.Domain.License;

using System;
using System.Collections.Generic;
using AlwaysAwake.App.Infrastructure.Network;

public static class PurchasePlans
{
    /// <summary>
    /// Each plan's Code ends with its DeviceCount, and the price rises with it: PC_3, for example,
    /// covers 3 devices for 399 RUB.
    /// </summary>
    public static readonly PurchasePlan Pc1 = new("PC_1", "Personal", 199m,  "RUB", 1);
    public static readonly PurchasePlan Pc3 = new("PC_3", "Home",    399m,  "RUB", 3);
    public static readonly PurchasePlan Pc5 = new("PC_5", "Pro / Small Team", 599m, "RUB", 5);
}

public sealed record PurchaseSessionResult(PendingPurchaseSession? Session, string? ErrorCode);

/// <summary>
/// ErrorCode defaults to null, so it can be left out when building a result.
/// </summary>
public sealed record PurchaseOwnershipResult(
    PurchaseOwnershipOutcome Outcome,
    Guid? ChallengeId,
    DateTimeOffset? ResendAvailableAtUtc,
    DateTimeOffset? ExpiresAtUtc,
    string? ErrorCode = null);

public sealed record PurchasePlan(
    string Code,
    string DisplayName,
    decimal Price,
    string Currency,
    int DeviceCount);

/// <summary>
/// The six trailing fields default to null, so only the first seven are required.
/// </summary>
public sealed record PendingPurchaseSession(
    string PurchaseSessionId,
    string PlanCode,
    string Email,
    string IdempotenceKey,
    string ConfirmationUrl,
    DateTimeOffset ExpiresAt,
    PurchaseSessionStatus Status,
    string? DeclineReasonCode = null,
    string? DeclineUserMessage = null,
    string? CancellationReason = null,
    string? PurchasedEmail = null,
    string? PurchaseResultKind = null);

public sealed record TransferDevicesLoadResult(
    TransferDevicesLoadOutcome Outcome,
    string? ReasonCode,
    IReadOnlyList<TransferDeviceItem>? Devices);
