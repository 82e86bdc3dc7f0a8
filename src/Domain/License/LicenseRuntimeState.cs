/*
 * Holds an immutable snapshot of license status with lease, trial, seat counts, reason code, email
 * and any pending purchase. Initial() gives the starting value, and IsPowerRequestAllowed derives
 * from State whether a power request may proceed.
 */
namespace AlwaysAwake.App.Domain.License;

public sealed record LicenseRuntimeState(
    LicenseState State,
    string? ActiveLeaseId,
    DateTimeOffset? LeaseExpiresAtUtc,
    PendingPurchaseSession? PendingPurchase,
    string? SupportId = null,
    DateTimeOffset? TrialExpiresAtUtc = null,
    DateTimeOffset? LastCheckedAtUtc = null,
    int? LicensedSeatCount = null,
    int? ActivatedSeatCount = null,
    string? LastCheckReasonCode = null,
    string? LicenseEmail = null,
    bool CanonicalCheckInProgress = false,
    bool HasSeatCounterContractError = false,
    long Generation = 0)
{
    /// <summary>
    /// Starts in Checking with CanonicalCheckInProgress set, every optional value null and
    /// Generation zero, so no power request is allowed until State changes.
    /// </summary>
    public static LicenseRuntimeState Initial()
    {
        return new LicenseRuntimeState(
            State: LicenseState.Checking,
            ActiveLeaseId: null,
            LeaseExpiresAtUtc: null,
            PendingPurchase: null,
            SupportId: null,
            TrialExpiresAtUtc: null,
            LastCheckedAtUtc: null,
            LicensedSeatCount: null,
            ActivatedSeatCount: null,
            LastCheckReasonCode: null,
            LicenseEmail: null,
            CanonicalCheckInProgress: true,
            HasSeatCounterContractError: false,
            Generation: 0);
    }

    /// <summary>
    /// True for the two active states and the two states that still hold a valid lease; Checking
    /// and every other state give false, so Initial() gives false.
    /// </summary>
    public bool IsPowerRequestAllowed =>
        State is
            LicenseState.TrialActive
            or LicenseState.PaidActive
            or LicenseState.StartupGraceWithValidLease
            or LicenseState.ServerTemporarilyUnavailableWithValidLease;
}
