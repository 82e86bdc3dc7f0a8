/*
 * License states numbered implicitly from Unknown = 0, so inserting a member shifts the number of
 * every later value.
 */
namespace AlwaysAwake.App.Domain.License;

public enum LicenseState
{
    Unknown,
    Checking,
    TrialActive,
    TrialExpired,
    PaidActive,
    LicenseCheckRequired,
    LicenseRevoked,
    LicenseSuspended,
    LicenseRefunded,
    SeatExtensionRefunded,
    LicenseTransferred,
    ServerTemporarilyUnavailableWithValidLease,
    StartupGraceWithValidLease,
    PaidLeaseExpired,

    /// <summary>
    /// Numbering runs straight across the blank line, so this member follows PaidLeaseExpired
    /// directly.
    /// </summary>
    MachineIdentityUnavailable,
    SecureStoreCorrupted,
    LicenseContractError,
    ErrorStopped
}
