/*
 * Turns a pending purchase session into the title, description and button choices the purchase
 * window shows, and turns a server status string into a status kind plus the local session status
 * to record. The three Resolve methods read their text from AppResources. The decline path takes
 * its description from PurchaseDeclineReasonMapper, using the session's decline code, decline
 * message and cancellation reason. Map and IsPaid upper-case the status first, so "paid", "Paid"
 * and "PAID" all match.
 */
using AlwaysAwake.App.Domain.License;
using AlwaysAwake.App.Infrastructure.Localization;

namespace AlwaysAwake.App.Application.License;

/// <summary>
/// The title and description are already-localized text; the three flags say whether to offer
/// "check again", "start a new payment" and "close".
/// </summary>
public sealed record PurchaseSessionDisplayState(
    string Title,
    string Description,
    bool CheckAgain,
    bool NewPayment,
    bool Close);

public static class PurchaseSessionDisplayResolver
{
    public static PurchaseSessionDisplayState ResolveLicenseKeySent(PendingPurchaseSession session)
    {
        // A null, empty or whitespace-only PurchasedEmail falls back to the session's Email, so a
        // value of "  " shows Email instead.
        var email = string.IsNullOrWhiteSpace(session.PurchasedEmail) ? session.Email : session.PurchasedEmail;
        return new PurchaseSessionDisplayState(
            Title: AppResources.Get("Purchase.Status.LicensePurchased"),
            Description: string.Format(AppResources.Get("Purchase.Status.LicenseKeySentText"), email),
            CheckAgain: false,
            NewPayment: false,
            Close: true);
    }

    public static PurchaseSessionDisplayState ResolveFulfillmentBlocked()
    {
        return new PurchaseSessionDisplayState(
            Title: AppResources.Get("Purchase.Status.FulfillmentBlocked.Title"),
            Description: AppResources.Get("Purchase.Status.FulfillmentBlocked.Desc"),
            CheckAgain: true,
            NewPayment: false,
            Close: true);
    }

    /// <summary>
    /// Returns null for every status except Failed and Cancelled, Expired included, so a null
    /// result means no decline screen applies.
    /// </summary>
    public static PurchaseSessionDisplayState? ResolveTerminalDecline(PendingPurchaseSession session)
    {
        return session.Status switch
        {
            PurchaseSessionStatus.Failed => CreateDeclineState("Purchase.Reason.PurchaseIncomplete.Title", session),
            PurchaseSessionStatus.Cancelled => CreateDeclineState("Purchase.Reason.PaymentDeclined.Title", session),
            _ => null,
        };
    }

    /// <summary>
    /// Both declines share this shape and differ only in the title key; unlike the other states,
    /// they offer a new payment.
    /// </summary>
    private static PurchaseSessionDisplayState CreateDeclineState(string titleKey, PendingPurchaseSession session)
    {
        return new PurchaseSessionDisplayState(
            Title: AppResources.Get(titleKey),
            Description: PurchaseDeclineReasonMapper.ResolveUserMessage(
                session.DeclineReasonCode,
                session.DeclineUserMessage,
                session.CancellationReason),
            CheckAgain: false,
            NewPayment: true,
            Close: true);
    }
}

/// <summary>
/// TerminalStatus is set for the FulfillmentBlocked and Terminal kinds, PendingLocalStatus only for
/// Pending, and neither for Paid or Unknown.
/// </summary>
public readonly record struct PurchaseServerStatusMapping(
    PurchaseServerStatusKind Kind,
    PurchaseSessionStatus? TerminalStatus,
    PurchaseSessionStatus? PendingLocalStatus)
{
    public static PurchaseServerStatusMapping Map(string? status)
    {
        // A null status skips every pattern and maps to Unknown; "canceled" becomes "CANCELED" and
        // maps to Cancelled.
        return status?.ToUpperInvariant() switch
        {
            "PAID" or "SUCCEEDED" => new PurchaseServerStatusMapping(PurchaseServerStatusKind.Paid, null, null),
            "FULFILLMENT_BLOCKED" => new PurchaseServerStatusMapping(PurchaseServerStatusKind.FulfillmentBlocked, PurchaseSessionStatus.FulfillmentBlocked, null),
            "WAITING_FOR_PAYMENT" or "PENDING" or "PAYMENT_CREATED" => new PurchaseServerStatusMapping(PurchaseServerStatusKind.Pending, null, PurchaseSessionStatus.WaitingForPayment),
            "WAITING_FOR_CAPTURE" => new PurchaseServerStatusMapping(PurchaseServerStatusKind.Pending, null, PurchaseSessionStatus.WaitingForCapture),
            "CANCELLED" or "CANCELED" => new PurchaseServerStatusMapping(PurchaseServerStatusKind.Terminal, PurchaseSessionStatus.Cancelled, null),
            "FAILED" => new PurchaseServerStatusMapping(PurchaseServerStatusKind.Terminal, PurchaseSessionStatus.Failed, null),
            "EXPIRED" => new PurchaseServerStatusMapping(PurchaseServerStatusKind.Terminal, PurchaseSessionStatus.Expired, null),
            _ => new PurchaseServerStatusMapping(PurchaseServerStatusKind.Unknown, null, null),
        };
    }

    /// <summary>
    /// Matches the same two strings as the Paid branch of Map, with the same case folding.
    /// </summary>
    public static bool IsPaid(string? status)
    {
        var normalized = status?.ToUpperInvariant();
        return normalized is "PAID" or "SUCCEEDED";
    }
}
