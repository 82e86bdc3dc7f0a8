/*
 * Decides whether an activation reason code means success, and fills in a license state when a
 * successful response omits one.
 */
namespace AlwaysAwake.App.Application.License;

internal static class ActivationReasonCodes
{
    public static bool IsSuccess(string? reasonCode)
    {
        return string.IsNullOrEmpty(reasonCode)
            || string.Equals(reasonCode, "SEAT_ASSIGNED", StringComparison.Ordinal)
            || string.Equals(reasonCode, "ALREADY_ACTIVE_ON_THIS_DEVICE", StringComparison.Ordinal);
    }

    public static string? ResolveLicenseStateForActivation(string? reasonCode, string? licenseState)
    {
        if (!string.IsNullOrEmpty(licenseState))
        {
            return licenseState;
        }

        if (!IsSuccess(reasonCode))
        {
            return licenseState;
        }

        // Example: reason SEAT_ASSIGNED with no state gives PAID_ACTIVE. A null or empty reason
        // also counts as success.
        return "PAID_ACTIVE";
    }
}
