/*
 * Manages a single one-shot deadline timer and runs its expiry callback at most once. Each
 * TrySchedule creates an unarmed timer, then, under _timerLock, arms it for the remaining time and
 * replaces the current registration, disposing the old one. A firing runs its callback only if its
 * registration is still current and not yet consumed. Cancel and Dispose mark the current
 * registration consumed and dispose its timer.
 */
namespace AlwaysAwake.App.Timing;

public sealed class TimerCoordinator : ITimerCoordinator
{
    private readonly TimeProvider _timeProvider;
    private readonly object _timerLock = new();

    private long _nextToken = 1;
    private TimerRegistration? _currentRegistration;
    private bool _disposed;

    public TimerCoordinator(TimeProvider timeProvider)
    {
        _timeProvider = timeProvider;
    }

    public TimerCoordinator() : this(TimeProvider.System)
    {
    }

    public bool TrySchedule(DateTimeOffset deadlineUtc, Action onExpired)
    {
        // Throws once disposed; a disposal that happens after this check is caught by the locked
        // check below, which returns false.
        ObjectDisposedException.ThrowIf(_disposed, this);

        var registration = new TimerRegistration(Interlocked.Increment(ref _nextToken), onExpired);
        ITimer timer;
        try
        {
            // The infinite due time keeps the timer silent until it is stored on the registration
            // and armed by Change.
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
            if (_disposed)
            {
                timer.Dispose();
                return false;
            }

            // A deadline at or before now, or a failed Change, disposes the new timer and returns
            // false, leaving the current registration in place.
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

            var old = _currentRegistration;
            _currentRegistration = registration;
            InvalidateAndDisposeLocked(old);
        }

        return true;
    }

    public void Cancel()
    {
        // Unlocked fast path; the check is repeated under the lock.
        if (_disposed)
        {
            return;
        }

        lock (_timerLock)
        {
            if (_disposed)
            {
                return;
            }

            InvalidateAndDisposeLocked(_currentRegistration);
            _currentRegistration = null;
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        lock (_timerLock)
        {
            if (_disposed)
            {
                return;
            }

            InvalidateAndDisposeLocked(_currentRegistration);
            _currentRegistration = null;
            _disposed = true;
        }
    }

    private void OnTimerFired(TimerRegistration registration)
    {
        Action? callback = null;
        lock (_timerLock)
        {
            if (_disposed)
            {
                return;
            }

            if (_currentRegistration != registration)
            {
                return;
            }

            // Consumed stops a second run for the same registration and also stops a timer whose
            // registration was invalidated.
            if (registration.Consumed)
            {
                return;
            }

            registration.Consumed = true;
            callback = registration.OnExpired;
        }

        // Invoked after the lock is released, so other threads are not blocked while the callback
        // runs.
        callback?.Invoke();
    }

    private void InvalidateAndDisposeLocked(TimerRegistration? registration)
    {
        if (registration is null)
        {
            return;
        }

        // Consumed is set so any later firing for this registration is ignored; Timer is cleared
        // so the same timer is not disposed again.
        registration.Consumed = true;
        registration.Timer?.Dispose();
        registration.Timer = null;
    }

    private sealed class TimerRegistration
    {
        public TimerRegistration(long token, Action onExpired)
        {
            Token = token;
            OnExpired = onExpired;
        }

        public long Token { get; }
        public Action OnExpired { get; }
        public ITimer? Timer { get; set; }
        public bool Consumed { get; set; }
    }
}
