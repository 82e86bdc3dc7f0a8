/*
 * Applies a settings draft by writing each changed preference, checking most writes, and undoing
 * earlier writes when a later one fails. TryCommit validates the draft, changes autostart, and
 * then writes restore, timer notification, warning visibility, language and scheduled auto-enable
 * in that order, each only when it differs from the draft's baseline. A local flag records each
 * successful write, and RollbackAll uses those flags to revert only what was written, in reverse
 * order, with autostart last. Once every write succeeds, it updates the preferences cache,
 * publishes the commit and then clears or saves the active snapshot.
 */
using AlwaysAwake.App.Infrastructure.Localization;
using AlwaysAwake.App.Infrastructure.Logging;
using AlwaysAwake.App.Infrastructure.Settings;
using AlwaysAwake.App.Core;
using AlwaysAwake.App.Infrastructure.Startup;

namespace AlwaysAwake.App.Presentation.Settings;

public sealed class SettingsWindowCommitCoordinator
{
    private readonly WindowsAutostartRegistryManager _autostartManager;
    private readonly WindowsRestoreSettingsStore _restoreSettingsStore;
    private readonly ScheduledPcActionPreferenceService _scheduledPreferenceService;
    private readonly ActiveSnapshotPersistenceCoordinator _persistenceCoordinator;
    private readonly AppController _controller;
    private readonly ApplicationOrchestrator _orchestrator;
    /// <summary>
    /// Receives only the scheduled-action warning flag, and only after every preference write has
    /// succeeded.
    /// </summary>
    private readonly CommittedSettingsPreferencesCache _preferencesCache;
    private readonly ILocalLogger _logger;

    public SettingsWindowCommitCoordinator(
        WindowsAutostartRegistryManager autostartManager,
        WindowsRestoreSettingsStore restoreSettingsStore,
        ScheduledPcActionPreferenceService scheduledPreferenceService,
        ActiveSnapshotPersistenceCoordinator persistenceCoordinator,
        AppController controller,
        ApplicationOrchestrator orchestrator,
        CommittedSettingsPreferencesCache preferencesCache,
        ILocalLogger logger)
    {
        _autostartManager = autostartManager;
        _restoreSettingsStore = restoreSettingsStore;
        _scheduledPreferenceService = scheduledPreferenceService;
        _persistenceCoordinator = persistenceCoordinator;
        _controller = controller;
        _orchestrator = orchestrator;
        _preferencesCache = preferencesCache;
        _logger = logger;
    }

