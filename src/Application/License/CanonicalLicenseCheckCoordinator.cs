/*
 * Runs a caller-supplied license check on one shared background loop, so concurrent RunAsync calls
 * wait on the same task instead of starting parallel checks. BumpInputEpoch marks the inputs as
 * changed, and the loop repeats until a finished check started from at least the required epoch. A
 * force-fresh request that arrives during a check schedules one more pass. Each check receives the
 * shutdown token, which Dispose cancels.
 */
namespace AlwaysAwake.App.Application.License;

/// <summary>
/// Serializes canonical physical resolver checks without collapsing force-fresh
/// requests into ordinary freshness for work that was still in flight.
/// </summary>
internal sealed class CanonicalLicenseCheckCoordinator : IDisposable
{
    private readonly object _gate = new();
    private readonly CancellationTokenSource _shutdown = new();

    private long _inputEpoch;
    private long _requestGeneration;
    /// <summary>
    /// The lowest input epoch that a finished check must have started from before the loop may
    /// stop.
    /// </summary>
    private long _requiredEpoch;
    private long _activeEpoch = -1;
    private Task? _worker;
    /// <summary>
    /// Set when a force-fresh call arrives while a check is running, because that check may have
    /// read old data even when the epoch is unchanged.
    /// </summary>
    private bool _freshRequiredAfterActive;
    private LicenseCheckOrigin _latestOrigin;
    private bool _disposed;

    public long InputEpoch { get { lock (_gate) { return _inputEpoch; } } }

    public long BumpInputEpoch()
    {
        lock (_gate)
        {
            ThrowIfDisposed();
            _inputEpoch++;
            _requiredEpoch = Math.Max(_requiredEpoch, _inputEpoch);
            return _inputEpoch;
        }
    }

    public bool IsCurrent(CanonicalCheckExecutionContext context)
    {
        lock (_gate) return !_disposed && context.InputEpoch == _inputEpoch;
    }

    public async Task RunAsync(Func<CanonicalCheckExecutionContext, Task> physicalCheck, bool forceFresh, LicenseCheckOrigin origin, CancellationToken callerCancellationToken)
    {
        Task worker;
        lock (_gate)
        {
            ThrowIfDisposed();
            _latestOrigin = origin;
            if (_worker is { IsCompleted: true }) _worker = null;
            if (forceFresh && _worker is not null) _freshRequiredAfterActive = true;
            if (forceFresh) _requiredEpoch = Math.Max(_requiredEpoch, _inputEpoch);
            worker = _worker ??= WorkerLoopAsync(physicalCheck);
        }

        // Caller cancellation only ends this wait; the shared worker keeps running for the other
        // callers.
        await worker.WaitAsync(callerCancellationToken).ConfigureAwait(false);
    }

    private async Task WorkerLoopAsync(Func<CanonicalCheckExecutionContext, Task> physicalCheck)
    {
        try
        {
            while (true)
            {
                CanonicalCheckExecutionContext context;
                lock (_gate)
                {
                    if (_disposed) { _worker = null; return; }
                    _activeEpoch = _inputEpoch;
                    context = new CanonicalCheckExecutionContext(++_requestGeneration, _activeEpoch, _shutdown.Token, _latestOrigin);
                }

                await physicalCheck(context).ConfigureAwait(false);

                lock (_gate)
                {
                    if (_disposed) { _worker = null; return; }
                    if (_freshRequiredAfterActive) { _freshRequiredAfterActive = false; continue; }
                    // Example: a check starts at epoch 3 and a bump during it raises the required
                    // epoch to 4. Because 4 > 3, the loop runs again at epoch 4 and then stops.
                    if (_requiredEpoch <= context.InputEpoch) { _requiredEpoch = context.InputEpoch; _worker = null; return; }
                }
            }
        }
        finally { lock (_gate) { _activeEpoch = -1; _worker = null; } }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            _shutdown.Cancel();
        }
        _shutdown.Dispose();
    }

    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(_disposed, this);
}
