/*
 * Shows a non-modal warning window with a live countdown for an armed scheduled PC action, and
 * closes it when the UI state store reports that the action left the armed state or was replaced.
 * Callers on any thread use TryShow and CloseForShutdown, which run the real work on the
 * dispatcher thread. Store change events are queued there too, and reconciliation reads the latest
 * snapshot. The window, its handlers, the timer and the epoch (action id plus generation) form one
 * unit that is set together on open and cleared together on close. AttachCancelCallback must run
 * before any show succeeds, because a missing callback makes TryShow fail.
 */
using AlwaysAwake.App.Core;
using AlwaysAwake.App.Domain;
using AlwaysAwake.App.Infrastructure.Logging;
using AlwaysAwake.App.Presentation.Tray;
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;

namespace AlwaysAwake.App.Presentation
{
    /// <summary>
    /// UI coordinator for non-modal scheduled action warning window.
    /// Owns opening, closing, countdown refresh, and snapshot reconciliation.
    /// </summary>
    public sealed class ScheduledPcActionWarningWindowCoordinator : IScheduledPcActionWarningPresenter
    {
        /// <summary>
        /// Warning epoch correlation identity: (ActionId, Generation).
        /// Used to prevent stale cancels after action completion or replacement.
        /// </summary>
        private readonly record struct WarningEpoch(Guid ActionId, long Generation);
        private readonly ApplicationUiStateStore _uiStore;
        private readonly TimeProvider _timeProvider;
        private readonly ILocalLogger _logger;
        private readonly Dispatcher _dispatcher;
        private readonly Func<string, ScheduledPcActionWarningWindow>? _windowFactory;

        /// <summary>
        /// Held as an int so Volatile can read and write it across threads; 1 means disposed, and
        /// every entry point checks it first.
        /// </summary>
        private int _disposedFlag;
        /// <summary>
        /// Identity of the currently shown window; null when no window is open.
        /// </summary>
        private WarningEpoch? _openEpoch;
        /// <summary>
        /// Compared against the requested epoch so that a warning for the same action and
        /// generation is not shown again; every close path resets it to null.
        /// </summary>
        private WarningEpoch? _dismissedEpoch;
        private ScheduledMenuCommandTarget _cancelTarget;
        private ScheduledPcActionWarningWindow? _window;
        private DispatcherTimer? _countdownTimer;
        /// <summary>
        /// Set only while ProgrammaticClose is calling Window.Close, so OnWindowClosing can tell a
        /// close made by this class from one made by the user.
        /// </summary>
        private bool _programmaticCloseInProgress;
        private WarningWindowCloseReason? _programmaticCloseReason;
        private ScheduledPcActionType _actionType;
        private DateTimeOffset _deadlineUtc;
        /// <summary>
        /// Handlers are stored in fields so the exact delegate instances can be unsubscribed from
        /// the window and timer later.
        /// </summary>
        private CancelEventHandler? _windowClosingHandler;
        private EventHandler? _windowCancelHandler;
        private EventHandler? _countdownTickHandler;
        /// <summary>
        /// Invoked with the frozen action id, generation and expected state when the user asks to
        /// cancel; its result is ignored here.
        /// </summary>
        private Func<Guid, long, ScheduledPcActionState, OrchestratorCommandResult>? _cancelCallback;

        public ScheduledPcActionWarningWindowCoordinator(
            ApplicationUiStateStore uiStore,
            TimeProvider timeProvider,
            ILocalLogger logger,
            Dispatcher dispatcher,
            Func<string, ScheduledPcActionWarningWindow>? windowFactory = null)
        {
            _uiStore = uiStore;
            _timeProvider = timeProvider;
            _logger = logger;
            _dispatcher = dispatcher;
            _windowFactory = windowFactory;

            // The subscription is removed only in the two dispose paths.
            _uiStore.StateChanged += OnUiStoreStateChanged;
        }