    /// <summary>
    /// NewBaseline in the result is non-null only for Succeeded and SnapshotSideEffectFailed, the
    /// two outcomes reached after all preference writes have landed. Every earlier return passes
    /// null.
    /// </summary>
    public SettingsCommitResult TryCommit(SettingsWindowDraft draft)
    {
        var baseline = draft.Baseline;
        var genericFailure = AppResources.Get("Settings.Error.ApplyFailed");

        // A rejected draft is reported as PersistenceFailed even though nothing has been written
        // yet.
        if (!ValidateDraft(draft, out var validationMessage))
        {
            return new SettingsCommitResult(SettingsCommitOutcome.PersistenceFailed, validationMessage, null);
        }

        // The comparison is on nullable values, so a change from null to true or from false to
        // null both count as changes.
        var autostartChanged = draft.AutostartEnabled != baseline.AutostartEnabled;
        if (autostartChanged)
        {
            // A null target cannot be written to the registry, so it is reported as an autostart
            // failure before anything else is touched.
            if (draft.AutostartEnabled is not { } desiredAutostart)
            {
                return new SettingsCommitResult(SettingsCommitOutcome.AutostartFailed, genericFailure, null);
            }

            // Autostart is changed before any preference store is written. If it fails, there is
            // nothing to undo yet, so the method returns without calling RollbackAll.
            var mutation = desiredAutostart ? _autostartManager.Enable() : _autostartManager.Disable();
            if (mutation.Outcome != AutostartMutationOutcome.Succeeded)
            {
                _logger.LogSettingsCommitAutostartFailed(mutation.Outcome.ToString());
                return new SettingsCommitResult(SettingsCommitOutcome.AutostartFailed, genericFailure, null);
            }
        }

        // These flags track which writes have landed. A failing branch passes them as they stand,
        // so its own flag is still false and only the earlier items are reverted. For example, if
        // the language write fails after restore and the timer were written, RollbackAll rewrites
        // the timer, then restore, then autostart.
        var wroteRestore = false;
        var wroteNotifyTimer = false;
        var wroteShowWarning = false;
        var wroteLanguage = false;
        var wroteScheduledAutoEnable = false;

        if (draft.RestoreEnabled != baseline.RestoreEnabled)
        {
            if (!TryWriteRestore(draft.RestoreEnabled))
            {
                RollbackAll(baseline, wroteRestore, wroteNotifyTimer, wroteShowWarning, wroteLanguage, wroteScheduledAutoEnable, autostartChanged);
                return new SettingsCommitResult(SettingsCommitOutcome.PersistenceFailed, genericFailure, null);
            }

            wroteRestore = true;
        }

        if (draft.NotifyTimerExpired != baseline.NotifyTimerExpired)
        {
            if (!TryWriteNotifyTimer(draft.NotifyTimerExpired))
            {
                RollbackAll(baseline, wroteRestore, wroteNotifyTimer, wroteShowWarning, wroteLanguage, wroteScheduledAutoEnable, autostartChanged);
                return new SettingsCommitResult(SettingsCommitOutcome.PersistenceFailed, genericFailure, null);
            }

            wroteNotifyTimer = true;
        }

        if (draft.ShowScheduledPcActionWarning != baseline.ShowScheduledPcActionWarning)
        {
            if (!TryWriteShowWarning(draft.ShowScheduledPcActionWarning))
            {
                RollbackAll(baseline, wroteRestore, wroteNotifyTimer, wroteShowWarning, wroteLanguage, wroteScheduledAutoEnable, autostartChanged);
                return new SettingsCommitResult(SettingsCommitOutcome.PersistenceFailed, genericFailure, null);
            }

            wroteShowWarning = true;
        }

        if (draft.Language != baseline.Language)
        {
            if (!TryWriteLanguage(draft.Language))
            {
                RollbackAll(baseline, wroteRestore, wroteNotifyTimer, wroteShowWarning, wroteLanguage, wroteScheduledAutoEnable, autostartChanged);
                return new SettingsCommitResult(SettingsCommitOutcome.PersistenceFailed, genericFailure, null);
            }

            wroteLanguage = true;
        }

        if (draft.ScheduledAutoEnable != baseline.ScheduledAutoEnable)
        {
            if (!TryWriteScheduledAutoEnable(draft.ScheduledAutoEnable))
            {
                RollbackAll(baseline, wroteRestore, wroteNotifyTimer, wroteShowWarning, wroteLanguage, wroteScheduledAutoEnable, autostartChanged);
                return new SettingsCommitResult(SettingsCommitOutcome.PersistenceFailed, genericFailure, null);
            }

            wroteScheduledAutoEnable = true;
        }

        // Items that did not change already equal the old baseline, so taking every value from the
        // draft gives the full committed state.
        var newBaseline = new SettingsCommittedBaseline(
            draft.AutostartEnabled,
            draft.RestoreEnabled,
            draft.NotifyTimerExpired,
            draft.ShowScheduledPcActionWarning,
            draft.ScheduledAutoEnable,
            draft.Language);

        _preferencesCache.UpdateShowScheduledPcActionWarning(draft.ShowScheduledPcActionWarning);
        // Publishing happens before the snapshot step, so a commit is announced even when that
        // step later fails.
        _orchestrator.PublishPreferenceCommitted();

        // A null autostart, meaning it is unavailable, is treated as off, so the snapshot is
        // cleared.
        var autostartOn = draft.AutostartEnabled == true;
        if (!TryApplySnapshotSideEffects(autostartOn, draft.RestoreEnabled))
        {
            // No rollback happens here, because the preferences stay written, and the new baseline
            // is still returned alongside the failure.
            return new SettingsCommitResult(SettingsCommitOutcome.SnapshotSideEffectFailed, genericFailure, newBaseline);
        }

        return new SettingsCommitResult(SettingsCommitOutcome.Succeeded, null, newBaseline);
    }

