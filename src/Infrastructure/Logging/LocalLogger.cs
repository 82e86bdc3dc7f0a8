/*
 * Writes one timestamped line per event to a log file under local application data, named from the
 * UTC date at construction. Each public method builds a message from a snake_case event key and
 * optional key=value fields, then passes it to Write, which appends the line under a lock and
 * discards any exception. The scheduled-action request-started marker uses its own FileStream path
 * that flushes to disk before returning. Log boolean fields are lowercased in some methods and
 * written as "True"/"False" in others.
 */
using System;
using System.IO;
using System.Text;

namespace AlwaysAwake.App.Infrastructure.Logging;

public sealed class LocalLogger : ILocalLogger
{
    /// <summary>
    /// Fixed once in the constructor, so an instance that lives past UTC midnight keeps appending
    /// to the file named for its start day.
    /// </summary>
    private readonly string _logFilePath;
    /// <summary>
    /// Serializes appends from threads using this instance only; each LocalLogger has its own lock
    /// object, so separate instances or processes are not coordinated through it.
    /// </summary>
    private readonly object _writeLock = new();

    /// <summary>
    /// Unlike the write paths, the constructor has no try block, so an exception from resolving or
    /// creating the directory reaches the caller.
    /// </summary>
    public LocalLogger()
    {
        string directory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "AlwaysAwake",
            "logs");