        /// <summary>
        /// Attaches the cancel callback. Initial composition exception: bootstrap.
        /// </summary>
        public void AttachCancelCallback(Func<Guid, long, ScheduledPcActionState, OrchestratorCommandResult> cancelScheduled)
        {
            // Attaching only once keeps a later caller from silently redirecting cancel requests.
            if (_cancelCallback != null)
            {
                throw new InvalidOperationException("Cancel callback already attached.");
            }
            _cancelCallback = cancelScheduled;
        }

        /// <summary>
        /// Requests opening the warning window for the given snapshot.
        /// Stretch 2.2: <paramref name="deadlineUtc"/> is authoritative for title countdown.
        /// </summary>
        public WarningShowResult TryShow(Guid actionId, long generation, ScheduledPcActionType actionType, DateTimeOffset deadlineUtc)
        {
            // Cheap checks before marshalling, so a disposed coordinator or a dispatcher that is
            // shutting down gives Failed without blocking on Invoke.
            if (Volatile.Read(ref _disposedFlag) != 0)
            {
                return WarningShowResult.Failed;
            }

            if (_dispatcher.HasShutdownStarted || _dispatcher.HasShutdownFinished)
            {
                return WarningShowResult.Failed;
            }

            try
            {
                if (_dispatcher.CheckAccess())
                {
                    return TryShowOnUiThread(actionId, generation, actionType, deadlineUtc);
                }

                // Invoke is synchronous because the caller needs the WarningShowResult; the
                // calling thread blocks until the UI thread has run the show logic.
                return _dispatcher.Invoke(() => TryShowOnUiThread(actionId, generation, actionType, deadlineUtc));
            }
            catch (Exception ex) when (IsDispatcherShutdownRace(_dispatcher, ex))
            {
                // Only exceptions caused by a dispatcher shutdown race are turned into Failed; any
                // other exception still propagates.
                return WarningShowResult.Failed;
            }
        }

        /// <summary>
        /// Closes the warning window for application shutdown.
        /// No cancel callback is invoked.
        /// </summary>
        public void CloseForShutdown()
        {
            if (Volatile.Read(ref _disposedFlag) != 0)
            {
                return;
            }

            // Once the dispatcher is shutting down, nothing can be marshalled, so only
            // thread-independent cleanup is done.
            if (_dispatcher.HasShutdownStarted || _dispatcher.HasShutdownFinished)
            {
                DisposeBestEffortWithoutDispatcher();
                return;
            }

            try
            {
                if (_dispatcher.CheckAccess())
                {
                    DisposeOnUiThread();
                }
                else
                {
                    // Dispose must run on the UI thread because the window and the DispatcherTimer
                    // can only be touched there.
                    _dispatcher.Invoke(DisposeOnUiThread);
                }
            }
            catch (Exception ex) when (IsDispatcherShutdownRace(_dispatcher, ex))
            {
                DisposeBestEffortWithoutDispatcher();
            }
        }