    /// <summary>
    /// Rejects a draft only when autostart was available in the baseline but the draft set it to
    /// null. The error text is the same generic apply-failed message.
    /// </summary>
    private static bool ValidateDraft(SettingsWindowDraft draft, out string? error)
    {
        error = null;
        if (draft.AutostartEnabled == null && draft.Baseline.AutostartEnabled != null)
        {
            error = AppResources.Get("Settings.Error.ApplyFailed");
            return false;
        }

        return true;
    }

    private bool TryWriteRestore(bool enabled)
    {
        return TryWritePreference(
            () => _restoreSettingsStore.WriteRestoreAfterWindowsStart(enabled),
            () => _restoreSettingsStore.ReadRestoreAfterWindowsStart(),
            enabled,
            "restore");
    }

    private bool TryWriteNotifyTimer(bool enabled)
    {
        return TryWritePreference(
            () => _restoreSettingsStore.WriteNotifyOnTimerExpired(enabled),
            () => _restoreSettingsStore.ReadNotifyOnTimerExpired(),
            enabled,
            "timer_expired");
    }

    private bool TryWriteShowWarning(bool enabled)
    {
        return TryWritePreference(
            () => _restoreSettingsStore.WriteShowScheduledPcActionWarning(enabled),
            () => _restoreSettingsStore.ReadShowScheduledPcActionWarning(),
            enabled,
            "scheduled_pc_action_warning");
    }

