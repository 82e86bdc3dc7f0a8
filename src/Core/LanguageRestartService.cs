/*
 * Hands the app over to a new process for a language change. It reserves a fresh restart id with
 * the orchestrator, builds a snapshot and writes it. It reads the snapshot back to confirm it
 * matches, launches the child, then commits the handover and requests shutdown. Every failure
 * after a successful reservation aborts that reservation and resets the guard, so a later attempt
 * can run.
 */
using System.Threading;
using AlwaysAwake.App.Infrastructure.Logging;
using AlwaysAwake.App.Infrastructure.Settings;
using AlwaysAwake.App.Infrastructure.Startup;

namespace AlwaysAwake.App.Core;

public sealed class LanguageRestartService(
	ApplicationOrchestrator orchestrator,
	WindowsRestoreSettingsStore settingsStore,
	ILanguageRestartProcessLauncher processLauncher,
	ILocalLogger logger,
	TimeProvider timeProvider,
	Action requestLanguageRestartShutdown)
{
	private int _restartInProgress;

	public LanguageRestartAttemptOutcome TryRestartNow()
	{
		// A call made while another attempt holds the guard returns IgnoredDuplicate with no other
		// effect.
		if (Interlocked.CompareExchange(ref _restartInProgress, 1, 0) != 0)
		{
			return LanguageRestartAttemptOutcome.IgnoredDuplicate;
		}

		var restartId = Guid.NewGuid();
		var reservation = orchestrator.TryBeginLanguageRestartReservation(restartId);
		// If a scheduled action is already due, it is evaluated now and no restart happens.
		if (reservation == LanguageRestartReservationOutcome.ActionDue)
		{
			orchestrator.EvaluateDueAction(timeProvider.GetUtcNow(), ScheduledPcActionTransitionSource.AutomaticDue);
			ResetGuard();
			return LanguageRestartAttemptOutcome.ActionDue;
		}

		if (reservation != LanguageRestartReservationOutcome.Reserved)
		{
			ResetGuard();
			return LanguageRestartAttemptOutcome.SnapshotWriteFailed;
		}

		var writeUtc = timeProvider.GetUtcNow();
		if (!orchestrator.BuildLanguageRestartSnapshot(restartId, out var snapshot) || snapshot is null)
		{
			orchestrator.AbortLanguageRestartReservation(restartId);
			ResetGuard();
			return LanguageRestartAttemptOutcome.SnapshotWriteFailed;
		}

		if (!settingsStore.TryWriteLanguageRestartSnapshot(snapshot, writeUtc))
		{
			orchestrator.AbortLanguageRestartReservation(restartId);
			ResetGuard();
			return LanguageRestartAttemptOutcome.SnapshotWriteFailed;
		}

		// Reading back guards against a write that reported success but stored unreadable or
		// different data.
		var back = settingsStore.ReadLanguageRestartSnapshotRaw();
		if (back.Outcome != LanguageRestartSnapshotReadOutcome.Ok ||
		    back.Snapshot is null ||
		    !LanguageRestartSnapshotV1Serializer.AreEquivalent(snapshot, back.Snapshot))
		{
			orchestrator.AbortLanguageRestartReservation(restartId);
			ResetGuard();
			return LanguageRestartAttemptOutcome.SnapshotWriteFailed;
		}

		logger.LogLanguageRestartSnapshotSaved();

		if (!processLauncher.TryLaunch(restartId, out _))
		{
			orchestrator.AbortLanguageRestartReservation(restartId);
			ResetGuard();
			return LanguageRestartAttemptOutcome.ProcessStartFailed;
		}

		// On success the guard is left set, so any further calls return IgnoredDuplicate.
		orchestrator.CommitLanguageRestartToChild();
		requestLanguageRestartShutdown();
		return LanguageRestartAttemptOutcome.Started;
	}

	private void ResetGuard()
	{
		Interlocked.Exchange(ref _restartInProgress, 0);
	}
}
