using AlwaysAwake.App.Domain.License;

namespace AlwaysAwake.App.Application.License;

/// <summary>
///     Immutable resolution of the licence status view. The pending status is not tied to the trial.
/// </summary>
public sealed record LicenseStatusDisplayResolution(
    LicenseStatusDisplayKind Kind,
    PurchaseSessionStatus? PendingStatus,
    string? ResourceKey = null);

/// <summary>
///     Chooses one status view, so no false message appears when a live trial and a pending purchase meet.
/// </summary>
public static class LicenseStatusDisplayResolver
{
    /// <summary>
    ///     Only reads the runtime state; it changes nothing on the server or in the secure store.
    /// </summary>
    public static LicenseStatusDisplayResolution Resolve(LicenseRuntimeState state)
    {
        // States listed here map straight to a fixed resource key and return before any pending
        // purchase or trial is considered, so their message is never replaced.
        var stateResourceKey = state.State switch
        {
            LicenseState.Checking => "License.Status.Checking",
            LicenseState.ServerTemporarilyUnavailableWithValidLease =>
                "License.Status.PaidOffline",
            LicenseState.PaidLeaseExpired => "License.Status.PaidLeaseExpired",
            LicenseState.LicenseSuspended => "License.Status.Suspended",
            LicenseState.LicenseRefunded => "License.Status.Refunded",
            LicenseState.SeatExtensionRefunded => "License.Status.SeatExtensionRefunded",
            LicenseState.LicenseRevoked => "License.Status.Revoked",
            LicenseState.SecureStoreCorrupted => "License.Status.StoreCorrupted",
            LicenseState.LicenseContractError => "License.Status.ContractError",
            _ => null
        };
        if (stateResourceKey is not null)
            return new LicenseStatusDisplayResolution(
                LicenseStatusDisplayKind.UnknownDetailed,
                null,
                stateResourceKey);

        var machineIdentityUnavailable =
            state.State == LicenseState.MachineIdentityUnavailable;
        // Handled before the paid and pending checks, so a pending purchase is not shown while the
        // machine identity is unavailable.
        if (machineIdentityUnavailable)
            return new LicenseStatusDisplayResolution(
                LicenseStatusDisplayKind.MachineIdentityUnavailable,
                null);

        var pendingStatus = state.PendingPurchase?.Status;
        var paidAccessState = state.State == LicenseState.PaidActive ||
                              state.State == LicenseState.StartupGraceWithValidLease;
        if (paidAccessState)
        {
            // A pending purchase that is only waiting on payment or capture replaces the paid
            // view; any other pending status (or none) keeps showing the paid licence.
            var confirmingPayment = pendingStatus is
                PurchaseSessionStatus.WaitingForPayment or
                PurchaseSessionStatus.WaitingForCapture;
            return confirmingPayment
                ? new LicenseStatusDisplayResolution(
                    LicenseStatusDisplayKind.PendingPurchase,
                    pendingStatus)
                : new LicenseStatusDisplayResolution(
                    LicenseStatusDisplayKind.PaidDetailed,
                    null);
        }

        // Reached only for non-paid states, so any pending purchase, whatever its status, wins
        // over the trial and transfer views.
        var hasPendingPurchase = state.PendingPurchase is not null;
        if (hasPendingPurchase)
            return new LicenseStatusDisplayResolution(
                LicenseStatusDisplayKind.PendingPurchase,
                pendingStatus);

        // A trial is shown only when both the expiry and a last check are known and the state is
        // TrialActive or TrialExpired; a missing timestamp falls through to the transfer
        // check.
        var showTrial = state.TrialExpiresAtUtc.HasValue && state.LastCheckedAtUtc.HasValue &&
                           state.State is LicenseState.TrialActive
                               or LicenseState.TrialExpired;
        if (showTrial)
            return new LicenseStatusDisplayResolution(
                LicenseStatusDisplayKind.TrialDetailed,
                null);

        // Checked last: a transfer is reported only when no paid, pending or trial view applies;
        // otherwise the result is UnknownDetailed with no resource key.
        var isTransferredToAnotherPc = LicenseTransferredDisplayDetector.IsTransferredToAnotherPc(state);
        return isTransferredToAnotherPc
            ? new LicenseStatusDisplayResolution(
                LicenseStatusDisplayKind.TransferredToAnotherPc,
                null)
            : new LicenseStatusDisplayResolution(
                LicenseStatusDisplayKind.UnknownDetailed,
                null);
    }
}

/// <summary>
///     Short reusable status text for an open window.
/// </summary>
public sealed record LicenseStatusText(
    string Title,
    string Description,
    string ActionKey);
