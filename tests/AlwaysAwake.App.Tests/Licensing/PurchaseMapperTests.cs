/*
 * Checks the mappers that turn a purchase session state plus a licence state into the settings
 * status texts. Also checks the mapper that turns a payment decline reason into a resource key.
 */
using AlwaysAwake.App.Application.License;
using AlwaysAwake.App.Domain.License;
using Xunit;

namespace AlwaysAwake.App.Tests.Licensing;

public sealed class PurchaseMapperTests
{
    [Fact]
    public void SettingsStatus_PendingPurchaseWinsOverTheRefusedLicence()
    {
        // While a purchase is waiting for payment or has timed out, its own status title is shown
        // instead of the trial-expired one.
        Assert.Equal("License.Status.PurchasePending", PurchaseSessionStatusMapper.Map(PurchaseSessionStatus.WaitingForPayment, LicenseState.TrialExpired).Title);
        Assert.Equal("License.Status.PurchaseExpired", PurchaseSessionStatusMapper.Map(PurchaseSessionStatus.CanceledOrTimeout, LicenseState.TrialExpired).Title);

        // Without a purchase session, the refused licence itself is shown, and the buy action is
        // offered.
        var refused = PurchaseSessionStatusMapper.Map(null, LicenseState.TrialExpired);
        Assert.Equal("LicenseTrialExpiredTitle", refused.Title);
        Assert.Equal("PurchaseBuyAction", refused.ActionKey);
    }

    [Fact]
    public void DeclineReasons_MatchIgnoringCaseAndFallBackToGeneric()
    {
        Assert.Equal("Purchase.Decline.InsufficientFunds", PurchaseDeclineReasonMapper.MapToResourceKey("INSUFFICIENT_FUNDS"));
        // Matching ignores case, so the lower-case card_declined still hits a known reason. An
        // unknown or null reason maps to Generic.
        Assert.Equal("Purchase.Decline.GeneralDecline", PurchaseDeclineReasonMapper.MapToResourceKey("card_declined"));
        Assert.Equal("Purchase.Decline.Generic", PurchaseDeclineReasonMapper.MapToResourceKey("something_new"));
        Assert.Equal("Purchase.Decline.Generic", PurchaseDeclineReasonMapper.MapToResourceKey(null));
    }
}
