/*
 * Turns a purchase decline into user-facing text: a message supplied with the decline is used
 * first, otherwise a reason code is mapped to a resource key and looked up in AppResources.
 */
using AlwaysAwake.App.Infrastructure.Localization;

namespace AlwaysAwake.App.Application.License;

/// <summary>
/// Maps raw Paddle declineReason values to user-facing localized messages.
/// </summary>
public static class PurchaseDeclineReasonMapper
{
    /// <summary>
    /// Lowercases with the invariant culture, so "Card_Declined" matches "card_declined" and gives
    /// the general-decline key; null or any unlisted value gives the generic key.
    /// </summary>
    public static string MapToResourceKey(string? rawReason) =>
        rawReason?.ToLowerInvariant() switch
        {
            "insufficient_funds" => "Purchase.Decline.InsufficientFunds",
            "invalid_csc" => "Purchase.Decline.InvalidCsc",
            "card_expired" => "Purchase.Decline.CardExpired",
            "3d_secure_failed" => "Purchase.Decline.ThreeDSecureFailed",
            "general_decline" => "Purchase.Decline.GeneralDecline",
            "issuer_unavailable" => "Purchase.Decline.IssuerUnavailable",
            "payment_method_restricted" => "Purchase.Decline.PaymentMethodRestricted",
            "country_forbidden" => "Purchase.Decline.CountryForbidden",
            "card_declined" => "Purchase.Decline.GeneralDecline",
            _ => "Purchase.Decline.Generic"
        };

    public static string ResolveUserMessage(string? reasonCode, string? userMessage, string? cancellationReason)
    {
        if (!string.IsNullOrWhiteSpace(userMessage))
        {
            return userMessage;
        }

        // The reason code takes priority over the cancellation reason; both go through the same
        // key map.
        if (!string.IsNullOrWhiteSpace(reasonCode))
        {
            return AppResources.Get(MapToResourceKey(reasonCode));
        }

        if (!string.IsNullOrWhiteSpace(cancellationReason))
        {
            return AppResources.Get(MapToResourceKey(cancellationReason));
        }

        return AppResources.Get("Purchase.Decline.Generic");
    }
}
