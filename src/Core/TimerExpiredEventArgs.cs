/*
 * Event data for an expired timer, carrying a generation and UTC deadline set once in the
 * constructor.
 */
namespace AlwaysAwake.App.Core;

public sealed class TimerExpiredEventArgs : EventArgs
{
    public TimerExpiredEventArgs(long generation, DateTimeOffset deadlineUtc)
    {
        Generation = generation;
        DeadlineUtc = deadlineUtc;
    }

    public long Generation { get; }

    public DateTimeOffset DeadlineUtc { get; }
}
