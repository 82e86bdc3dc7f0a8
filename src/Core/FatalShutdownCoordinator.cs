/*
 * Runs a one-time teardown after a fatal error. It stops and clears the active snapshot and
 * removes any language restart snapshot. It cancels scheduled action timers and clears their
 * store, detaches the pre-expiry bridge and turns anti-sleep off. Last, it queues a FatalExit
 * effect that calls the exit callback.
 */
using System.Threading;
using AlwaysAwake.App.Infrastructure.Settings;
using AlwaysAwake.App.Timing;

namespace AlwaysAwake.App.Core;

public sealed class FatalShutdownCoordinator
{
	private readonly ActiveSnapshotPersistenceCoordinator _persistenceCoordinator;
	private readonly WindowsRestoreSettingsStore _settingsStore;
	private readonly ScheduledPcActionStore _scheduledStore;
	private readonly ScheduledPcActionTimerCoordinator _scheduledTimerCoordinator;
	private readonly AntiSleepDeadlinePreExpiryBridge _preExpiryBridge;
	private readonly ApplicationEffectQueue _effectQueue;
	private readonly AppController _appController;
	private readonly Action _requestProcessExit;
	private int _started;

	public FatalShutdownCoordinator(
		ActiveSnapshotPersistenceCoordinator persistenceCoordinator,
		WindowsRestoreSettingsStore settingsStore,
		ScheduledPcActionStore scheduledStore,
		ScheduledPcActionTimerCoordinator scheduledTimerCoordinator,
		AntiSleepDeadlinePreExpiryBridge preExpiryBridge,
		ApplicationEffectQueue effectQueue,
		AppController appController,
		Action requestProcessExit)
	{
		_persistenceCoordinator = persistenceCoordinator;
		_settingsStore = settingsStore;
		_scheduledStore = scheduledStore;
		_scheduledTimerCoordinator = scheduledTimerCoordinator;
		_preExpiryBridge = preExpiryBridge;
		_effectQueue = effectQueue;
		_appController = appController;
		_requestProcessExit = requestProcessExit;
	}

	public void BeginFatalShutdownCleanup(Guid? languageRestartId = null)
	{
		// Only the first caller proceeds, so concurrent or repeated calls return at once and the
		// cleanup never runs twice.
		if (Interlocked.CompareExchange(ref _started, 1, 0) != 0)
		{
			return;
		}

		_persistenceCoordinator.SuppressWritesPermanently();
		_persistenceCoordinator.ClearSnapshot("error_stopped");

		// The snapshot for the given restart id is deleted first, then the general language
		// restart snapshot is cleared.
		if (languageRestartId is { } id)
		{
			_settingsStore.TryDeleteLanguageRestartSnapshotBestEffort(id);
		}

		_settingsStore.ClearLanguageRestartSnapshot();

		_scheduledTimerCoordinator.CancelAll();
		_scheduledStore.Clear();
		_preExpiryBridge.Detach();
		// Any exception from disabling anti-sleep is swallowed so the exit effect is still
		// enqueued.
		try
		{
			_appController.DisableAntiSleep();
		}
		catch
		{
		}

		// The exit is queued rather than called directly, so it runs when the effect queue
		// processes it, after every step above.
		_effectQueue.Enqueue(new ApplicationEffect
		{
			Kind = ApplicationEffectKind.FatalExit,
			Execute = _requestProcessExit
		});
	}
}