        private WarningShowResult TryShowOnUiThread(Guid actionId, long generation, ScheduledPcActionType actionType, DateTimeOffset deadlineUtc)
        {
            if (Volatile.Read(ref _disposedFlag) != 0)
            {
                return WarningShowResult.Failed;
            }

            if (_cancelCallback == null)
            {
                return WarningShowResult.Failed;
            }

            // The request must match the store's current snapshot exactly; for example, a request
            // for generation 3 while the store holds generation 4, or a deadline that has moved,
            // returns SuppressedStale.
            var requestedEpoch = new WarningEpoch(actionId, generation);
            var currentScheduled = _uiStore.Current.ScheduledPcAction;

            if (currentScheduled.State != ScheduledPcActionState.Armed
                || currentScheduled.ActionId != actionId
                || currentScheduled.Generation != generation
                || currentScheduled.DeadlineUtc != deadlineUtc)
            {
                return WarningShowResult.SuppressedStale;
            }

            // Checked before the visible check, so a dismissed epoch stays suppressed even if no
            // window is open.
            if (_dismissedEpoch == requestedEpoch)
            {
                return WarningShowResult.SuppressedDismissed;
            }

            if (_openEpoch == requestedEpoch && _window != null)
            {
                return WarningShowResult.SuppressedAlreadyVisible;
            }

            // A window for a different action or generation is closed as Superseded before the new
            // one is created, so at most one warning window exists.
            if (_openEpoch != null && _openEpoch != requestedEpoch)
            {
                ProgrammaticClose(WarningWindowCloseReason.Superseded);
                _dismissedEpoch = null;
            }

            ScheduledPcActionWarningWindow? window = null;
            try
            {
                var initialTitle = ScheduledPcActionCancelText.ResolveTray(currentScheduled);
                // The optional factory replaces the real window construction; without it a default
                // window is built from the tray text for the snapshot.
                window = _windowFactory?.Invoke(initialTitle) ?? new ScheduledPcActionWarningWindow(initialTitle);
                _window = window;
                _openEpoch = requestedEpoch;
                // The non-null assertion holds because the state was checked to be Armed above,
                // and FromSnapshot only returns null when the states differ.
                _cancelTarget = ScheduledMenuCommandTarget.FromSnapshot(currentScheduled, ScheduledPcActionState.Armed)!.Value;
                _actionType = actionType;
                _deadlineUtc = deadlineUtc;

                // The lambdas drop the sender and arguments so the instance methods work on the
                // coordinator's own fields rather than on the event source.
                _windowClosingHandler = (_, e) => OnWindowClosing(e);
                _windowCancelHandler = (_, _) => OnCancelClicked();

                window.Closing += _windowClosingHandler;
                window.CancelClicked += _windowCancelHandler;

                // The title is set before Show so the first frame already shows the remaining time
                // instead of the initial tray text.
                UpdateCountdownTitle();
                window.Show();
                // The timer starts only after Show succeeds; if Show throws, the catch below stops
                // any timer and clears the partly set fields.
                StartCountdownTimer();
                return WarningShowResult.Opened;
            }
            catch
            {
                // Handlers are detached only when a window object exists; creation failure leaves
                // nothing attached.
                CleanupWindowResources(window, window != null);
                return WarningShowResult.Failed;
            }
        }

        private void OnCancelClicked()
        {
            // After any close, the target is reset to default, whose ActionId is Guid.Empty, so a
            // late click or close request does nothing.
            if (_cancelTarget.ActionId != Guid.Empty)
            {
                _cancelCallback?.Invoke(_cancelTarget.ActionId, _cancelTarget.Generation, _cancelTarget.ExpectedState);
            }
        }

        private void OnWindowClosing(CancelEventArgs e)
        {
            try
            {
                // A programmatic close logs the reason with the action id, stops the countdown and
                // releases the window fields, and the close then goes ahead.
                if (_programmaticCloseInProgress)
                {
                    var reason = _programmaticCloseReason;
                    var epoch = _openEpoch;
                    if (reason.HasValue && epoch.HasValue)
                    {
                        _logger.LogScheduledPcActionWarningWindowClosed(
                            reason.Value.ToLogReason(),
                            epoch.Value.ActionId);
                    }

                    StopCountdownTimer();
                    ClearWindowRefs();
                    return;
                }

                // A close by the user, such as the title-bar button, is cancelled and treated as a
                // cancel request; the window then stays open until a store change closes it
                // programmatically.
                e.Cancel = true;
                OnCancelClicked();
            }
            finally
            {
                // The flags are reset here as well as in ProgrammaticClose, so a close raised in
                // any other way cannot leave them set.
                _programmaticCloseInProgress = false;
                _programmaticCloseReason = null;
            }
        }

