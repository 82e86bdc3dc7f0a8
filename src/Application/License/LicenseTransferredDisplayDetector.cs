using AlwaysAwake.App.Domain.License;

namespace AlwaysAwake.App.Application.License;

/// <summary>
/// Decides whether to show the "moved to another PC" state; the checks run in order and the first
/// match wins, so an earlier false always beats later reason-code or metadata evidence.
/// </summary>
internal static class LicenseTransferredDisplayDetector
{
    public static bool IsTransferredToAnotherPc(LicenseRuntimeState state)
    {
        if (state.State == LicenseState.LicenseTransferred)
        {
            return true;
        }

        // Positive PAID_ACTIVE is authoritative: a backend transfer always
        // moves the license to a different device, so this device can never
        // be simultaneously paid-active here. Never let legacy or
        // untrustworthy offline metadata (such as a transfer reason carried
        // over on device B) override device A's valid lease.
        if (state.State is LicenseState.TrialActive or LicenseState.PaidActive)
        {
            return false;
        }

        // Without a machine identity there is nothing to compare against, so no transfer can be
        // concluded.
        if (state.State == LicenseState.MachineIdentityUnavailable)
        {
            return false;
        }

        // An in-flight purchase takes the display over, even when the last check reported a
        // transfer code.
        if (state.PendingPurchase is not null)
        {
            return false;
        }

        if (IsTrialDisplayState(state))
        {
            return false;
        }

        if (string.Equals(state.LastCheckReasonCode, "LICENSE_TRANSFERRED", StringComparison.Ordinal))
        {
            return true;
        }

        if (IsTransferredReasonCode(state.LastCheckReasonCode))
        {
            return true;
        }

        // Fallback when no reason code matched: a former paid check left a support id and seats,
        // but the state no longer says paid.
        return HasFormerPaidEntitlementEvidence(state);
    }

    /// <summary>
    /// The &amp;&amp; chain binds before the pattern's "or", and both trial states are already
    /// returned false above, so this returns false for every state that reaches it.
    /// </summary>
    private static bool IsTrialDisplayState(LicenseRuntimeState state) =>
        state.TrialExpiresAtUtc is not null
        && state.LastCheckedAtUtc is not null
        && state.State is LicenseState.TrialActive or LicenseState.TrialExpired;

    /// <summary>
    /// Ordinal, case-sensitive comparisons; null or empty is never a transfer code.
    /// </summary>
    internal static bool IsTransferredReasonCode(string? reasonCode) =>
        !string.IsNullOrEmpty(reasonCode)
        && (reasonCode == "SEAT_RELEASED"
            || reasonCode == "DEVICE_DEACTIVATED"
            || reasonCode == "LICENSE_TRANSFERRED"
            || reasonCode == "TRANSFERRED"
            || reasonCode == "SEAT_NOT_ON_THIS_DEVICE"
            || reasonCode == "NOT_ACTIVE_ON_THIS_DEVICE");

    private static bool HasFormerPaidEntitlementEvidence(LicenseRuntimeState state)
    {
        // All four must hold; a zero or null seat count alone blocks the fallback.
        return state.LastCheckedAtUtc is not null
               && !string.IsNullOrWhiteSpace(state.SupportId)
               && state.LicensedSeatCount is > 0
               && state.State is LicenseState.Unknown
                   or LicenseState.LicenseCheckRequired
                   or LicenseState.ErrorStopped;
    }
}
