namespace AlwaysAwake.App.Application.License;

/// <summary>
/// Owns the one-shot paid-lease expiry timer for LicenseRuntimeService. The
/// timer fires ONLY at the backend-issued ExpiresAtUtc deadline and asks for a
/// single proactive refresh within the final grace window; it never polls
/// during normal operation. The runtime service's state lock stays private:
/// this coordinator holds only its own small lock and reports back through
/// callbacks tagged with the arm generation so stale timer callbacks cannot
/// apply an expiry from before a refresh or suspend/resume replaced it.
/// </summary>
internal sealed class PaidLeaseDeadlineCoordinator : IDisposable
{
    /// <summary>
    /// The single proactive refresh is scheduled this long before expiry, e.g. expiry 12:00 gives a
    /// refresh at 11:55.
    /// </summary>
    private static readonly TimeSpan RefreshLead = TimeSpan.FromMinutes(5);

    private readonly object _gate = new();
    private readonly TimeProvider _timeProvider;
    private readonly Func<long, Task> _refresh;
    private readonly Action<long> _cutoff;

    private ITimer? _timer;
    private long _generation;
    private DateTimeOffset? _expiresAtUtc;
    /// <summary>
    /// Wall time plus a monotonic timestamp taken together at Arm, so a clock set backwards cannot
    /// extend the lease.
    /// </summary>
    private DateTimeOffset _wallAnchorUtc;
    private long _timestampAnchor;
    private bool _refreshAttempted;
    private bool _disposed;

    public PaidLeaseDeadlineCoordinator(TimeProvider timeProvider, Func<long, Task> refresh, Action<long> cutoff)
    {
        _timeProvider = timeProvider;
        _refresh = refresh;
        _cutoff = cutoff;
    }

    /// <summary>
    /// Arms (or re-arms) the deadline. Returns the generation that the caller
    /// must embed in its runtime state; Cancel or a later Arm advances it so
    /// prior hydrated bytes stop authorizing once cleanup has happened.
    /// </summary>
    public long Arm(DateTimeOffset expiresAtUtc)
    {
        lock (_gate)
        {
            ThrowIfDisposed();
            // Bumped before the timer is created so the new timer's state tag matches and every
            // older timer's tag goes stale.
            _generation++;
            _timer?.Dispose();
            _expiresAtUtc = expiresAtUtc;
            _wallAnchorUtc = _timeProvider.GetUtcNow();
            _timestampAnchor = _timeProvider.GetTimestamp();
            _refreshAttempted = false;
            // Created with infinite due time and started only by ScheduleNextLocked, once expiry
            // and anchors are set.
            _timer = _timeProvider.CreateTimer(OnTimer, _generation, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            ScheduleNextLocked();
            return _generation;
        }
    }

    /// <summary>
    /// Cancels the deadline (check clears or no deadline exists) and advances
    /// the generation. Returns the new generation for the runtime state.
    /// </summary>
    public long Cancel()
    {
        lock (_gate)
        {
            _generation++;
            _expiresAtUtc = null;
            _refreshAttempted = false;
            _timer?.Dispose();
            _timer = null;
            return _generation;
        }
    }

    /// <summary>
    /// Synchronous monotonic-clock cutoff check for the engine gate. Returns
    /// false when the lease has already expired; in that case it clears the
    /// deadline, stops the timer and invokes the cutoff callback itself as a
    /// guard against timer lateness.
    /// </summary>
    public bool ValidateNow()
    {
        // The cutoff callback runs after the lock is released so it can call back into this
        // coordinator.
        long cutoffGeneration;
        lock (_gate)
        {
            if (_expiresAtUtc is null || EffectiveNowLocked() < _expiresAtUtc.Value)
            {
                return true;
            }

            cutoffGeneration = ExpireLocked();
        }

        _cutoff(cutoffGeneration);
        return false;
    }

    private void OnTimer(object? state)
    {
        long armedGeneration;
        bool expired;
        bool refresh;
        lock (_gate)
        {
            // A disposed, cancelled or re-armed coordinator ignores callbacks from an earlier
            // timer.
            if (_disposed || _expiresAtUtc is null || state is not long tag || tag != _generation)
            {
                return;
            }

            armedGeneration = tag;
            expired = EffectiveNowLocked() >= _expiresAtUtc.Value;
            // Refresh runs at most once per Arm; the second firing at the deadline only expires.
            refresh = !expired && !_refreshAttempted;
            if (expired)
            {
                ExpireLocked();
            }
            else
            {
                _refreshAttempted = true;
                ScheduleNextLocked();
            }
        }

        if (expired)
        {
            _cutoff(armedGeneration);
        }
        else if (refresh)
        {
            // The refresh task is not awaited, so a slow refresh never holds the timer thread or
            // the gate.
            _ = _refresh(armedGeneration);
        }
    }

    private long ExpireLocked()
    {
        // Returns the current generation without advancing it, so the cutoff callback can still
        // match runtime state armed under it.
        var generation = _generation;
        _expiresAtUtc = null;
        _timer?.Dispose();
        _timer = null;
        return generation;
    }

    private void ScheduleNextLocked()
    {
        var now = EffectiveNowLocked();
        var target = _refreshAttempted
            ? _expiresAtUtc!.Value
            : _expiresAtUtc!.Value - RefreshLead;
        // A target already in the past fires immediately instead of passing a negative delay.
        var delay = target <= now ? TimeSpan.Zero : target - now;
        _timer!.Change(delay, Timeout.InfiniteTimeSpan);
    }

    private DateTimeOffset EffectiveNowLocked()
    {
        var utc = _timeProvider.GetUtcNow();
        var monotonic = _wallAnchorUtc + _timeProvider.GetElapsedTime(_timestampAnchor);
        // Takes the later of wall time and anchor plus elapsed time, e.g. wall clock moved back an
        // hour still yields anchor plus real elapsed.
        return utc >= monotonic ? utc : monotonic;
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            // Advancing on dispose makes any timer callback already queued fail the generation
            // check.
            _generation++;
            _expiresAtUtc = null;
            _timer?.Dispose();
            _timer = null;
        }
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
    }
}
