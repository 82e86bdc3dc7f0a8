/*
 * Turns an activation or transfer-verify result into the next step of the license activation flow:
 * which panel to show, which transfer action to take, and which challenge id to load transfer
 * devices with. ResolvePanel and ResolveRequiresTransferAction branch on the outcome and rely on
 * the predicate helpers below, which callers can also use directly. All reason-code checks are
 * ordinal, so they are case-sensitive, and a null code matches none of them. The class holds no
 * state.
 */
using AlwaysAwake.App.Domain.License;

namespace AlwaysAwake.App.Application.License;

public static class ActivateLicenseFlowState
{
    /// <summary>
    /// Only an Error carrying SERVER_TEMPORARILY_UNAVAILABLE reaches TechnicalError. Any other
    /// Error, and any outcome not listed, falls to BusinessError. RequiresTransfer shows device
    /// selection only when IsTransferReady holds.
    /// </summary>
    public static ActivateLicensePanel ResolvePanel(ActivationResult result)
    {
        return result.Outcome switch
        {
            ActivationOutcome.Success => ActivateLicensePanel.Success,
            ActivationOutcome.SeatLimitReached => ActivateLicensePanel.BusinessError,
            ActivationOutcome.RequiresTransfer => IsTransferReady(result)
                ? ActivateLicensePanel.TransferDeviceSelect
                : ActivateLicensePanel.BusinessError,
            ActivationOutcome.Error when IsTechnicalError(result) => ActivateLicensePanel.TechnicalError,
            _ => ActivateLicensePanel.BusinessError,
        };
    }

    /// <summary>True when server authorized and devices can load without a second owner email.</summary>
    public static bool IsTransferReady(ActivationResult result)
    {
        // A null Transfer makes the middle test false, so the unguarded Transfer access on the
        // last line is reached only when Transfer is non-null.
        return result.Outcome == ActivationOutcome.RequiresTransfer
            && result.Transfer?.TransferSupported == true
            && result.Transfer.DevicesAvailable;
    }

    public static bool IsTransferEligible(ActivationResult result)
    {
        return IsTransferReady(result);
    }

    public static bool IsTransferOwnerAuthRequired(ActivationResult result)
    {
        // Unlike IsTransferReady, this checks the RequiresTransfer flag and ignores
        // DevicesAvailable.
        return result.Outcome == ActivationOutcome.RequiresTransfer
            && result.Transfer?.RequiresTransfer == true
            && result.Transfer.TransferSupported;
    }

    public static bool IsInlineOtpError(string reasonCode)
    {
        return string.Equals(reasonCode, "OTP_INVALID", StringComparison.Ordinal)
            || string.Equals(reasonCode, "OTP_EXPIRED", StringComparison.Ordinal)
            || string.Equals(reasonCode, "OTP_ATTEMPTS_EXCEEDED", StringComparison.Ordinal)
            || string.Equals(reasonCode, "OTP_RESEND_TOO_SOON", StringComparison.Ordinal);
    }

    public static bool IsTechnicalError(ActivationResult result)
    {
        return string.Equals(result.ReasonCode, "SERVER_TEMPORARILY_UNAVAILABLE", StringComparison.Ordinal);
    }

    public static bool IsSuccess(ActivationResult result)
    {
        return result.Outcome == ActivationOutcome.Success;
    }

    public static bool IsSeatLimit(ActivationResult result)
    {
        return result.Outcome == ActivationOutcome.SeatLimitReached;
    }

    public static bool IsRequiresTransfer(ActivationResult result)
    {
        return result.Outcome == ActivationOutcome.RequiresTransfer;
    }

    public static bool UseFallbackTransferChallenge(TransferEmailVerifyResult result)
    {
        // All five must hold: a seat-limit code, no challenge id, and transfer info that requires
        // a transfer, supports it and has devices available. A null Transfer fails the check.
        return string.Equals(result.ReasonCode, "SEAT_LIMIT_REACHED", StringComparison.Ordinal)
            && result.TransferChallengeId is null
            && result.Transfer?.RequiresTransfer == true
            && result.Transfer.TransferSupported
            && result.Transfer.DevicesAvailable;
    }

    /// <summary>Allows loading devices with the owner OTP challenge when verify omits transferChallengeId.</summary>
    public static bool IsTransferDeviceLoadReady(TransferEmailVerifyResult result)
    {
        // An inline OTP error always blocks loading, even when a challenge id is present.
        return !IsInlineOtpError(result.ReasonCode)
            && (result.TransferChallengeId is not null || UseFallbackTransferChallenge(result));
    }

    public static Guid ResolveTransferChallengeIdForDeviceLoad(TransferEmailVerifyResult result, Guid ownerOtpChallengeId)
    {
        // Example: with no TransferChallengeId, the owner OTP challenge id passed in is returned,
        // which matches the fallback case above.
        return result.TransferChallengeId ?? ownerOtpChallengeId;
    }

    public static RequiresTransferAction ResolveRequiresTransferAction(ActivationResult result, ActivationEntryPath entryPath)
    {
        if (result.Outcome != ActivationOutcome.RequiresTransfer)
        {
            return RequiresTransferAction.None;
        }

        // The entry path decides the action. A ready result entered by license key whose flags
        // also require transfer goes to ShowTransferOwnerEmail. An email entry that needs owner
        // auth but has no devices ends in BusinessError.
        if (IsTransferReady(result) && entryPath == ActivationEntryPath.Email)
        {
            return RequiresTransferAction.LoadTransferDevices;
        }

        if (IsTransferOwnerAuthRequired(result) && entryPath == ActivationEntryPath.LicenseKey)
        {
            return RequiresTransferAction.ShowTransferOwnerEmail;
        }

        return RequiresTransferAction.BusinessError;
    }

    public static bool IsInvalidLicenseKey(ActivationResult result)
    {
        return string.Equals(result.ReasonCode, "INVALID_LICENSE_KEY", StringComparison.Ordinal)
            || string.Equals(result.ReasonCode, "LICENSE_KEY_INVALID", StringComparison.Ordinal);
    }
}
