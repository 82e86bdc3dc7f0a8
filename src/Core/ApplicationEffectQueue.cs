/*
 * Runs application effects one at a time off the producers' threads. Effects run in enqueue order,
 * except coalesced UI snapshots, which are taken first. Enqueue works under a shared lock, and
 * TryStartRunnerLocked schedules at most one thread-pool loop. That loop pops work under the lock,
 * runs it outside the lock, and hands UI-thread kinds to the dispatcher synchronously.
 * StopAccepting or DrainForShutdown closes intake, and Dispose discards whatever is still queued.
 * In test mode no loop starts, and DrainForTests runs the work on the caller.
 */
using System.Windows.Threading;

namespace AlwaysAwake.App.Core;

public sealed class ApplicationEffectQueue : IDisposable
{
    private readonly object _gate = new();
    private readonly Dispatcher _uiDispatcher;
    private readonly Queue<ApplicationEffect> _pending = new();
    /// <summary>
    /// Holds at most one waiting effect per coalescible kind; a newer enqueue overwrites it, and
    /// both loops take from here before the FIFO.
    /// </summary>
    private readonly Dictionary<ApplicationEffectKind, ApplicationEffect> _latestCoalesce = [];
    private long _nextSequence = 1;
    /// <summary>
    /// Highest persistence mutation number accepted so far; persistence effects below it are
    /// treated as stale.
    /// </summary>
    private long _latestPersistenceMutationSequence;
    private bool _accepting = true;
    private bool _disposed;
    private bool _draining;
    /// <summary>
    /// 0 or 1, read and written only under _gate; it is 1 while a pool loop is scheduled or
    /// running, so a second loop never starts.
    /// </summary>
    private int _runnerActive;
    /// <summary>
    /// When true, no pool loop is started and UI kinds run on the calling thread, so tests drive
    /// execution through DrainForTests.
    /// </summary>
    private readonly bool _inlineUiEffects;

    public ApplicationEffectQueue(Dispatcher? uiDispatcher = null, bool inlineUiEffects = false)
    {
        _inlineUiEffects = inlineUiEffects;
        // Without an explicit dispatcher, the constructing thread's dispatcher is used, which is
        // the UI one only if built on that thread.
        _uiDispatcher = uiDispatcher ?? Dispatcher.CurrentDispatcher;
    }

    internal static ApplicationEffectQueue CreateForTests() => new(null, inlineUiEffects: true);

    internal void DrainForTests()
    {
        // Outside test mode the pool loop owns execution, so this call does nothing.
        if (!_inlineUiEffects)
        {
            return;
        }

        while (true)
        {
            ApplicationEffect? effect;
            lock (_gate)
            {
                if (_latestCoalesce.Count > 0)
                {
                    var key = _latestCoalesce.Keys.First();
                    effect = _latestCoalesce[key];
                    _latestCoalesce.Remove(key);
                }
                else if (_pending.Count > 0)
                {
                    effect = _pending.Dequeue();
                }
                else
                {
                    _runnerActive = 0;
                    break;
                }
            }

            // Unlike RunLoop, this path has no catch, so an exception from an effect reaches the
            // test caller.
            ExecuteEffect(effect);
        }
    }
    public bool IsDisposed
    {
        get
        {
            lock (_gate)
            {
                return _disposed;
            }
        }
    }

    public void Enqueue(ApplicationEffect effect)
    {
        lock (_gate)
        {
            // After Dispose or StopAccepting, new effects are silently dropped.
            if (_disposed || !_accepting)
            {
                return;
            }

            // Stamped under the lock, so numbers rise in enqueue order: three enqueues get 1, 2
            // and 3 whatever Sequence the caller set.
            effect = effect with { Sequence = _nextSequence++ };
            if (ApplicationEffectPolicy.IsPriority(effect.Kind))
            {
                // A fatal exit first strips pending UI effects and diagnostic logs, then joins the
                // FIFO behind the work that remains.
                CancelNonCriticalLocked();
                _pending.Enqueue(effect);
                TryStartRunnerLocked();
                return;
            }

            if (ApplicationEffectPolicy.IsLatestOnlyCoalesceAllowed(effect.Kind))
            {
                // Overwrites any snapshot not yet taken, so if A then B arrive before the runner
                // takes A, only B runs.
                _latestCoalesce[effect.Kind] = effect;
                TryStartRunnerLocked();
                return;
            }

            if (ApplicationEffectPolicy.IsSequenced(effect.Kind))
            {
                // With the mark at 7, an effect numbered 5 is discarded, while 7 or 8 is queued
                // and becomes the new mark.
                if (effect.MutationSequence < _latestPersistenceMutationSequence)
                {
                    return;
                }

                _latestPersistenceMutationSequence = effect.MutationSequence;
            }

            _pending.Enqueue(effect);
            TryStartRunnerLocked();
        }
    }

