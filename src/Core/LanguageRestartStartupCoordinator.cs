/*
 * Restores app state in a process started by a language restart. Prepare reads the snapshot for
 * the expected restart id and turns any unusable read into an early outcome. Apply deletes the
 * snapshot before using it, then restores either active anti-sleep or just the display preference,
 * and finally reimports any scheduled PC action. TryRestore runs both in order, and Apply must be
 * given Prepare's result.
 */
using AlwaysAwake.App.Domain;
using AlwaysAwake.App.Infrastructure.Logging;
using AlwaysAwake.App.Infrastructure.Settings;

namespace AlwaysAwake.App.Core;

public sealed record LanguageRestartStartupPreparation(
	LanguageRestartSnapshotV1? Snapshot,
	LanguageRestartStartupOutcome? ValidationOutcome);

public sealed class LanguageRestartStartupCoordinator(
	AppController controller,
	ApplicationOrchestrator orchestrator,
	WindowsRestoreSettingsStore settingsStore,
	ActiveSnapshotPersistenceCoordinator persistenceCoordinator,
	ILocalLogger logger,
	TimeProvider timeProvider,
	Guid expectedRestartId)
{
	public LanguageRestartStartupOutcome TryRestore()
	{
		return Apply(Prepare());
	}

	public LanguageRestartStartupPreparation Prepare()
	{
		var now = timeProvider.GetUtcNow();
		var read = settingsStore.ReadLanguageRestartSnapshot(expectedRestartId, now);

		switch (read.Outcome)
		{
			// A mismatched id is the only unusable read that leaves the stored snapshot in place;
			// Missing, Malformed, Invalid, Expired and unknown outcomes all try a best-effort
			// delete.
			case LanguageRestartSnapshotReadOutcome.RestartIdMismatch:
				logger.LogLanguageRestartSnapshotInvalid(read.InvalidReason ?? "restart_id_mismatch");
				return new(null, LanguageRestartStartupOutcome.SnapshotInvalidNoClear);

			case LanguageRestartSnapshotReadOutcome.Missing:
			case LanguageRestartSnapshotReadOutcome.Malformed:
			case LanguageRestartSnapshotReadOutcome.Invalid:
				logger.LogLanguageRestartSnapshotInvalid(read.InvalidReason ?? read.Outcome.ToString());
				LogBestEffortDelete(settingsStore.TryDeleteLanguageRestartSnapshotBestEffort(expectedRestartId), "invalid");
				return new(null, LanguageRestartStartupOutcome.SnapshotInvalid);

			case LanguageRestartSnapshotReadOutcome.Expired:
				logger.LogLanguageRestartSnapshotExpired();
				LogBestEffortDelete(settingsStore.TryDeleteLanguageRestartSnapshotBestEffort(expectedRestartId), "expired");
				return new(null, LanguageRestartStartupOutcome.SnapshotInvalid);

			case LanguageRestartSnapshotReadOutcome.Ok:
				// An Ok read is assumed to carry a non-null snapshot.
				var snapshot = read.Snapshot!;
				logger.LogLanguageRestartSnapshotRead();
				return new(snapshot, null);

			default:
				logger.LogLanguageRestartSnapshotInvalid("unknown_outcome");
				LogBestEffortDelete(settingsStore.TryDeleteLanguageRestartSnapshotBestEffort(expectedRestartId), "invalid");
				return new(null, LanguageRestartStartupOutcome.SnapshotInvalid);
		}
	}

	public LanguageRestartStartupOutcome Apply(LanguageRestartStartupPreparation preparation)
	{
		// A preparation with a validation outcome stops here, so only an Ok preparation reaches
		// the restore steps.
		if (preparation.ValidationOutcome is { } early)
		{
			return early;
		}

		var now = timeProvider.GetUtcNow();
		var snapshot = preparation.Snapshot!;

		try
		{
			// The snapshot is deleted before it is applied. If the delete fails or throws, the
			// restore is abandoned, so this path uses a snapshot at most once.
			if (!settingsStore.TryDeleteLanguageRestartSnapshot(expectedRestartId))
			{
				logger.LogLanguageRestartSnapshotInvalid("delete_failed");
				return LanguageRestartStartupOutcome.SnapshotInvalid;
			}
		}
		catch
		{
			logger.LogLanguageRestartSnapshotInvalid("delete_failed");
			return LanguageRestartStartupOutcome.SnapshotInvalid;
		}

		logger.LogLanguageRestartSnapshotCleared("consumed");

		// This check uses the time taken at the start of Apply.
		if (LanguageRestartSnapshotV1Serializer.IsDeadlineExpired(snapshot, now))
		{
			return HandleDeadlineExpiredPassive(snapshot);
		}

		// A Passive mode means anti-sleep was off when the snapshot was taken.
		if (snapshot.Mode == RuntimeMode.Passive)
		{
			controller.SetPreferredKeepDisplayOn(snapshot.KeepDisplay);
			RestoreScheduledIfPresent(snapshot);
			return LanguageRestartStartupOutcome.PassiveRestored;
		}

		// The deadline is checked again with a fresh time because time has passed during the
		// delete, so a deadline close to now may have gone by.
		var utcAfterValidation = timeProvider.GetUtcNow();
		if (LanguageRestartSnapshotV1Serializer.IsDeadlineExpired(snapshot, utcAfterValidation))
		{
			return HandleDeadlineExpiredPassive(snapshot);
		}

		logger.LogLanguageRestartRestoreStarted();
		var result = controller.RestoreActiveAntiSleep(
			snapshot.Mode,
			snapshot.KeepDisplay,
			snapshot.TimerSelection,
			snapshot.DeadlineUtc);

		if (!result.Succeeded)
		{
			// An invalid timer request whose deadline has now passed counts as expiry, not
			// failure, and takes the passive expiry path.
			if (result.FailureKind == AppControllerFailureKind.InvalidTimerRequest &&
			    LanguageRestartSnapshotV1Serializer.IsDeadlineExpired(snapshot, timeProvider.GetUtcNow()))
			{
				return HandleDeadlineExpiredPassive(snapshot);
			}

			logger.LogLanguageRestartRestoreFailed(result.FailureKind.ToString());
			// Other failures clear the active snapshot and return without restoring the scheduled
			// action.
			persistenceCoordinator.ClearSnapshot("restore_failed");
			return LanguageRestartStartupOutcome.RestoreFailed;
		}

		logger.LogLanguageRestartRestoreSucceeded(controller.Current.Mode.ToString());
		RestoreScheduledIfPresent(snapshot);
		return LanguageRestartStartupOutcome.ActiveRestored;
	}

	/// <summary>
	/// Shared expiry path: it logs the skip, clears the active snapshot, keeps only the display
	/// preference and still restores a scheduled action.
	/// </summary>
	private LanguageRestartStartupOutcome HandleDeadlineExpiredPassive(LanguageRestartSnapshotV1 snapshot)
	{
		logger.LogLanguageRestartRestoreSkipped("deadline_expired");
		persistenceCoordinator.ClearSnapshot("restore_expired");
		controller.SetPreferredKeepDisplayOn(snapshot.KeepDisplay);
		RestoreScheduledIfPresent(snapshot);
		return LanguageRestartStartupOutcome.DeadlineExpiredPassive;
	}

	private void RestoreScheduledIfPresent(LanguageRestartSnapshotV1 snapshot)
	{
		var sched = snapshot.ScheduledPcAction;
		if (sched is null)
		{
			return;
		}

		// An action tied to the anti-sleep timer is restored only when anti-sleep is active with
		// exactly the deadline it was scheduled against. For example, a snapshot deadline of 10:00
		// against a controller deadline of 10:05 skips the action.
		if (sched.TriggerType == ScheduledPcActionTriggerType.AfterAntiSleepTimer)
		{
			var current = controller.Current;
			if (current.Mode == RuntimeMode.Passive ||
			    current.TimerDeadlineUtc != sched.DeadlineUtc)
			{
				return;
			}
		}

		// The action is imported first and then evaluated at the current time, so one already due
		// is handled before any timers are registered.
		orchestrator.ImportLanguageRestartScheduledAction(sched);
		orchestrator.EvaluateDueAction(timeProvider.GetUtcNow(), ScheduledPcActionTransitionSource.LanguageRestartRestore);
		orchestrator.RegisterImportedScheduledActionTimersIfNeeded();
	}

	private void LogBestEffortDelete(LanguageRestartSnapshotDeleteOutcome outcome, string clearReason)
	{
		// Delete outcomes other than Succeeded and Failed are not logged.
		switch (outcome)
		{
			case LanguageRestartSnapshotDeleteOutcome.Succeeded:
				logger.LogLanguageRestartSnapshotCleared(clearReason);
				break;
			case LanguageRestartSnapshotDeleteOutcome.Failed:
				logger.LogLanguageRestartSnapshotInvalid("delete_failed");
				break;
		}
	}
}
