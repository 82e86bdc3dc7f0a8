/*
 * Keeps at most one armed one-shot timer for a scheduled PC action and one for its warning, each
 * in its own slot. Scheduling creates an unarmed timer through the TimeProvider, then, under
 * _timerLock, arms it for the time left and swaps it into the slot, disposing the previous
 * registration. A fired timer runs its callback only if its registration still occupies a slot, so
 * replaced or cancelled timers stay silent. Pausing refuses new registrations without touching
 * armed ones.
 */
namespace AlwaysAwake.App.Timing;

public sealed class ScheduledPcActionTimerCoordinator : IDisposable
{
    private readonly TimeProvider _timeProvider;
    private readonly object _timerLock = new();

    /// <summary>
    /// Pairs a callback with the timer that fires it; a firing is matched to a slot by object
    /// reference.
    /// </summary>
    private sealed class TimerRegistration
    {
        public TimerRegistration(long token, Action callback)
        {
            Token = token;
            Callback = callback;
        }

        public long Token { get; }
        public Action Callback { get; }
        public ITimer? Timer { get; set; }
        private int _invalid;

        public void Invalidate() => Interlocked.Exchange(ref _invalid, 1);
    }

    private long _nextToken = 1;
    private TimerRegistration? _actionRegistration;
    private TimerRegistration? _warningRegistration;
    private bool _disposed;
    private bool _registrationsPaused;

    public ScheduledPcActionTimerCoordinator(TimeProvider timeProvider)
    {
        _timeProvider = timeProvider;
    }

    public ScheduledPcActionTimerCoordinator() : this(TimeProvider.System)
    {
    }

    public void PauseRegistrations()
    {
        lock (_timerLock)
        {
            _registrationsPaused = true;
        }
    }

    public void ResumeRegistrations()
    {
        lock (_timerLock)
        {
            _registrationsPaused = false;
        }
    }

    public bool TryScheduleActionDue(DateTimeOffset deadlineUtc, Action<Guid, long, DateTimeOffset> callback, Guid actionId, long generation)
    {
        // The closure captures the action id, generation and deadline, so the receiver can tell
        // which schedule fired.
        return TrySchedule(deadlineUtc, () => callback(actionId, generation, deadlineUtc), isWarning: false);
    }

    public bool TryScheduleWarningDue(DateTimeOffset warningUtc, Action<Guid, long, DateTimeOffset> callback, Guid actionId, long generation)
    {
        return TrySchedule(warningUtc, () => callback(actionId, generation, warningUtc), isWarning: true);
    }

    public void CancelAll()
    {
        lock (_timerLock)
        {
            InvalidateAndDisposeLocked(_actionRegistration);
            _actionRegistration = null;
            InvalidateAndDisposeLocked(_warningRegistration);
            _warningRegistration = null;
        }
    }

    /// <summary>
    /// Leaves the action timer armed.
    /// </summary>
    public void CancelWarning()
    {
        lock (_timerLock)
        {
            InvalidateAndDisposeLocked(_warningRegistration);
            _warningRegistration = null;
        }
    }

    /// <summary>
    /// Repeat calls return early. After disposal, TrySchedule throws ObjectDisposedException and
    /// pending firings return without running a callback.
    /// </summary>
    public void Dispose()
    {
        lock (_timerLock)
        {
            if (_disposed)
            {
                return;
            }

            InvalidateAndDisposeLocked(_actionRegistration);
            InvalidateAndDisposeLocked(_warningRegistration);
            _actionRegistration = null;
            _warningRegistration = null;
            _disposed = true;
        }
    }

    private bool TrySchedule(DateTimeOffset deadlineUtc, Action onFired, bool isWarning)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        var registration = new TimerRegistration(Interlocked.Increment(ref _nextToken), onFired);
        ITimer timer;
        try
        {
            // Created with an infinite due time so the timer cannot fire before registration.Timer
            // is set and the slot swap is done; only the Change call below arms it.
            timer = _timeProvider.CreateTimer(
                _ => OnTimerFired(registration),
                state: null,
                dueTime: Timeout.InfiniteTimeSpan,
                period: Timeout.InfiniteTimeSpan);
            registration.Timer = timer;
        }
        catch
        {
            return false;
        }

        lock (_timerLock)
        {
            // Every refusal below disposes the new timer and returns false, leaving the current
            // slot and its armed timer untouched.
            if (_disposed || _registrationsPaused)
            {
                timer.Dispose();
                return false;
            }

            // Time left is measured with the same provider: a deadline 30 seconds ahead arms
            // Change(30 s, infinite), while a deadline at or before now is refused.
            var remaining = deadlineUtc - _timeProvider.GetUtcNow();
            if (remaining <= TimeSpan.Zero)
            {
                timer.Dispose();
                return false;
            }

            try
            {
                if (!timer.Change(remaining, Timeout.InfiniteTimeSpan))
                {
                    timer.Dispose();
                    return false;
                }
            }
            catch
            {
                timer.Dispose();
                return false;
            }

            if (isWarning)
            {
                var old = _warningRegistration;
                _warningRegistration = registration;
                InvalidateAndDisposeLocked(old);
            }
            else
            {
                var old = _actionRegistration;
                _actionRegistration = registration;
                InvalidateAndDisposeLocked(old);
            }
        }

        return true;
    }

    private void OnTimerFired(TimerRegistration registration)
    {
        Action? callback;
        lock (_timerLock)
        {
            if (_disposed)
            {
                return;
            }

            // Firing does not clear the slot, so the registration stays there until it is replaced
            // or cancelled.
            if (_actionRegistration != registration && _warningRegistration != registration)
            {
                return;
            }

            callback = registration.Callback;
        }

        // The callback runs after the lock is released, so other threads can schedule or cancel
        // while it runs.
        callback?.Invoke();
    }

    private static void InvalidateAndDisposeLocked(TimerRegistration? registration)
    {
        if (registration is null)
        {
            return;
        }

        registration.Invalidate();
        registration.Timer?.Dispose();
    }
}
