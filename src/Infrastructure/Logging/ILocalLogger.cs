/*
 * Declares a logging call for each application event: startup, tray, core and timer transitions,
 * power cleanup, autostart, restore snapshots, notifications, UI language, language restarts,
 * scheduled PC actions, system-action privileges and settings commits, plus generic information,
 * warning and error entries. Events carry details as strings, Win32 error codes as ints, deadlines
 * as DateTimeOffset and scheduled actions as a Guid, some with a generation number.
 */
using System;

namespace AlwaysAwake.App.Infrastructure.Logging;

public interface ILocalLogger
{
    void LogApplicationStarted();
    void LogApplicationExit();
    void LogTrayInitialized();
    void LogTrayInitializationFailed();
    void LogCoreStarted();
    void LogTransitionRequested(string operation, string details);
    void LogTransitionSucceeded(string operation, string details);
    /// <summary>
    /// Takes the operation name first and the Win32 error code second;
    /// LogScheduledPcActionRequestRejected uses the reverse order, so match arguments by position
    /// carefully.
    /// </summary>
    void LogWindowsApiFailure(string operation, int win32ErrorCode);
    void LogTimerStarted(DateTimeOffset deadlineUtc);
    void LogTimerReplaced(DateTimeOffset deadlineUtc);
    void LogTimerCancelled();
    void LogTimerExpired();
    /// <summary>
    /// Besides the requested deadline, records whether a deadline already existed and whether
    /// anti-sleep was already active when scheduling failed.
    /// </summary>
    void LogTimerScheduleFailed(DateTimeOffset requestedDeadlineUtc, bool hadExistingDeadline, bool antiSleepWasAlreadyActive);
    void LogTimerValidationFailed(string errorKind);
    void LogCleanupStarted();
    /// <summary>
    /// Records success, the Win32 error code, the failed operation and whether the resulting state
    /// is known, in that parameter order.
    /// </summary>
    void LogCleanupResult(bool success, int win32ErrorCode, string failedOperation, bool isStateKnown);
    void LogCoreDisposed();
    void LogAutostartChangeRequested(bool enabled);
    void LogAutostartChangeSucceeded(bool enabled);
    void LogAutostartReadFailed();
    void LogAutostartWriteFailed(string operation, int win32ErrorCode);
    void LogAutostartConflictDetected(string sanitizedConflictValue);
    void LogRestoreSettingChanged(bool enabled);
    void LogRestoreSnapshotSaved();
    void LogRestoreSnapshotCleared(string reason);
    void LogRestoreAttemptStarted();
    void LogRestoreAttemptSkipped(string reason);
    void LogRestoreAttemptSucceeded(string mode);
    void LogRestoreAttemptFailed(string reason);
    void LogRestoreSnapshotInvalid(string reason);
    void LogRunValueLegacyMigrated();
    void LogNotificationSettingChanged(string name, bool enabled);
    void LogNotificationShown(string kind);
    void LogNotificationShowFailed(string kind);
    void LogNotificationSettingReadFailed(string name);
    /// <summary>
    /// The reason defaults to null, so callers can log a failure with the setting name alone.
    /// </summary>
    void LogNotificationSettingWriteFailed(string name, string? reason = null);
    /// <summary>
    /// Takes the configured and effective culture as strings plus whether reading the configuration
    /// failed.
    /// </summary>
    void LogUiCultureBootstrap(string configured, string effective, bool readFailed);
    void LogUiLanguageChangeRequested(string value);
    void LogUiLanguageChangeSucceeded(string value);
    void LogUiLanguageChangeFailed(string reason);
    void LogLanguageRestartSnapshotSaved();
    void LogLanguageRestartSnapshotRead();
    void LogLanguageRestartSnapshotInvalid(string reason);
    void LogLanguageRestartSnapshotExpired();
    void LogLanguageRestartSnapshotCleared(string reason);
    void LogLanguageRestartRestoreStarted();
    void LogLanguageRestartRestoreSucceeded(string mode);
    void LogLanguageRestartRestoreFailed(string reason);
    void LogLanguageRestartRestoreSkipped(string reason);
    void LogScheduledPcActionCreated(string actionType, DateTimeOffset deadlineUtc);
    void LogScheduledPcActionReplaced(string actionType, DateTimeOffset deadlineUtc);
    void LogScheduledPcActionCancelled(Guid actionId);
    void LogScheduledPcActionWarningShown(Guid actionId);
    /// <summary>
    /// Identifies the suppressed warning by reason, action Guid and generation, in that order.
    /// </summary>
    void LogScheduledPcActionWarningSuppressed(string reason, Guid actionId, long generation);
    void LogScheduledPcActionWarningPreferenceReadFallback(string reason);
    void LogScheduledPcActionWarningWindowClosed(string reason, Guid actionId);
    void LogScheduledPcActionTriggered(string actionType);
    void LogScheduledPcActionRequestStarted(string actionType, Guid actionId, long generation);
    void LogScheduledPcActionRequestAccepted(string actionType);
    /// <summary>
    /// Error code comes before the operation name here, unlike LogWindowsApiFailure.
    /// </summary>
    void LogScheduledPcActionRequestRejected(int win32ErrorCode, string operation);
    void LogScheduledPcActionMissed(string actionType);
    void LogScheduledPcActionArmFailed(string reason);
    void LogScheduledPcActionReplaceFailed(string reason);
    void LogScheduledPcActionSnapshotInvalid(string reason);
    void LogScheduledPcActionLinkedCleanupFailed();
    void LogAutoEnableAntiSleepRequested();
    void LogAutoEnableAntiSleepFailed();
    void LogAutoEnableAntiSleepRollbackFailed();
    void LogSystemActionPrivilegeEnableFailed(int win32ErrorCode);
    /// <summary>
    /// Receives the exception type name as a string, not the exception object, together with
    /// operation and diagnostic detail.
    /// </summary>
    void LogSystemActionNativeBindingFailed(string exceptionType, string operation, string diagnosticDetail);
    void LogSystemActionPrivilegeRestoreFailed(int win32ErrorCode);
    void LogLanguageRestartScheduledActionReserved();
    void LogLanguageRestartScheduledActionReleased();
    void LogLanguageRestartScheduledActionCommittedToChild();
    void LogTrayScheduledCommandIgnored(string command, string reason);
    void LogSettingsCommitAutostartFailed(string reason);
    void LogSettingsCommitRollbackOutcome(string name, string outcome);
    void LogSettingsCommitRollbackFailed(string name, string reason);
    void LogSettingsCommitSnapshotSideEffectFailed(string reason);
    void LogInformation(string message);
    void LogWarning(string message);
    /// <summary>
    /// The exception defaults to null, so an error can be logged from the message alone.
    /// </summary>
    void LogError(string message, Exception? ex = null);
}