    /// <summary>
    /// Language is not a boolean, so the read-back is matched with
    /// LanguageSettingsUi.IsSameCanonicalRaw instead of through the shared boolean helper.
    /// </summary>
    private bool TryWriteLanguage(UiLanguagePreference language)
    {
        var write = _restoreSettingsStore.WriteUiLanguage(language);
        if (write.Outcome != UiLanguageWriteOutcome.Succeeded)
        {
            _logger.LogSettingsCommitRollbackFailed("language", "write_error");
            return false;
        }

        var read = _restoreSettingsStore.ReadUiLanguage();
        if (read.Outcome != UiLanguageReadOutcome.Ok || !LanguageSettingsUi.IsSameCanonicalRaw(language, read))
        {
            _logger.LogSettingsCommitRollbackFailed("language", "read_back_mismatch");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Unlike the other writes, this one has no read-back, so only the write outcome decides
    /// success.
    /// </summary>
    private bool TryWriteScheduledAutoEnable(bool enabled)
    {
        var write = _scheduledPreferenceService.Write(enabled);
        if (write.Outcome != ScheduledPcActionPreferenceWriteOutcome.Succeeded)
        {
            _logger.LogSettingsCommitRollbackFailed("scheduled_auto_enable", write.Outcome.ToString());
            return false;
        }

        return true;
    }

    /// <summary>
    /// Runs the write, then reads the value back. Success requires a Succeeded write, an Ok read
    /// and a read value equal to expected. Each failure logs the item name with "write_error" or
    /// "read_back_mismatch" and returns false.
    /// </summary>
    private bool TryWritePreference(
        Func<RestorePreferenceWriteResult> write,
        Func<RestorePreferenceReadResult> readBack,
        bool expected,
        string name)
    {
        var writeResult = write();
        if (writeResult.Outcome != RestorePreferenceWriteOutcome.Succeeded)
        {
            _logger.LogSettingsCommitRollbackFailed(name, "write_error");
            return false;
        }

        var read = readBack();
        if (read.Outcome != RestorePreferenceReadOutcome.Ok || read.Enabled != expected)
        {
            _logger.LogSettingsCommitRollbackFailed(name, "read_back_mismatch");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Works best-effort: each rollback logs its outcome but returns nothing, so a failed revert
    /// does not stop the ones after it. The order is the reverse of the write order in TryCommit.
    /// </summary>
    private void RollbackAll(
        SettingsCommittedBaseline baseline,
        bool wroteRestore,
        bool wroteNotifyTimer,
        bool wroteShowWarning,
        bool wroteLanguage,
        bool wroteScheduledAutoEnable,
        bool autostartChanged)
    {
        if (wroteScheduledAutoEnable)
        {
            RollbackScheduledAutoEnable(baseline.ScheduledAutoEnable);
        }

        if (wroteLanguage)
        {
            RollbackLanguage(baseline.Language);
        }

        if (wroteShowWarning)
        {
            RollbackShowWarning(baseline.ShowScheduledPcActionWarning);
        }

        if (wroteNotifyTimer)
        {
            RollbackNotifyTimer(baseline.NotifyTimerExpired);
        }

        if (wroteRestore)
        {
            RollbackRestore(baseline.RestoreEnabled);
        }

        if (autostartChanged)
        {
            RollbackAutostart(baseline.AutostartEnabled);
        }
    }

    /// <summary>
    /// Rollback writes restore the baseline value with no read-back. Their outcome is only logged.
    /// </summary>
    private void RollbackRestore(bool enabled)
    {
        var outcome = _restoreSettingsStore.WriteRestoreAfterWindowsStart(enabled).Outcome;
        _logger.LogSettingsCommitRollbackOutcome("restore", outcome.ToString());
    }

    private void RollbackNotifyTimer(bool enabled)
    {
        var outcome = _restoreSettingsStore.WriteNotifyOnTimerExpired(enabled).Outcome;
        _logger.LogSettingsCommitRollbackOutcome("timer_expired", outcome.ToString());
    }

    private void RollbackShowWarning(bool enabled)
    {
        var outcome = _restoreSettingsStore.WriteShowScheduledPcActionWarning(enabled).Outcome;
        _logger.LogSettingsCommitRollbackOutcome("scheduled_pc_action_warning", outcome.ToString());
    }

    private void RollbackLanguage(UiLanguagePreference language)
    {
        var outcome = _restoreSettingsStore.WriteUiLanguage(language).Outcome;
        _logger.LogSettingsCommitRollbackOutcome("language", outcome.ToString());
    }

    private void RollbackScheduledAutoEnable(bool enabled)
    {
        var outcome = _scheduledPreferenceService.Write(enabled).Outcome;
        _logger.LogSettingsCommitRollbackOutcome("scheduled_auto_enable", outcome.ToString());
    }

    /// <summary>
    /// A null baseline means autostart was unavailable, so there is no earlier registry state to
    /// restore.
    /// </summary>
    private void RollbackAutostart(bool? baselineEnabled)
    {
        if (baselineEnabled is not { } enabled)
        {
            return;
        }

        var outcome = enabled ? _autostartManager.Enable() : _autostartManager.Disable();
        _logger.LogSettingsCommitRollbackOutcome("autostart", outcome.Outcome.ToString());
    }

    /// <summary>
    /// Chooses one action from the two flags. If autostart is off, it clears the snapshot with
    /// "autostart_off". If autostart is on but restore is off, it clears with "restore_off". If
    /// both are on, it eagerly saves the controller's current state. Any exception is caught and
    /// logged by its type name only, and turns into false.
    /// </summary>
    private bool TryApplySnapshotSideEffects(bool autostartOn, bool restoreOn)
    {
        try
        {
            if (!autostartOn)
            {
                _persistenceCoordinator.ClearSnapshot("autostart_off");
                return true;
            }

            if (!restoreOn)
            {
                _persistenceCoordinator.ClearSnapshot("restore_off");
                return true;
            }

            if (!_persistenceCoordinator.TryEagerSaveFromCurrentStateWithOutcome(_controller.Current))
            {
                _logger.LogSettingsCommitSnapshotSideEffectFailed("eager_save_failed");
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogSettingsCommitSnapshotSideEffectFailed(ex.GetType().Name);
            return false;
        }
    }
}
