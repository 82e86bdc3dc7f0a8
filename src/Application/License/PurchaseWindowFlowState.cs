/*
 * Holds the yes/no checks the purchase window uses to choose a screen, based on the license state
 * and the current pending session.
 */
using AlwaysAwake.App.Domain.License;

namespace AlwaysAwake.App.Application.License;

public static class PurchaseWindowFlowState
{
    public static bool ShouldShowPaymentConfirmed(
        LicenseState licenseState,
        PendingPurchaseSession? currentSession,
        PurchaseWindowPanel visiblePanel,
        bool inPaymentContext,
        bool justReceivedPaidActive)
    {
        // Both the license state and the session status must be PaidActive; a null session gives
        // false.
        return licenseState == LicenseState.PaidActive &&
               currentSession?.Status == PurchaseSessionStatus.PaidActive;
    }

    public static bool ShouldStayOnPendingScreen(PendingPurchaseSession? session)
    {
        if (session is null)
        {
            return false;
        }

        // Besides the two waiting statuses, LicenseKeySent and FulfillmentBlocked keep the pending
        // screen; Failed, Cancelled and Expired do not.
        return session.Status switch
        {
            PurchaseSessionStatus.WaitingForPayment => true,
            PurchaseSessionStatus.WaitingForCapture => true,
            PurchaseSessionStatus.LicenseKeySent or PurchaseSessionStatus.FulfillmentBlocked => true,
            _ => false,
        };
    }

    public static bool ShouldShowPlanSelectionOnOpen(LicenseState licenseState, PendingPurchaseSession? session)
    {
        // Any existing session, whatever its status, hides plan selection; with no session, only a
        // PaidActive license shows it.
        if (session is not null)
        {
            return false;
        }

        return licenseState == LicenseState.PaidActive;
    }
}
