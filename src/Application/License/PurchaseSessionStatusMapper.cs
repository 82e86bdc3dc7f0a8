/*
 * Picks the resource keys for the license status title, description and action. A pending purchase
 * status, when present, decides the text; otherwise the current license state does.
 */
using AlwaysAwake.App.Domain.License;

namespace AlwaysAwake.App.Application.License;

public static class PurchaseSessionStatusMapper
{
    public static LicenseStatusText Map(PurchaseSessionStatus? pendingStatus, LicenseState currentState)
    {
        // Any pending value takes precedence, even one without its own case, and currentState is
        // then ignored.
        if (pendingStatus.HasValue)
        {
            return pendingStatus.Value switch
            {
                PurchaseSessionStatus.WaitingForPayment =>
                    new LicenseStatusText("License.Status.PurchasePending", "License.Status.PurchasePendingDesc", "License.Action.CheckStatus"),
                PurchaseSessionStatus.PaidActive =>
                    new LicenseStatusText("License.Status.PurchasePaid", "License.Status.PurchasePaidDesc", "License.Action.Refresh"),
                PurchaseSessionStatus.LicenseKeySent =>
                    new LicenseStatusText("License.Status.LicensePurchased", "License.Status.LicenseKeySentDesc", "License.Action.CheckStatus"),
                PurchaseSessionStatus.PaymentReceivedAwaitingCanonical =>
                    new LicenseStatusText("License.Status.PurchasePaid", "License.Status.PurchasePaidDesc", "License.Action.Refresh"),
                PurchaseSessionStatus.FulfillmentBlocked =>
                    new LicenseStatusText("License.Status.PurchaseFulfillmentBlocked", "License.Status.PurchaseFulfillmentBlockedDesc", "License.Action.CheckStatus"),
                PurchaseSessionStatus.CanceledOrTimeout =>
                    new LicenseStatusText("License.Status.PurchaseExpired", "License.Status.PurchaseExpiredDesc", "License.Action.Retry"),
                _ =>
                    new LicenseStatusText("License.Status.Unknown", "License.Status.UnknownDesc", "License.Action.Purchase"),
            };
        }

        // With no pending status, each license state uses its own title and description, but every
        // case uses the same buy action key.
        return currentState switch
        {
            LicenseState.PaidActive =>
                new LicenseStatusText("LicensePaidTitle", "LicensePaidDesc", "PurchaseBuyAction"),
            LicenseState.TrialActive =>
                new LicenseStatusText("LicenseTrialTitle", "LicenseTrialDesc", "PurchaseBuyAction"),
            LicenseState.TrialExpired =>
                new LicenseStatusText("LicenseTrialExpiredTitle", "LicenseTrialExpiredDesc", "PurchaseBuyAction"),
            _ =>
                new LicenseStatusText("LicenseUnknownTitle", "LicenseUnknownDesc", "PurchaseBuyAction"),
        };
    }
}
