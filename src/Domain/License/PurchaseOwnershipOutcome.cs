/*
 * Seven purchase ownership outcomes; Started is 0 and thus the default.
 */
namespace AlwaysAwake.App.Domain.License;

public enum PurchaseOwnershipOutcome
{
    Started,
    Verified,
    Expired,
    BusinessError,
    AuthenticationError,
    ContractError,
    NetworkError
}
