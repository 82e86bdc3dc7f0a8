/*
 * Converts network responses from the activate-existing, email verify, email start and transfer
 * email start and verify calls into application payloads and domain results. Each transfer block
 * is copied into ActivationTransferInfo by a helper specific to its response type. Transfer verify
 * results use ActivateLicenseFlowState rules to decide success and whether a challenge id is kept.
 * FromEmailVerify fills a missing license state through ActivationReasonCodes.
 */
using AlwaysAwake.App.Domain.License;
using AlwaysAwake.App.Infrastructure.Network;

namespace AlwaysAwake.App.Application.License;

/// <summary>
/// Common shape for activation responses. Only FromEmailVerify sets TransferChallengeId, taking it
/// from the response challenge id.
/// </summary>
internal sealed record ActivationPayload(
    string? SupportId,
    string? LicenseState,
    string? ReasonCode,
    string? SignedLease,
    DateTimeOffset? TrialExpiresAt,
    DateTimeOffset? LeaseExpiresAt,
    string? SessionId,
    int? LicensedSeatCount,
    int? ActivatedSeatCount,
    ActivationTransferInfo? Transfer,
    Guid? TransferChallengeId = null);

public static class ActivationResultMapper
{
    internal static ActivationPayload FromActivateExisting(ActivateExistingResponse response)
    {
        return new ActivationPayload(
            response.SupportId,
            response.LicenseState,
            response.ReasonCode,
            response.SignedLease,
            response.TrialExpiresAt,
            response.LeaseExpiresAt,
            response.SessionId,
            response.LicensedSeatCount,
            response.ActivatedSeatCount,
            MapActivateExistingTransfer(response.Transfer));
    }

    internal static ActivationPayload FromEmailVerify(EmailActivationVerifyResponse response)
    {
        // On SEAT_LIMIT_REACHED the license summary is dropped, so support id, trial expiry and
        // seat counts come out null. With no summary state and a non-success code, the license
        // state also stays null.
        var summary = string.Equals(response.ReasonCode, "SEAT_LIMIT_REACHED", StringComparison.Ordinal)
            ? null
            : response.LicenseSummary;

        // Example: reason SEAT_ASSIGNED with a summary that lacks a state resolves to PAID_ACTIVE.
        var licenseState = ActivationReasonCodes.ResolveLicenseStateForActivation(
            response.ReasonCode!,
            summary?.LicenseState);

        return new ActivationPayload(
            summary?.SupportId,
            licenseState,
            response.ReasonCode,
            response.SignedLease,
            summary?.TrialExpiresAt,
            response.LeaseExpiresAt,
            response.SessionId,
            summary?.LicensedSeatCount,
            summary?.ActivatedSeatCount,
            MapEmailTransfer(response.Transfer),
            response.ChallengeId);
    }

    public static EmailActivationStartResult FromEmailStart(EmailActivationStartResponse response)
    {
        // OtpSent needs all three: Success, a challenge id, and a reason of OTP_SENT or none.
        // Anything else becomes BusinessError with no challenge id or expiry.
        if (response.Success && response.ChallengeId is { } challengeId
            && (string.Equals(response.ReasonCode, "OTP_SENT", StringComparison.Ordinal)
                || string.IsNullOrEmpty(response.ReasonCode)))
        {
            return new EmailActivationStartResult(
                EmailActivationStartOutcome.OtpSent,
                response.ReasonCode,
                challengeId,
                response.ExpiresAt);
        }

        return new EmailActivationStartResult(
            EmailActivationStartOutcome.BusinessError,
            response.ReasonCode,
            null,
            null);
    }

    public static EmailActivationStartResult FromTransferEmailStart(TransferEmailStartResponse response)
    {
        // Reshaped into the email start response so that transfer starts follow the same OtpSent
        // rules.
        return FromEmailStart(new EmailActivationStartResponse(
            response.Success,
            response.ReasonCode,
            response.UserMessage,
            response.ChallengeId,
            response.ResendAvailableAt,
            response.ExpiresAt));
    }

    public static TransferEmailVerifyResult FromTransferEmailVerify(TransferEmailVerifyResponse response)
    {
        var transfer = MapTransferEmailVerifyTransfer(response.Transfer);

        // Inline OTP errors are checked first, so they stay failures even when the response
        // carries a challenge id.
        if (ActivateLicenseFlowState.IsInlineOtpError(response.ReasonCode))
        {
            return new TransferEmailVerifyResult(
                Success: false,
                ReasonCode: response.ReasonCode,
                TransferChallengeId: null,
                Transfer: transfer);
        }

        // A challenge id marks success regardless of the response Success flag.
        if (response.ChallengeId is { } challengeId)
        {
            return new TransferEmailVerifyResult(
                Success: true,
                ReasonCode: response.ReasonCode,
                TransferChallengeId: challengeId,
                Transfer: transfer);
        }

        var probe = new TransferEmailVerifyResult(
            Success: false,
            ReasonCode: response.ReasonCode,
            TransferChallengeId: null,
            Transfer: transfer);

        // In the seat-limit fallback case the result is forced to failure with no challenge id.
        // The flow state later resolves this to the owner OTP challenge id for device loading.
        if (ActivateLicenseFlowState.UseFallbackTransferChallenge(probe))
        {
            return new TransferEmailVerifyResult(
                Success: false,
                ReasonCode: response.ReasonCode,
                TransferChallengeId: null,
                Transfer: transfer);
        }

        // ChallengeId is known to be null here, so only the response Success flag and reason code
        // carry over.
        return new TransferEmailVerifyResult(
            Success: response.Success,
            ReasonCode: response.ReasonCode,
            TransferChallengeId: response.ChallengeId,
            Transfer: transfer);
    }

    private static ActivationTransferInfo? MapTransferEmailVerifyTransfer(TransferEmailVerifyTransferInfo? transfer)
    {
        // A null transfer block maps to null. The three helpers differ only in their source type.
        return transfer is null
            ? null
            : new ActivationTransferInfo(
                transfer.RequiresTransfer,
                transfer.TransferSupported,
                transfer.DevicesAvailable);
    }

    private static ActivationTransferInfo? MapActivateExistingTransfer(ActivateExistingTransferInfo? transfer)
    {
        return transfer is null
            ? null
            : new ActivationTransferInfo(
                transfer.RequiresTransfer,
                transfer.TransferSupported,
                transfer.DevicesAvailable);
    }

    private static ActivationTransferInfo? MapEmailTransfer(EmailActivationTransferInfo? transfer)
    {
        return transfer is null
            ? null
            : new ActivationTransferInfo(
                transfer.RequiresTransfer,
                transfer.TransferSupported,
                transfer.DevicesAvailable);
    }
}
