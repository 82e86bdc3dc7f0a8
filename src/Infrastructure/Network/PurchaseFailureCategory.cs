/*
 * Four purchase failure categories; Business is the 0 default.
 */
namespace AlwaysAwake.App.Infrastructure.Network;

public enum PurchaseFailureCategory
{
    Business,
    Authentication,
    Contract,
    Network
}
