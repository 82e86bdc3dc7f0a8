/*
 * Immutable records returning license activation and email-activation-start results, each pairing
 * an outcome with an optional reason code.
 */
using System;

namespace AlwaysAwake.App.Domain.License;

/// <summary>
/// Transfer and TransferChallengeId default to null when a caller omits them.
/// </summary>
public sealed record ActivationResult(
	ActivationOutcome Outcome,
	string? ReasonCode,
	LicenseRuntimeState State,
	ActivationTransferInfo? Transfer = null,
	Guid? TransferChallengeId = null);

public sealed record ActivationTransferInfo(
	bool RequiresTransfer,
	bool TransferSupported,
	bool DevicesAvailable);

public sealed record EmailActivationStartResult(
	EmailActivationStartOutcome Outcome,
	string? ReasonCode,
	Guid? ChallengeId,
	DateTimeOffset? ExpiresAt);
