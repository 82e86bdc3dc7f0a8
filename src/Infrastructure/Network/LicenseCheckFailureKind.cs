/*
 * Classifies a failed license check as transient, definitive or contract-related.
 */
namespace AlwaysAwake.App.Infrastructure.Network;

public enum LicenseCheckFailureKind
{
    Transient,
    Definitive,
    Contract
}