        private void OnUiStoreStateChanged(object? sender, ApplicationUiSnapshot e)
        {
            if (Volatile.Read(ref _disposedFlag) != 0)
            {
                return;
            }

            if (_dispatcher.HasShutdownStarted || _dispatcher.HasShutdownFinished)
            {
                return;
            }

            try
            {
                // StateChanged may be raised on any thread; BeginInvoke queues reconciliation on
                // the UI thread without blocking the publisher.
                _dispatcher.BeginInvoke(ReconcileFromCurrentSnapshot);
            }
            catch (Exception ex) when (IsDispatcherShutdownRace(_dispatcher, ex))
            {
                // Expected during shutdown races.
            }
        }

        /// <summary>
        /// Reconciles warning window lifecycle from the current snapshot only.
        /// Does not open the window.
        /// </summary>
        private void ReconcileFromCurrentSnapshot()
        {
            if (Volatile.Read(ref _disposedFlag) != 0)
            {
                return;
            }

            // Reconciliation only closes; with no window open, a state change needs no action.
            if (_openEpoch == null || _window == null)
            {
                return;
            }

            var scheduled = _uiStore.Current.ScheduledPcAction;
            var openEpoch = _openEpoch.Value;

            // The snapshot is read again when the queued call runs, so several quick events all
            // reconcile against the latest state.
            if (scheduled.State == ScheduledPcActionState.None)
            {
                ProgrammaticClose(WarningWindowCloseReason.Cancelled);
                _dismissedEpoch = null;
                return;
            }

            // A new action or a new generation of the same action means the open warning refers to
            // something that no longer exists.
            if (scheduled.ActionId != openEpoch.ActionId || scheduled.Generation != openEpoch.Generation)
            {
                ProgrammaticClose(WarningWindowCloseReason.Superseded);
                _dismissedEpoch = null;
                return;
            }

            // Armed with the same epoch keeps the window open; the countdown continues from the
            // deadline captured at open time even if the snapshot's deadline has changed.
            switch (scheduled.State)
            {
                case ScheduledPcActionState.Triggering:
                    ProgrammaticClose(WarningWindowCloseReason.Triggered);
                    _dismissedEpoch = null;
                    break;
                case ScheduledPcActionState.Missed:
                    ProgrammaticClose(WarningWindowCloseReason.Missed);
                    _dismissedEpoch = null;
                    break;
                case ScheduledPcActionState.Error:
                    ProgrammaticClose(WarningWindowCloseReason.Error);
                    _dismissedEpoch = null;
                    break;
                case ScheduledPcActionState.Armed:
                    break;
            }
        }

        private void ProgrammaticClose(WarningWindowCloseReason reason)
        {
            if (_window == null)
            {
                return;
            }

            try
            {
                // WPF raises Closing synchronously inside Window.Close, so these flags are visible
                // to OnWindowClosing during the call.
                _programmaticCloseInProgress = true;
                _programmaticCloseReason = reason;
                _window.Close();
            }
            finally
            {
                // Reset in finally so a throwing Close does not leave later user closes treated as
                // programmatic.
                _programmaticCloseInProgress = false;
                _programmaticCloseReason = null;
            }
        }

        private void DisposeOnUiThread()
        {
            if (Volatile.Read(ref _disposedFlag) != 0)
            {
                return;
            }

            // Unsubscribing first keeps new store changes from queuing reconciliation during
            // teardown.
            _uiStore.StateChanged -= OnUiStoreStateChanged;
            StopCountdownTimer();

            if (_window != null)
            {
                ProgrammaticClose(WarningWindowCloseReason.ApplicationExit);
            }

            ClearWindowRefs();
            // The flag is set last; setting it earlier would make no difference to
            // OnWindowClosing, which does not check it.
            MarkDisposed();
        }

