/*
 * Sixteen purchase-session statuses numbered implicitly from Idle = 0, so member order matters
 * wherever values are kept as integers.
 */
namespace AlwaysAwake.App.Domain.License;

public enum PurchaseSessionStatus
{
    Idle,
    SelectingPlan,
    EmailRequired,
    CreatingPurchaseSession,
    BrowserOpened,
    WaitingForPayment,
    CheckingLicense,
    PaidActive,
    Failed,
    CanceledOrTimeout,
    Cancelled,
    Expired,
    WaitingForCapture,
    LicenseKeySent,
    PaymentReceivedAwaitingCanonical,
    FulfillmentBlocked
}
