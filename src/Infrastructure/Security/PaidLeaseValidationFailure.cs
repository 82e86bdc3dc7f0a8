/*
 * Why a paid lease failed validation, from None (0, no failure) through format, signature, claim
 * and binding checks to Expired.
 */
namespace AlwaysAwake.App.Infrastructure.Security;

public enum PaidLeaseValidationFailure
{
    None,
    Empty,
    Format,
    Header,
    Signature,
    MissingClaim,
    InvalidClaim,
    WrongType,
    WrongInstallation,
    WrongSupportId,
    WrongFingerprintVersion,
    WrongDeviceBinding,
    InvalidLifetime,
    Expired
}
