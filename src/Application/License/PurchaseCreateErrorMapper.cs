using AlwaysAwake.App.Infrastructure.Network;

namespace AlwaysAwake.App.Application.License;

/// <summary>
/// Maps a failed POST /api/requests/purchase into the user-facing error
/// code, per CLIENT_LICENSING_INTEGRATION_GUIDE.md section 8. Auth,
/// contract, and network failures surface as dedicated states; everything
/// else carries the backend's own error code so the user can act on it.
/// Deliberately free of UI types so the mapping is directly testable.
/// </summary>
public static class PurchaseCreateErrorMapper
{
    /// <summary>
    /// Authentication and Contract categories override any backend error code; every other category
    /// passes the code through, since the listed cases map to themselves.
    /// </summary>
    public static string Map(PurchaseSessionException exception) =>
        exception.Category switch
        {
            PurchaseFailureCategory.Authentication => "DEVICE_AUTHENTICATION",
            PurchaseFailureCategory.Contract => "PURCHASE_CONTRACT_ERROR",
            _ => exception.ErrorCode switch
            {
                "OWNER_AUTH_REQUIRED" => "OWNER_AUTH_REQUIRED",
                "AMBIGUOUS_LICENSE_FOR_EMAIL" => "AMBIGUOUS_LICENSE_FOR_EMAIL",
                "LICENSE_NOT_EXTENDABLE" => "LICENSE_NOT_EXTENDABLE",
                "LICENSE_KEY_UNAVAILABLE" => "LICENSE_KEY_UNAVAILABLE",
                _ => exception.ErrorCode
            }
        };
}