        Directory.CreateDirectory(directory);
        // The file name is "a2-" followed by the UTC date as yyyy-MM-dd, so each calendar day in
        // UTC gets its own file.
        _logFilePath = Path.Combine(directory, $"a2-{DateTime.UtcNow:yyyy-MM-dd}.log");
    }

    public void LogApplicationStarted() => Write("application_started");

    public void LogApplicationExit() => Write("application_exit");

    public void LogTrayInitialized() => Write("tray_initialized");

    public void LogTrayInitializationFailed() => Write("tray_initialization_failed");

    public void LogCoreStarted() => Write("core_started");

    /// <summary>
    /// The details text is appended verbatim after a space, so the caller must supply it already
    /// formatted as key=value pairs; an empty details leaves a trailing space.
    /// </summary>
    public void LogTransitionRequested(string operation, string details)
    {
        Write("transition_requested operation=" + operation + " " + details);
    }

    public void LogTransitionSucceeded(string operation, string details)
    {
        Write("transition_succeeded operation=" + operation + " " + details);
    }

    /// <summary>
    /// The Win32 error code is written as a plain decimal integer, for example win32=5.
    /// </summary>
    public void LogWindowsApiFailure(string operation, int win32ErrorCode)
    {
        Write($"windows_api_failure operation={operation} win32={win32ErrorCode}");
    }

    /// <summary>
    /// The "O" round-trip format keeps full precision and the offset, so the deadline can be parsed
    /// back exactly.
    /// </summary>
    public void LogTimerStarted(DateTimeOffset deadlineUtc)
    {
        Write($"timer_started deadline_utc={deadlineUtc:O}");
    }

    public void LogTimerReplaced(DateTimeOffset deadlineUtc)
    {
        Write($"timer_replaced deadline_utc={deadlineUtc:O}");
    }

    public void LogTimerCancelled() => Write("timer_cancelled");

    public void LogTimerExpired() => Write("timer_expired");

    /// <summary>
    /// These three fields share one line; the booleans use default formatting and appear as True or
    /// False, not lowercased.
    /// </summary>
    public void LogTimerScheduleFailed(
        DateTimeOffset requestedDeadlineUtc,
        bool hadExistingDeadline,
        bool antiSleepWasAlreadyActive)
    {
        Write(
            "timer_schedule_failed " +
            $"deadline_utc={requestedDeadlineUtc:O} " +
            $"had_existing={hadExistingDeadline} " +
            $"already_active={antiSleepWasAlreadyActive}");
    }

    public void LogTimerValidationFailed(string errorKind)
    {
        Write("timer_validation_failed kind=" + errorKind);
    }

    public void LogCleanupStarted() => Write("cleanup_started");

    /// <summary>
    /// All four fields are always written; a null failedOperation becomes "none", and the booleans
    /// appear as True or False.
    /// </summary>
    public void LogCleanupResult(
        bool success,
        int win32ErrorCode,
        string? failedOperation,
        bool isStateKnown)
    {
        Write(
            $"cleanup_result success={success} win32={win32ErrorCode} " +
            $"operation={failedOperation ?? "none"} state_known={isStateKnown}");
    }

    public void LogCoreDisposed() => Write("core_disposed");

    /// <summary>
    /// Lowercasing makes the field read enabled=true or enabled=false, matching the other autostart
    /// and setting events.
    /// </summary>
    public void LogAutostartChangeRequested(bool enabled)
    {
        Write("autostart_change_requested enabled=" + enabled.ToString().ToLowerInvariant());
    }

    public void LogAutostartChangeSucceeded(bool enabled)
    {
        Write("autostart_change_succeeded enabled=" + enabled.ToString().ToLowerInvariant());
    }

    public void LogAutostartReadFailed() => Write("autostart_read_failed");

    public void LogAutostartWriteFailed(string operation, int win32ErrorCode)
    {
        Write($"autostart_write_failed operation={operation} win32={win32ErrorCode}");
    }

    public void LogAutostartConflictDetected(string? sanitizedConflictValue)
    {
        Write("autostart_conflict_detected value=" + (sanitizedConflictValue ?? "<none>"));
    }

    public void LogRestoreSettingChanged(bool enabled)
    {
        Write("restore_setting_changed enabled=" + enabled.ToString().ToLowerInvariant());
    }

    public void LogRestoreSnapshotSaved() => Write("restore_snapshot_saved");

    public void LogRestoreSnapshotCleared(string reason)
    {
        Write("restore_snapshot_cleared reason=" + reason);
    }

    public void LogRestoreAttemptStarted() => Write("restore_attempt_started");

    public void LogRestoreAttemptSkipped(string reason)
    {
        Write("restore_attempt_skipped reason=" + reason);
    }

    public void LogRestoreAttemptSucceeded(string mode)
    {
        Write("restore_attempt_succeeded mode=" + mode);
    }

    public void LogRestoreAttemptFailed(string reason)
    {
        Write("restore_attempt_failed reason=" + reason);
    }

    public void LogRestoreSnapshotInvalid(string reason)
    {
        Write("restore_snapshot_invalid reason=" + reason);
    }

    public void LogRunValueLegacyMigrated() => Write("run_value_legacy_migrated");

    public void LogNotificationSettingChanged(string name, bool enabled)
    {
        Write(
            "notification_setting_changed " +
            $"name={name} enabled={enabled.ToString().ToLowerInvariant()}");
    }

    public void LogNotificationShown(string kind)
    {
        Write("notification_shown kind=" + kind);
    }

    public void LogNotificationShowFailed(string kind)
    {
        Write("notification_show_failed kind=" + kind);
    }

    public void LogNotificationSettingReadFailed(string name)
    {
        Write("notification_setting_read_failed name=" + name);
    }

    /// <summary>
    /// When reason is null the reason field is left out entirely rather than written empty.
    /// </summary>
    public void LogNotificationSettingWriteFailed(string name, string? reason = null)
    {
        Write(
            reason == null
                ? "notification_setting_write_failed name=" + name
                : "notification_setting_write_failed name=" + name + " reason=" + reason);
    }

    /// <summary>
    /// On a failed read the configured and effective values are ignored and a different event key
    /// is logged.
    /// </summary>
    public void LogUiCultureBootstrap(string configured, string effective, bool readFailed)
    {
        Write(
            readFailed
                ? "ui_language_read_failed fallback=system"
                : "ui_language_read_succeeded configured=" + configured + " effective=" + effective);
    }

    public void LogUiLanguageChangeRequested(string value)
        => Write("ui_language_change_requested value=" + value);

    public void LogUiLanguageChangeSucceeded(string value)
        => Write("ui_language_change_succeeded value=" + value);

    public void LogUiLanguageChangeFailed(string reason)
        => Write("ui_language_change_failed reason=" + reason);

    public void LogLanguageRestartSnapshotSaved() => Write("language_restart_snapshot_saved");

    public void LogLanguageRestartSnapshotRead() => Write("language_restart_snapshot_read");

    public void LogLanguageRestartSnapshotInvalid(string reason)
        => Write("language_restart_snapshot_invalid reason=" + reason);

    public void LogLanguageRestartSnapshotExpired() => Write("language_restart_snapshot_expired");

    public void LogLanguageRestartSnapshotCleared(string reason)
        => Write("language_restart_snapshot_cleared reason=" + reason);

    public void LogLanguageRestartRestoreStarted() => Write("language_restart_restore_started");

    public void LogLanguageRestartRestoreSucceeded(string mode)
        => Write("language_restart_restore_succeeded mode=" + mode);

    public void LogLanguageRestartRestoreFailed(string reason)
        => Write("language_restart_restore_failed reason=" + reason);

    public void LogLanguageRestartRestoreSkipped(string reason)
        => Write("language_restart_restore_skipped reason=" + reason);

    public void LogScheduledPcActionCreated(string actionType, DateTimeOffset deadlineUtc)
        => Write($"scheduled_pc_action_created type={actionType} deadline_utc={deadlineUtc:O}");

    public void LogScheduledPcActionReplaced(string actionType, DateTimeOffset deadlineUtc)
        => Write($"scheduled_pc_action_replaced type={actionType} deadline_utc={deadlineUtc:O}");

    /// <summary>
    /// The "N" format writes the Guid as 32 hex digits without hyphens, the same form used by every
    /// action_id field here.
    /// </summary>
    public void LogScheduledPcActionCancelled(Guid actionId)
        => Write($"scheduled_pc_action_cancelled action_id={actionId:N}");

    public void LogScheduledPcActionWarningShown(Guid actionId)
        => Write($"scheduled_pc_action_warning_shown action_id={actionId:N}");

    public void LogScheduledPcActionWarningSuppressed(string reason, Guid actionId, long generation)
        => Write($"scheduled_pc_action_warning_suppressed reason={reason} action_id={actionId:N} generation={generation}");

    public void LogScheduledPcActionWarningPreferenceReadFallback(string reason)
        => Write("scheduled_pc_action_warning_preference_read_fallback reason=" + reason);

    public void LogScheduledPcActionWarningWindowClosed(string reason, Guid actionId)
        => Write($"scheduled_pc_action_warning_window_closed reason={reason} action_id={actionId:N}");

    public void LogScheduledPcActionTriggered(string actionType)
        => Write("scheduled_pc_action_triggered type=" + actionType);

    /// <summary>
    /// Sent through the durable path instead of Write, so this line is flushed to disk before the
    /// method returns and the caller goes on with the request.
    /// </summary>
    public void LogScheduledPcActionRequestStarted(string actionType, Guid actionId, long generation)
        => WriteDurableRequestStartedMarker(
            $"scheduled_pc_action_request_started type={actionType} action_id={actionId:N} generation={generation}");

    public void LogScheduledPcActionRequestAccepted(string actionType)
        => Write("scheduled_pc_action_request_accepted type=" + actionType);

    /// <summary>
    /// Logged under the event key scheduled_pc_action_launch_failed, with win32 before operation,
    /// so searches for this event must use that key.
    /// </summary>
    public void LogScheduledPcActionRequestRejected(int win32ErrorCode, string operation)
        => Write($"scheduled_pc_action_launch_failed win32={win32ErrorCode} operation={operation}");

    public void LogScheduledPcActionMissed(string actionType)
        => Write("scheduled_pc_action_missed type=" + actionType);

    public void LogScheduledPcActionArmFailed(string reason)
        => Write("scheduled_pc_action_arm_failed reason=" + reason);

    public void LogScheduledPcActionReplaceFailed(string reason)
        => Write("scheduled_pc_action_replace_failed reason=" + reason);

    public void LogScheduledPcActionSnapshotInvalid(string reason)
        => Write("scheduled_pc_action_snapshot_invalid reason=" + reason);

    public void LogScheduledPcActionLinkedCleanupFailed()
        => Write("scheduled_pc_action_linked_cleanup_failed");

    public void LogAutoEnableAntiSleepRequested()
        => Write("auto_enable_anti_sleep_requested");

    public void LogAutoEnableAntiSleepFailed()
        => Write("auto_enable_anti_sleep_failed");

    public void LogAutoEnableAntiSleepRollbackFailed()
        => Write("auto_enable_anti_sleep_rollback_failed");

    public void LogSystemActionPrivilegeEnableFailed(int win32ErrorCode)
        => Write($"system_action_privilege_enable_failed win32={win32ErrorCode}");

    public void LogSystemActionNativeBindingFailed(string exceptionType, string operation, string diagnosticDetail)
        => Write($"system_action_native_binding_failed exception={exceptionType} operation={operation} detail={diagnosticDetail}");

    public void LogSystemActionPrivilegeRestoreFailed(int win32ErrorCode)
        => Write($"system_action_privilege_restore_failed win32={win32ErrorCode}");

    public void LogLanguageRestartScheduledActionReserved()
        => Write("language_restart_scheduled_action_reserved");

    public void LogLanguageRestartScheduledActionReleased()
        => Write("language_restart_scheduled_action_released");

    public void LogLanguageRestartScheduledActionCommittedToChild()
        => Write("language_restart_scheduled_action_committed_to_child");

    /// <summary>
    /// The event key begins scheduled_tray rather than tray_scheduled; command and reason are
    /// inserted unescaped.
    /// </summary>
    public void LogTrayScheduledCommandIgnored(string command, string reason)
        => Write("scheduled_tray_command_ignored command=" + command + " reason=" + reason);

    public void LogSettingsCommitAutostartFailed(string reason)
        => Write("settings_commit_autostart_failed reason=" + reason);

    public void LogSettingsCommitRollbackOutcome(string name, string outcome)
        => Write("settings_commit_rollback_outcome name=" + name + " outcome=" + outcome);

    public void LogSettingsCommitRollbackFailed(string name, string reason)
        => Write("settings_commit_rollback_failed name=" + name + " reason=" + reason);

    public void LogSettingsCommitSnapshotSideEffectFailed(string reason)
        => Write("settings_commit_snapshot_side_effect_failed reason=" + reason);

    /// <summary>
    /// Produces the same line layout as Write but opens the file itself so it can force the bytes
    /// to storage; only I/O and access errors are swallowed, so any other exception reaches the
    /// caller.
    /// </summary>
    private void WriteDurableRequestStartedMarker(string message)
    {
        try
        {
            // The timestamp is taken before the lock is acquired, so under contention lines can
            // land in the file slightly out of timestamp order.
            string line = $"{DateTime.UtcNow:O} {message}{Environment.NewLine}";
            lock (_writeLock)
            {
                using FileStream stream = new(
                    _logFilePath,
                    FileMode.Append,
                    FileAccess.Write,
                    FileShare.Read);
                // Encoding.UTF8.GetBytes returns only the encoded text, with no byte order mark.
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(line);
                stream.Write(bytes, 0, bytes.Length);
                // flushToDisk set to true asks the operating system to write its buffers through
                // to the storage device, not just flush the stream's own buffer.
                stream.Flush(flushToDisk: true);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Message text is written unescaped, so a newline or space inside a value can split a record
    /// or blur its key=value fields.
    /// </summary>
    private void Write(string message)
    {
        try
        {
            // As in the durable path, the timestamp is captured before the lock, so order in the
            // file follows lock acquisition, not timestamp.
            string line = $"{DateTime.UtcNow:O} {message}{Environment.NewLine}";
            lock (_writeLock)
            {
                // Each call opens, appends to and closes the file, creating it if absent, so no
                // handle is held between writes.
                File.AppendAllText(_logFilePath, line, Encoding.UTF8);
            }
        }
        catch
        {
            // Logging failures are ignored.
        }
    }

    public void LogInformation(string message) => Write("info " + message);

    public void LogWarning(string message) => Write("warning " + message);

    /// <summary>
    /// With no exception a trailing space is left; with one, ToString adds the type, message, stack
    /// trace and inner exceptions, which span several lines.
    /// </summary>
    public void LogError(string message, Exception? ex = null)
    {
        Write("error " + message + " " + (ex != null ? ex.ToString() : ""));
    }
}
