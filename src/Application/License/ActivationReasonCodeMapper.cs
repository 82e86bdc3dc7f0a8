/*
 * Maps a server activation reason code to a localization resource key for the error shown to the
 * user.
 */
namespace AlwaysAwake.App.Application.License;

public static class ActivationReasonCodeMapper
{
    public static string MapToResourceKey(string reasonCode)
    {
        // Matching is exact and case-sensitive. A null or unknown code, like NO_TRANSFER_DEVICES,
        // yields Activation.Error.Generic. Both invalid-key spellings share one key, and all
        // revoked, suspended or refunded codes share another.
        return reasonCode switch
        {
            "SEAT_LIMIT_REACHED" => "Activation.Error.SeatLimit",
            "INVALID_LICENSE_KEY" => "Activation.Error.InvalidLicenseKey",
            "LICENSE_KEY_INVALID" => "Activation.Error.InvalidLicenseKey",
            "LICENSE_KEY_REVOKED" => "Activation.Error.LicenseUnavailable",
            "LICENSE_REVOKED" => "Activation.Error.LicenseUnavailable",
            "LICENSE_SUSPENDED" => "Activation.Error.LicenseUnavailable",
            "LICENSE_REFUNDED" => "Activation.Error.LicenseUnavailable",
            "MULTIPLE_ACTIVE_LICENSES" => "Activation.Error.MultipleActiveLicenses",
            "LICENSE_NOT_AVAILABLE" => "Activation.Error.LicenseNotAvailable",
            "OTP_INVALID" => "Activation.Error.OtpInvalid",
            "OTP_EXPIRED" => "Activation.Error.OtpExpired",
            "OTP_ATTEMPTS_EXCEEDED" => "Activation.Error.OtpAttemptsExceeded",
            "OTP_RESEND_TOO_SOON" => "Activation.Error.OtpResendTooSoon",
            "NO_TRANSFER_DEVICES" => "Activation.Error.Generic",
            "SERVER_TEMPORARILY_UNAVAILABLE" => "Activation.Error.Technical",
            _ => "Activation.Error.Generic",
        };
    }
}
