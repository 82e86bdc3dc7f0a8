/*
 * Decides when the active anti-sleep state is saved to, or cleared from, the restore settings
 * store. OnStateChanged saves a healthy non-passive state, and clears the stored snapshot for a
 * healthy passive state or an error-stopped one. Once BeginShutdownCleanup has run, that clearing
 * is skipped, so the last snapshot survives. Every save also needs CanPersist, which requires the
 * installed executable, enabled autostart and an enabled restore preference.
 * SuppressWritesPermanently stops OnStateChanged and TrySaveSnapshot, but ClearSnapshot does not
 * check it.
 */
using AlwaysAwake.App.Domain;
using AlwaysAwake.App.Infrastructure.Logging;
using AlwaysAwake.App.Infrastructure.Settings;
using AlwaysAwake.App.Infrastructure.Startup;
using ExecutionContext = AlwaysAwake.App.Infrastructure.Startup.ExecutionContext;

namespace AlwaysAwake.App.Core;

public sealed class ActiveSnapshotPersistenceCoordinator
{
    private readonly WindowsRestoreSettingsStore _settingsStore;
    private readonly WindowsAutostartRegistryManager _autostartManager;
    private readonly ILocalLogger _logger;
    /// <summary>
    /// One-way flag set by BeginShutdownCleanup and never reset. It only blocks clearing; healthy
    /// active states still save while it is set.
    /// </summary>
    private bool _preserveSnapshotOnShutdown;
    /// <summary>
    /// One-way flag with no reset. Once set, OnStateChanged and TrySaveSnapshot return at once,
    /// while the eager-save-with-outcome path and ClearSnapshot ignore it.
    /// </summary>
    private bool _writesSuppressedPermanently;

    public ActiveSnapshotPersistenceCoordinator(
        WindowsRestoreSettingsStore settingsStore,
        WindowsAutostartRegistryManager autostartManager,
        ILocalLogger logger)
    {
        _settingsStore = settingsStore;
        _autostartManager = autostartManager;
        _logger = logger;
    }

    public void BeginShutdownCleanup()
    {
        _preserveSnapshotOnShutdown = true;
    }

    public void SuppressWritesPermanently()
    {
        _writesSuppressedPermanently = true;
    }

    public void OnStateChanged(RuntimeState state)
    {
        if (_writesSuppressedPermanently)
        {
            return;
        }

        // The save case is checked before the shutdown flag, so during shutdown a still-active
        // state keeps refreshing the snapshot.
        if (state.Mode != RuntimeMode.Passive && state.Health == HealthState.Ok)
        {
            TrySaveSnapshot(state);
            return;
        }

        if (_preserveSnapshotOnShutdown)
        {
            return;
        }

        if (state.Mode == RuntimeMode.Passive && state.Health == HealthState.Ok)
        {
            ClearSnapshot("passive_transition");
            return;
        }

        // Any other combination of mode and health leaves the stored snapshot as it is.
        if (state.Health == HealthState.ErrorStopped)
        {
            ClearSnapshot("error_stopped");
        }
    }

    public bool CanPersist()
    {
        // All three conditions must hold. A restore preference whose read outcome is not Ok counts
        // as disabled, just like an explicit false.
        var autostart = _autostartManager.ReadSnapshot();
        if (autostart.ExecutionContext != ExecutionContext.InstalledCurrentExecutable)
        {
            return false;
        }

        if (!AutostartRunValueParser.IsAutostartEnabled(autostart.ActualState))
        {
            return false;
        }

        var restore = _settingsStore.ReadRestoreAfterWindowsStart();
        return restore.Outcome == RestorePreferenceReadOutcome.Ok && restore.Enabled;
    }

    public void TrySaveSnapshot(RuntimeState state)
    {
        if (_writesSuppressedPermanently)
        {
            return;
        }

        if (!CanPersist())
        {
            return;
        }

        // A conversion failure with a null reason is dropped without logging.
        if (!ActiveSnapshotV1Serializer.TryFromRuntimeState(state, out var snapshot, out var invalidReason))
        {
            if (invalidReason is not null)
            {
                _logger.LogRestoreSnapshotInvalid(invalidReason);
            }

            return;
        }

        // A failed write is not logged here, and the saved message is skipped.
        if (!_settingsStore.TryWriteActiveSnapshot(snapshot!))
        {
            return;
        }

        _logger.LogRestoreSnapshotSaved();
    }

    public void TryEagerSaveFromCurrentState(RuntimeState state)
    {
        if (state.Mode == RuntimeMode.Passive || state.Health != HealthState.Ok)
        {
            return;
        }

        TrySaveSnapshot(state);
    }

    /// <summary>
    /// Returns true when there is nothing to save (passive, not healthy, or persistence not
    /// allowed) and false only when conversion or the write fails. Unlike TrySaveSnapshot, it
    /// ignores _writesSuppressedPermanently and logs nothing.
    /// </summary>
    public bool TryEagerSaveFromCurrentStateWithOutcome(RuntimeState state)
    {
        if (state.Mode == RuntimeMode.Passive || state.Health != HealthState.Ok)
        {
            return true;
        }

        if (!CanPersist())
        {
            return true;
        }

        if (!ActiveSnapshotV1Serializer.TryFromRuntimeState(state, out var snapshot, out _))
        {
            return false;
        }

        return _settingsStore.TryWriteActiveSnapshot(snapshot!);
    }

    /// <summary>
    /// Clears whatever the flags say. The reason string only goes to the log.
    /// </summary>
    public void ClearSnapshot(string reason)
    {
        _settingsStore.ClearActiveSnapshot();
        _logger.LogRestoreSnapshotCleared(reason);
    }
}