        private void DisposeBestEffortWithoutDispatcher()
        {
            if (Volatile.Read(ref _disposedFlag) != 0)
            {
                return;
            }

            // Marked disposed first so any reconciliation or show already queued on the dispatcher
            // returns at once.
            MarkDisposed();
            _uiStore.StateChanged -= OnUiStoreStateChanged;

            // The window and timer have thread affinity, so they are closed and released only when
            // already on the UI thread.
            if (_dispatcher.CheckAccess())
            {
                StopCountdownTimer();
                if (_window != null)
                {
                    ProgrammaticClose(WarningWindowCloseReason.ApplicationExit);
                }
                _window = null;
                _countdownTimer = null;
                _openEpoch = null;
                _cancelTarget = default;
                return;
            }

            // Off the UI thread only the identity fields are reset; clearing the cancel target
            // makes any later cancel click a no-op.
            _openEpoch = null;
            _cancelTarget = default;
        }

        private void StartCountdownTimer()
        {
            // Stopping first ensures only one timer ticks at a time.
            StopCountdownTimer();
            _countdownTickHandler = (_, _) => OnCountdownTick();
            // Bound to the coordinator's dispatcher, so Tick runs on the UI thread where the
            // window can be updated.
            _countdownTimer = new DispatcherTimer(DispatcherPriority.Normal, _dispatcher)
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            _countdownTimer.Tick += _countdownTickHandler;
            _countdownTimer.Start();
        }

        private void OnCountdownTick()
        {
            if (_window == null)
            {
                return;
            }

            UpdateCountdownTitle();
        }

        private void UpdateCountdownTitle()
        {
            if (_window == null)
            {
                return;
            }

            // Computed from the current time on each tick rather than by counting down; for
            // example, deadline 12:00:30 and now 12:00:00 gives 30 seconds.
            var remaining = _deadlineUtc - _timeProvider.GetUtcNow();
            // A past deadline, such as now 12:00:35, would give −5 seconds; it is clamped so the
            // title shows zero.
            if (remaining < TimeSpan.Zero)
            {
                remaining = TimeSpan.Zero;
            }

            _window.UpdateTitleText(ScheduledPcActionWarningText.ResolveTitle(_actionType, remaining));
        }

        private void StopCountdownTimer()
        {
            if (_countdownTimer == null)
            {
                return;
            }

            // The handler is detached as well as the timer stopped, so the stopped timer holds no
            // reference back to this coordinator.
            _countdownTimer.Stop();
            if (_countdownTickHandler != null)
            {
                _countdownTimer.Tick -= _countdownTickHandler;
            }
            _countdownTimer = null;
            _countdownTickHandler = null;
        }

        private void ClearWindowRefs()
        {
            // Handlers are detached before the window reference is dropped so the window no longer
            // calls back into this coordinator.
            if (_window != null && _windowClosingHandler != null)
            {
                _window.Closing -= _windowClosingHandler;
            }
            if (_window != null && _windowCancelHandler != null)
            {
                _window.CancelClicked -= _windowCancelHandler;
            }

            _window = null;
            _openEpoch = null;
            _cancelTarget = default;
            _windowClosingHandler = null;
            _windowCancelHandler = null;
        }

        /// <summary>
        /// Works on the passed window rather than _window, and also stops the timer, so it can undo
        /// a partly completed open.
        /// </summary>
        private void CleanupWindowResources(ScheduledPcActionWarningWindow? window, bool detachHandlers)
        {
            StopCountdownTimer();
            if (detachHandlers && window != null)
            {
                if (_windowClosingHandler != null)
                {
                    window.Closing -= _windowClosingHandler;
                }
                if (_windowCancelHandler != null)
                {
                    window.CancelClicked -= _windowCancelHandler;
                }
            }

            _window = null;
            _openEpoch = null;
            _cancelTarget = default;
            _windowClosingHandler = null;
            _windowCancelHandler = null;
        }

        private void MarkDisposed()
        {
            Volatile.Write(ref _disposedFlag, 1);
        }

        private static bool IsDispatcherShutdownRace(Dispatcher dispatcher, Exception ex)
        {
            // True only when shutdown has begun and the exception is one of the two types a
            // dispatcher call raises in that case.
            return (dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
                && (ex is InvalidOperationException or TaskCanceledException);
        }
    }
}
