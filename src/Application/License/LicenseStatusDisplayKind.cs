/*
 * Six license status display kinds, from paid details to unavailable machine identity.
 */
namespace AlwaysAwake.App.Application.License;

public enum LicenseStatusDisplayKind
{
    PaidDetailed,
    PendingPurchase,
    TrialDetailed,
    TransferredToAnotherPc,
    UnknownDetailed,
    MachineIdentityUnavailable
}
