/*
 * Four purchase window panels; PlanSelection is 0 and thus the default.
 */
namespace AlwaysAwake.App.Application.License;

public enum PurchaseWindowPanel
{
    PlanSelection,
    EmailConfirm,
    SharedState,
    PaymentConfirmed
}
