using System;
using System.Threading;

namespace AlwaysAwake.App.Presentation.Tray;

/// <summary>
/// Owns the tray tooltip <see cref="ITimer"/>, schedules it from a timer
/// deadline, and fires a re-render request when the timer elapses. Disposing the
/// scheduler prevents any further renders.
/// </summary>
public sealed class TrayTooltipScheduler : IDisposable
{
    private readonly Action _requestRender;
    private readonly TimeProvider _timeProvider;
    private readonly object _timerLock = new();
    private ITimer _timer;
    private long _generation;
    private int _disposed;

    public TrayTooltipScheduler(Action requestRender, TimeProvider timeProvider = null)
    {
        _requestRender = requestRender;
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    /// <summary>
    /// Counts only timers created successfully.
    /// </summary>
    public int ScheduleCount { get; private set; }

    /// <summary>
    /// Re-synchronizes the tooltip scheduler against <paramref name="deadlineUtc"/>.
    /// Cancels any pending timer when the deadline has elapsed or is null; otherwise
    /// schedules a one-shot timer using <see cref="TrayTooltipSchedule.ComputeNextDelay(TimeSpan, bool)"/>.
    /// </summary>
    public void Synchronize(DateTimeOffset? deadlineUtc, DateTimeOffset now, bool isMenuOpen = false)
    {
        if (Volatile.Read(ref _disposed) != 0)
        {
            return;
        }

        lock (_timerLock)
        {
            if (Volatile.Read(ref _disposed) != 0)
            {
                return;
            }

            // Any earlier timer is dropped and the generation bumped, so a callback already in
            // flight sees a stale generation and does nothing.
            DisposeTimerLocked();
            _ = Interlocked.Increment(ref _generation);

            if (deadlineUtc == null)
            {
                return;
            }

            var remaining = deadlineUtc.Value - now;
            if (remaining <= TimeSpan.Zero)
            {
                return;
            }

            var delay = TrayTooltipSchedule.ComputeNextDelay(remaining, isMenuOpen);
            if (delay == null)
            {
                return;
            }

            // Captured inside the lock so the tick can tell whether a newer Synchronize or Dispose
            // has replaced this timer.
            var generation = Volatile.Read(ref _generation);
            try
            {
                _timer = _timeProvider.CreateTimer(
                    _ => OnTick(generation),
                    null,
                    delay.Value,
                    System.Threading.Timeout.InfiniteTimeSpan);
                ScheduleCount++;
            }
            catch
            {
                // Never let timer scheduling crash the tray.
            }
        }
    }

    public void Dispose()
    {
        // Exchange makes Dispose idempotent and sets the flag before taking the lock, so ticks
        // start bailing out at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        lock (_timerLock)
        {
            DisposeTimerLocked();
            _ = Interlocked.Increment(ref _generation);
        }
    }

    private void OnTick(long generation)
    {
        if (Volatile.Read(ref _disposed) != 0)
        {
            return;
        }

        if (Volatile.Read(ref _generation) != generation)
        {
            return;
        }

        // Called outside the lock so the render, which may call Synchronize, cannot deadlock
        // against _timerLock.
        _requestRender();

        // Drop the spent timer so a fresh schedule can replace it.
        lock (_timerLock)
        {
            if (Volatile.Read(ref _disposed) != 0)
            {
                return;
            }

            // A Synchronize during the render may already have installed a new timer; that one
            // must not be disposed.
            if (Volatile.Read(ref _generation) != generation)
            {
                return;
            }

            DisposeTimerLocked();
        }
    }

    private void DisposeTimerLocked()
    {
        _timer?.Dispose();
        _timer = null;
    }
}
