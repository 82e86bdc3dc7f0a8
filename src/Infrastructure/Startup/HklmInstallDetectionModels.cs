namespace AlwaysAwake.App.Infrastructure.Startup;

/// <summary>
/// Result of mapping the current process install directory into the HKLM installer
/// mutation model. This is launch context, not installer-managed status.
/// </summary>
public sealed record InstallationContextResult(
    ExecutionContext Context,
    string? CanonicalInstalledPath);

/// <summary>
/// Read-only snapshot for HKCU Run state. It must remain distinct from launch context
/// and from HKLM uninstall metadata that populates the Settings page.
/// </summary>
public sealed record AutostartSnapshot(
    ExecutionContext ExecutionContext,
    AutostartActualState ActualState,
    string? CanonicalInstalledPath,
    string? SanitizedConflictValue = null);

/// <summary>
/// Structured HKCU Run mutation outcome. Callers should convert the snapshot through
/// display presentation rather than interpreting log text or exception details.
/// </summary>
public sealed record AutostartMutationResult(
    AutostartMutationOutcome Outcome,
    AutostartSnapshot Snapshot);
