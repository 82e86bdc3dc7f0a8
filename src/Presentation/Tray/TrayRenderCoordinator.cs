/*
 * Runs renders of the UI store's current snapshot on a WPF dispatcher. A single renderer is
 * attached once. Attaching subscribes to StateChanged and renders straight away. After that, each
 * state change calls RequestRender, which uses the _renderPending flag to merge bursts of changes
 * into one queued dispatcher callback. Every render reads the latest snapshot and the current time
 * from the TimeProvider. Attach, rollback and Dispose all run under _lifecycleGate. After Dispose,
 * queued and in-flight render paths skip the renderer.
 */
using System;
using System.Threading;
using System.Windows.Threading;
using AlwaysAwake.App.Core;

namespace AlwaysAwake.App.Presentation.Tray;

public sealed class TrayRenderCoordinator : IDisposable
{
    private readonly ApplicationUiStateStore _uiStore;
    private readonly Dispatcher _dispatcher;
    private readonly TimeProvider _timeProvider;
    private Action<ApplicationUiSnapshot, DateTimeOffset> _renderer;
    /// <summary>
    /// Set to 1 by the RequestRender call that queues a callback. ProcessRenderQueue resets it
    /// before each render, so a request that arrives during a render sets it again, and the loop
    /// takes one more pass.
    /// </summary>
    private int _renderPending;
    private int _disposed;
    /// <summary>
    /// Reserves the single renderer slot so that a second AttachRenderer throws. Rollback and
    /// Dispose release it.
    /// </summary>
    private int _rendererAttached;
    /// <summary>
    /// Lets subscribe and unsubscribe act only on a state change, so the handler is never added
    /// twice or removed when it was never added.
    /// </summary>
    private int _uiStoreSubscribed;

    // Internal test seam: invoked after the renderer slot is reserved but before the
    // `_uiStore.StateChanged` subscription is installed.
    internal Action TestSeamAfterReserveBeforeSubscribe;

    /// <summary>
    /// Orders AttachRenderer's phases, its rollback, and Dispose against each other.
    /// </summary>
    private readonly object _lifecycleGate = new();

