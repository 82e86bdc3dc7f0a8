/*
 * Outcome of a transfer owner email verification, with Transfer defaulting to null.
 */
namespace AlwaysAwake.App.Domain.License;

public sealed record TransferEmailVerifyResult(
    bool Success,
    string ReasonCode,
    Guid? TransferChallengeId,
    ActivationTransferInfo? Transfer = null);