    public void NotifyPersistenceCleared(long mutationSequence)
    {
        lock (_gate)
        {
            // Only raises the mark, so later persistence effects numbered below the cleared value
            // are dropped.
            if (mutationSequence >= _latestPersistenceMutationSequence)
            {
                _latestPersistenceMutationSequence = mutationSequence;
            }
        }
    }

    /// <summary>Stop accepting new producer enqueues but keep queued work.</summary>
    public void StopAccepting()
    {
        lock (_gate)
        {
            _accepting = false;
        }
    }

    /// <summary>
    /// Stops new producer work, flushes queued effects, and keeps the runner draining
    /// until the queue is empty or <see cref="Dispose"/> is called.
    /// </summary>
    public void DrainForShutdown()
    {
        lock (_gate)
        {
            _accepting = false;
            _draining = true;
            // Moves waiting snapshots to the tail of the FIFO, behind work already pending.
            FlushCoalesceLocked();
            TryStartRunnerLocked();
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            _accepting = false;
            _disposed = true;
            // Queued work is discarded without running; a loop mid-effect finishes that effect,
            // then exits at its next check.
            _pending.Clear();
            _latestCoalesce.Clear();
        }
    }

    private void CancelNonCriticalLocked()
    {
        // Rebuilds the FIFO, keeping only kinds that are neither cancelable nor append-only, in
        // their original order.
        var retained = new Queue<ApplicationEffect>();
        while (_pending.Count > 0)
        {
            var effect = _pending.Dequeue();
            if (!ApplicationEffectPolicy.CanCancelOnDispose(effect.Kind)
                && !ApplicationEffectPolicy.IsAppendOnly(effect.Kind))
            {
                retained.Enqueue(effect);
            }
        }

        while (retained.Count > 0)
        {
            _pending.Enqueue(retained.Dequeue());
        }

        // ToList copies the keys so that removing entries does not break the enumeration.
        foreach (var key in _latestCoalesce.Keys.ToList())
        {
            if (ApplicationEffectPolicy.CanCancelOnDispose(key))
            {
                _latestCoalesce.Remove(key);
            }
        }
    }
    public bool IsDraining
    {
        get
        {
            lock (_gate)
            {
                return _draining;
            }
        }
    }

    private void FlushCoalesceLocked()
    {
        foreach (var key in _latestCoalesce.Keys.ToList())
        {
            var effect = _latestCoalesce[key];
            if (effect is not null)
            {
                _pending.Enqueue(effect);
            }

            _latestCoalesce.Remove(key);
        }
    }

    private void TryStartRunnerLocked()
    {
        if (_disposed || _runnerActive != 0)
        {
            return;
        }

        // An empty queue starts no loop; the next enqueue will start one.
        if (_latestCoalesce.Count == 0 && _pending.Count == 0)
        {
            return;
        }

        if (_inlineUiEffects)
        {
            return;
        }

        // Set under the lock before scheduling, so concurrent enqueues see a runner and do not
        // start another.
        _runnerActive = 1;
        ThreadPool.QueueUserWorkItem(_ => RunLoop());
    }

    private void RunLoop()
    {
        while (true)
        {
            ApplicationEffect? effect;
            lock (_gate)
            {
                // Disposal ends the loop even when work is left.
                if (_disposed)
                {
                    _runnerActive = 0;
                    break;
                }

                if (_latestCoalesce.Count > 0)
                {
                    var key = _latestCoalesce.Keys.First();
                    effect = _latestCoalesce[key];
                    _latestCoalesce.Remove(key);
                }
                else if (_pending.Count > 0)
                {
                    effect = _pending.Dequeue();
                }
                else
                {
                    // Cleared under the same lock that enqueuers hold, so an enqueue after this
                    // sees no runner and starts a fresh loop; no work is stranded.
                    _runnerActive = 0;
                    break;
                }
            }

            if (effect is not null)
            {
                try
                {
                    ExecuteEffect(effect);
                }
                catch (Exception)
                {
                    // A failing effect is dropped: thrown on the pool thread it would end the
                    // process, and leaving the loop here would stop every later effect.
                }
            }
        }
    }

    private void ExecuteEffect(ApplicationEffect effect)
    {
        // Checked again because Dispose may have run after this effect was taken from the queue.
        if (IsDisposed)
        {
            return;
        }

        if (ApplicationEffectPolicy.IsUiThreadEffect(effect.Kind))
        {
            if (_inlineUiEffects)
            {
                effect.Execute();
            }
            else if (_uiDispatcher.CheckAccess())
            {
                effect.Execute();
            }
            else
            {
                // Invoke blocks the pool thread until the UI thread has run the effect, so effects
                // still run strictly one at a time.
                _uiDispatcher.Invoke(effect.Execute);
            }
            return;
        }

        // Other kinds run directly on the pool thread, or on the caller in test mode.
        effect.Execute();
    }
}
