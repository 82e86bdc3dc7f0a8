/*
 * Decides at startup whether to bring back a saved anti-sleep session, and then applies it.
 * RestoreStartupGate runs its checks in a fixed order: autostart launch, installed executable,
 * autostart enabled, restore preference readable and on, then snapshot present, valid and
 * unexpired. The first failing check returns a reason string, and null means restore.
 * RestoreStartupCoordinator.Prepare gathers the inputs and runs the gate, and for autostart
 * launches it logs the reason or clears the stored snapshot. Apply passes the snapshot to the
 * AppController. TryRestore runs Prepare then Apply, and the two stay public so a caller can run
 * them separately.
 */
using AlwaysAwake.App.Domain;
using AlwaysAwake.App.Infrastructure.Logging;
using AlwaysAwake.App.Infrastructure.Settings;
using AlwaysAwake.App.Infrastructure.Startup;
using ExecutionContext = AlwaysAwake.App.Infrastructure.Startup.ExecutionContext;

namespace AlwaysAwake.App.Core;

public sealed record RestoreStartupPreparation(
    StartupIntent Intent,
    ActiveSnapshotV1? Snapshot,
    string? SkipReason);

public static class RestoreStartupGate
{
    public static string? EvaluateSkipReason(
        StartupIntent intent,
        AutostartSnapshot autostartSnapshot,
        RestorePreferenceReadResult restorePreference,
        ActiveSnapshotReadResult snapshotRead,
        DateTimeOffset nowUtc)
    {
        // This check comes first, so a manual launch always reports not_windows_autostart,
        // whatever the autostart, preference or snapshot state.
        if (intent != StartupIntent.WindowsAutostart)
        {
            return "not_windows_autostart";
        }

        if (autostartSnapshot.ExecutionContext != ExecutionContext.InstalledCurrentExecutable)
        {
            return "not_installed";
        }

        if (autostartSnapshot.ActualState != AutostartActualState.Enabled)
        {
            // Each known non-enabled state gets its own reason, and any other value falls back to
            // autostart_not_enabled.
            return autostartSnapshot.ActualState switch
            {
                AutostartActualState.Disabled => "autostart_disabled",
                AutostartActualState.LegacyEnabled => "legacy_run_not_migrated",
                AutostartActualState.Conflict => "run_conflict",
                AutostartActualState.ReadError => "run_read_error",
                _ => "autostart_not_enabled"
            };
        }

        // If the preference cannot be read, restore is skipped. No default is assumed.
        if (restorePreference.Outcome != RestorePreferenceReadOutcome.Ok)
        {
            return "restore_preference_read_error";
        }

        if (!restorePreference.Enabled)
        {
            return "restore_disabled";
        }

        return EvaluateSnapshotSkipReason(snapshotRead, nowUtc);
    }

    public static string? EvaluateSnapshotSkipReason(ActiveSnapshotReadResult snapshotRead, DateTimeOffset nowUtc)
    {
        switch (snapshotRead.Outcome)
        {
            case ActiveSnapshotReadOutcome.Missing:
                return "snapshot_missing";
            case ActiveSnapshotReadOutcome.Malformed:
            case ActiveSnapshotReadOutcome.Invalid:
                return "snapshot_invalid";
            case ActiveSnapshotReadOutcome.Ok:
                break;
            default:
                return "snapshot_invalid";
        }

        // The Ok outcome is the only way to reach this point, so the snapshot is taken as present.
        var snapshot = snapshotRead.Snapshot!;
        // Manual-off sessions never expire. A timed snapshot expires once its deadline is at or
        // before now: a deadline of 10:00 checked at 10:00 gives snapshot_expired. A timed
        // snapshot with no deadline passes.
        if (snapshot.Selection != TimerSelectionKind.UntilManualOff
            && snapshot.DeadlineUtc is { } deadline
            && deadline <= nowUtc)
        {
            return "snapshot_expired";
        }

        return null;
    }

