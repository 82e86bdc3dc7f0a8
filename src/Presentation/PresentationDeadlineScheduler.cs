/*
 * Watches the UI state store and the visibility flags, and keeps a single one-shot timer that
 * calls the render callback when a countdown label next needs redrawing. State events, visibility
 * events and each timer tick call Reschedule under the lock. Reschedule drops the old timer and
 * arms a new one for the time ResolveNextTick returns. While the tray menu or settings is shown
 * and a PC action is armed, ticks come every second. Otherwise a tick comes only just after the
 * nearer future deadline passes. Dispose unsubscribes and stops further ticks.
 */
using AlwaysAwake.App.Core;
using AlwaysAwake.App.Domain;

namespace AlwaysAwake.App.Presentation;

/// <summary>
/// Keeps UI-only countdown labels repainting while the AntiSleep or PC action deadline is unchanged.
/// </summary>
public sealed class PresentationDeadlineScheduler : IDisposable
{
    private readonly ApplicationUiStateStore _uiStore;
    private readonly TimeProvider _timeProvider;
    private readonly Action _requestRender;
    private readonly PresentationVisibilityState _visibilityState;
    /// <summary>
    /// Timer ticks reschedule on a pool thread while state and visibility events do so on the UI
    /// thread, so those calls and Dispose take this lock around the timer and deadlines.
    /// </summary>
    private readonly object _gate = new();
    private ITimer? _timer;
    private DateTimeOffset? _antiSleepDeadline;
    private DateTimeOffset? _scheduledDeadline;
    private bool _disposed;

    public PresentationDeadlineScheduler(
        ApplicationUiStateStore uiStore,
        Action requestRender,
        PresentationVisibilityState visibilityState,
        TimeProvider? timeProvider = null)
    {
        _uiStore = uiStore;
        _requestRender = requestRender;
        _visibilityState = visibilityState;
        _timeProvider = timeProvider ?? TimeProvider.System;
        _uiStore.StateChanged += OnStateChanged;
        _visibilityState.Changed += OnVisibilityChanged;
        // Primes the deadlines from the current snapshot. Both fields start null, so any non-null
        // deadline arms a timer before any event arrives.
        Synchronize(_uiStore.Current);
    }

    private void OnVisibilityChanged()
    {
        // After Dispose, visibility events neither reschedule nor render.
        if (_disposed)
        {
            return;
        }

        lock (_gate)
        {
            Reschedule();
        }

        _requestRender();
    }

    private void OnStateChanged(object? sender, ApplicationUiSnapshot snapshot)
    {
        lock (_gate)
        {
            Synchronize(snapshot);
        }

        // Render is requested even when Synchronize found the deadlines unchanged.
        _requestRender();
    }

    private void Synchronize(ApplicationUiSnapshot snapshot)
    {
        if (_disposed)
        {
            return;
        }

        var antiSleepDeadline = snapshot.AntiSleepRuntimeState.TimerDeadlineUtc;
        // Only an Armed PC action contributes a deadline, and any other state counts as none, so
        // disarming clears it.
        DateTimeOffset? scheduledDeadline = snapshot.ScheduledPcAction.State == ScheduledPcActionState.Armed
            ? snapshot.ScheduledPcAction.DeadlineUtc
            : null;

        // Unchanged deadlines keep the running timer, so repeated snapshots do not restart its
        // countdown.
        if (_antiSleepDeadline == antiSleepDeadline && _scheduledDeadline == scheduledDeadline)
        {
            return;
        }

        _antiSleepDeadline = antiSleepDeadline;
        _scheduledDeadline = scheduledDeadline;
        Reschedule();
    }

    private void Reschedule()
    {
        // Disposing first means only the newest timer can fire. When there is no next tick, no
        // timer remains at all.
        _timer?.Dispose();
        _timer = null;

        var now = _timeProvider.GetUtcNow();
        var nextTick = ResolveNextTick(now);
        if (nextTick is null)
        {
            return;
        }

        var delay = nextTick.Value - now;
        if (delay <= TimeSpan.Zero)
        {
            delay = TimeSpan.FromMilliseconds(1);
        }

        _timer = _timeProvider.CreateTimer(
            _ => OnTick(),
            state: null,
            dueTime: delay,
            period: Timeout.InfiniteTimeSpan);
    }

    private DateTimeOffset? ResolveNextTick(DateTimeOffset now)
    {
        if (_visibilityState.IsPresentationActive
            && _scheduledDeadline is { } scheduled
            && scheduled > now)
        {
            // Visible with an armed future PC action, so it ticks every second. For example,
            // 10:00:00 schedules 10:00:01.
            return now.AddSeconds(1);
        }

        DateTimeOffset? nextDeadline = null;

        if (_antiSleepDeadline is { } antiSleep && antiSleep > now)
        {
            nextDeadline = antiSleep;
        }

        if (_scheduledDeadline is { } pcAction && pcAction > now)
        {
            // Keeps the earlier of the two future deadlines. With anti-sleep at 10:05 and the PC
            // action at 10:03, 10:03 wins.
            nextDeadline = nextDeadline is not null && pcAction < nextDeadline.Value
                ? pcAction
                : nextDeadline ?? pcAction;
        }

        if (nextDeadline is null)
        {
            return null;
        }

        // One second past the deadline, so the render at that tick sees the deadline as already
        // passed.
        return nextDeadline.Value.AddSeconds(1);
    }

    private void OnTick()
    {
        if (_disposed)
        {
            return;
        }

        // Renders first, then computes the next tick from the clock read inside Reschedule.
        _requestRender();
        lock (_gate)
        {
            Reschedule();
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _uiStore.StateChanged -= OnStateChanged;
        _visibilityState.Changed -= OnVisibilityChanged;
        lock (_gate)
        {
            _timer?.Dispose();
            _timer = null;
            _disposed = true;
        }
    }
}
