/*
 * Schedules a callback for a UTC deadline with a success flag, can cancel, and is disposable.
 */
using System;

namespace AlwaysAwake.App.Timing;

public interface ITimerCoordinator : IDisposable
{
    bool TrySchedule(DateTimeOffset deadlineUtc, Action onExpired);

    void Cancel();
}
