namespace AlwaysAwake.App.Infrastructure.Security;

/// <summary>
/// What a paid lease must be bound to on this machine, and the time it is checked at.
/// </summary>
public sealed record PaidLeaseValidationContext(
    Guid InstallationId,
    string? SupportId,
    int FingerprintVersion,
    string FingerprintHash,
    DateTimeOffset NowUtc);