    public static bool ShouldRestore(
        StartupIntent intent,
        AutostartSnapshot autostartSnapshot,
        RestorePreferenceReadResult restorePreference,
        ActiveSnapshotReadResult snapshotRead,
        DateTimeOffset nowUtc)
    {
        // True exactly when the full gate finds no skip reason.
        return EvaluateSkipReason(intent, autostartSnapshot, restorePreference, snapshotRead, nowUtc) is null;
    }
}

public sealed class RestoreStartupCoordinator
{
    private readonly AppController _controller;
    private readonly WindowsRestoreSettingsStore _settingsStore;
    private readonly WindowsAutostartRegistryManager _autostartManager;
    private readonly ActiveSnapshotPersistenceCoordinator _persistenceCoordinator;
    private readonly ILocalLogger _logger;
    /// <summary>
    /// Supplies the current UTC time for the snapshot expiry check in Prepare.
    /// </summary>
    private readonly TimeProvider _timeProvider;

    public RestoreStartupCoordinator(
        AppController controller,
        WindowsRestoreSettingsStore settingsStore,
        WindowsAutostartRegistryManager autostartManager,
        ActiveSnapshotPersistenceCoordinator persistenceCoordinator,
        ILocalLogger logger,
        TimeProvider timeProvider)
    {
        _controller = controller;
        _settingsStore = settingsStore;
        _autostartManager = autostartManager;
        _persistenceCoordinator = persistenceCoordinator;
        _logger = logger;
        _timeProvider = timeProvider;
    }

    public void TryRestore(StartupIntent intent)
    {
        var preparation = Prepare(intent);
        Apply(preparation);
    }

    public RestoreStartupPreparation Prepare(StartupIntent intent)
    {
        // All four inputs are read even when the intent alone will decide the outcome.
        var autostartSnapshot = _autostartManager.ReadSnapshot();
        var restorePreference = _settingsStore.ReadRestoreAfterWindowsStart();
        var snapshotRead = _settingsStore.ReadActiveSnapshot();
        var nowUtc = _timeProvider.GetUtcNow();

        var skipReason = RestoreStartupGate.EvaluateSkipReason(intent, autostartSnapshot, restorePreference, snapshotRead, nowUtc);
        if (skipReason is not null)
        {
            // Side effects happen only for autostart launches. Other intents just return the
            // reason.
            if (intent == StartupIntent.WindowsAutostart)
            {
                // An invalid or expired snapshot is logged and cleared, with its reason mapped to
                // restore_expired or restore_invalid. Missing or disabled cases are not logged,
                // and every other reason is logged as a skipped attempt.
                if (skipReason is "snapshot_invalid" or "snapshot_expired")
                {
                    _logger.LogRestoreSnapshotInvalid(skipReason);
                    _persistenceCoordinator.ClearSnapshot(skipReason == "snapshot_expired" ? "restore_expired" : "restore_invalid");
                }
                else if (skipReason is not "restore_disabled" and not "snapshot_missing")
                {
                    _logger.LogRestoreAttemptSkipped(skipReason);
                }
            }

            // A skipped preparation carries no snapshot, which makes Apply a no-op.
            return new RestoreStartupPreparation(intent, null, skipReason);
        }

        return new RestoreStartupPreparation(intent, snapshotRead.Snapshot!, null);
    }

    public void Apply(RestoreStartupPreparation preparation)
    {
        var snapshot = preparation.Snapshot;
        // A null snapshot means Prepare found a skip reason.
        if (snapshot is null)
        {
            return;
        }

        _logger.LogRestoreAttemptStarted();
        var result = _controller.RestoreActiveAntiSleep(
            snapshot.Mode,
            snapshot.KeepDisplay,
            snapshot.Selection,
            snapshot.DeadlineUtc);

        // On failure the failure kind is logged and the stored snapshot is cleared with reason
        // restore_failed.
        if (!result.Succeeded)
        {
            _logger.LogRestoreAttemptFailed(result.FailureKind.ToString());
            _persistenceCoordinator.ClearSnapshot("restore_failed");
            return;
        }

        // Logs the mode the controller now reports, not the mode stored in the snapshot.
        _logger.LogRestoreAttemptSucceeded(_controller.Current.Mode.ToString());
    }
}
