using AlwaysAwake.App.Domain.License;

namespace AlwaysAwake.App.Application.License;

/// <summary>
///     Resolución inmutable del estado de UI. El valor de pending status no se emparenta con trial.
/// </summary>
public sealed record LicenseStatusDisplayResolution(
    LicenseStatusDisplayKind Kind,
    PurchaseSessionStatus? PendingStatus,
    string? ResourceKey = null);

/// <summary>
///     Separador conservador para no inyectar mensajes falsos cuando hay un trial vivo y un pending purchase.
/// </summary>
public static class LicenseStatusDisplayResolver
{
    /// <summary>
    ///     Lee estado runtime/negocio sin cambiar backend, secure store ni seguridad siempre activa.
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
        var trialVigente = state.TrialExpiresAtUtc.HasValue && state.LastCheckedAtUtc.HasValue &&
                           state.State is LicenseState.TrialActive
                               or LicenseState.TrialExpired;
        if (trialVigente)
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
///     Texto corto reutilizable para la ventana en caliente.
/// </summary>
public sealed record LicenseStatusText(
    string Title,
    string Description,
    string ActionKey);
