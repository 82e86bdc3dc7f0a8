/*
 * Five purchase server status kinds; Paid is 0 and thus the default.
 */
namespace AlwaysAwake.App.Application.License;

public enum PurchaseServerStatusKind
{
    Paid,
    FulfillmentBlocked,
    Pending,
    Terminal,
    Unknown
}