    public TrayRenderCoordinator(ApplicationUiStateStore uiStore, Dispatcher dispatcher, TimeProvider timeProvider = null)
    {
        _uiStore = uiStore;
        _dispatcher = dispatcher;
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public ApplicationUiSnapshot CurrentUiSnapshot => _uiStore.Current;

    /// <summary>
    /// Works in two locked phases: it reserves the slot, then subscribes and renders. If anything
    /// fails, including ObjectDisposedException from a Dispose between the phases or an exception
    /// from the renderer itself, the catch unsubscribes, clears the renderer, frees the slot and
    /// rethrows. A later attach can then succeed unless the coordinator is disposed.
    /// </summary>
    public void AttachRenderer(Action<ApplicationUiSnapshot, DateTimeOffset> renderer)
    {
        lock (_lifecycleGate)
        {
            ThrowIfDisposedLocked();
            if (Interlocked.CompareExchange(ref _rendererAttached, 1, 0) != 0)
            {
                throw new InvalidOperationException("Renderer already attached.");
            }

            _renderer = renderer;
        }

        // Runs with no lock held, so a Dispose called here makes the second phase throw
        // ObjectDisposedException and triggers the rollback.
        TestSeamAfterReserveBeforeSubscribe?.Invoke();

        try
        {
            lock (_lifecycleGate)
            {
                ThrowIfDisposedLocked();
                SubscribeUiStoreLocked();
                ThrowIfDisposedLocked();
            }

            // Renders outside the lock: waiting on the dispatcher while holding it deadlocks with
            // a UI thread that waits for the lock, for example in Dispose.
            RenderCurrentSnapshotOnDispatcher();
        }
        catch
        {
            lock (_lifecycleGate)
            {
                RollbackAttachLocked();
            }

            throw;
        }
    }

    /// <summary>
    /// Takes no lock and can be called from any thread. Only the caller that flips _renderPending
    /// from 0 to 1 queues ProcessRenderQueue; other callers rely on that pending callback. The
    /// returned operation is discarded.
    /// </summary>
    public void RequestRender()
    {
        if (Volatile.Read(ref _disposed) != 0 || _renderer == null)
        {
            return;
        }

        if (Interlocked.CompareExchange(ref _renderPending, 1, 0) != 0)
        {
            return;
        }

        _ = _dispatcher.InvokeAsync(ProcessRenderQueue, DispatcherPriority.Normal);
    }

    /// <summary>
    /// Repeat calls are harmless because unsubscribing is guarded. A callback that is already
    /// queued still runs but returns at its disposed check.
    /// </summary>
    public void Dispose()
    {
        lock (_lifecycleGate)
        {
            Interlocked.Exchange(ref _disposed, 1);
            UnsubscribeUiStoreLocked();
            Interlocked.Exchange(ref _renderPending, 0);
            _renderer = null;
            Interlocked.Exchange(ref _rendererAttached, 0);
        }
    }

    private void OnUiStoreStateChanged(object sender, ApplicationUiSnapshot e) => RequestRender();

    private void SubscribeUiStoreLocked()
    {
        if (Interlocked.CompareExchange(ref _uiStoreSubscribed, 1, 0) != 0)
        {
            return;
        }

        _uiStore.StateChanged += OnUiStoreStateChanged;
    }

    private void UnsubscribeUiStoreLocked()
    {
        if (Interlocked.CompareExchange(ref _uiStoreSubscribed, 0, 1) != 1)
        {
            return;
        }

        _uiStore.StateChanged -= OnUiStoreStateChanged;
    }

    private void RollbackAttachLocked()
    {
        UnsubscribeUiStoreLocked();
        _renderer = null;
        Interlocked.Exchange(ref _rendererAttached, 0);
    }

    private void ThrowIfDisposedLocked()
    {
        if (Volatile.Read(ref _disposed) != 0)
        {
            throw new ObjectDisposedException(nameof(TrayRenderCoordinator));
        }
    }

    /// <summary>
    /// On the dispatcher thread the callback runs inline; from any other thread Invoke blocks until
    /// it has run. The callback checks the disposed flag again because Dispose may run while the
    /// caller waits. It reads the snapshot only at render time, so the latest state is drawn.
    /// </summary>
    private void RenderCurrentSnapshotOnDispatcher()
    {
        void RenderCallback()
        {
            if (Volatile.Read(ref _disposed) != 0 || _renderer == null)
            {
                return;
            }

            var snapshot = _uiStore.Current;
            var now = _timeProvider.GetUtcNow();
            _renderer(snapshot, now);
        }

        if (Volatile.Read(ref _disposed) != 0 || _renderer == null)
        {
            return;
        }

        if (_dispatcher.HasShutdownStarted)
        {
            // The dispatcher is in the process of shutting down; skip rather than block.
            return;
        }

        if (_dispatcher.CheckAccess())
        {
            RenderCallback();
            return;
        }

        _dispatcher.Invoke(RenderCallback);
    }

    /// <summary>
    /// Drains pending requests on the dispatcher. Each pass clears the flag and then renders, and
    /// the loop repeats while a request arrived during the render.
    /// </summary>
    private void ProcessRenderQueue()
    {
        if (Volatile.Read(ref _disposed) != 0 || _renderer == null)
        {
            Interlocked.Exchange(ref _renderPending, 0);
            return;
        }

        try
        {
            do
            {
                Interlocked.Exchange(ref _renderPending, 0);
                if (Volatile.Read(ref _disposed) != 0)
                {
                    return;
                }

                RenderCurrentSnapshotOnDispatcher();
            }
            while (Interlocked.CompareExchange(ref _renderPending, 0, 1) == 1);
        }
        finally
        {
            // Resetting in finally lets later requests queue again even if the renderer throws;
            // the exception still reaches the dispatcher.
            Interlocked.Exchange(ref _renderPending, 0);
        }
    }
}
