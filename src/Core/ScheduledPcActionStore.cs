/*
 * Holds the current scheduled action snapshot and a generation counter behind one lock, so reads,
 * sets, clears and allocations never interleave. It starts at None.
 */
using AlwaysAwake.App.Domain;

namespace AlwaysAwake.App.Core;

public sealed class ScheduledPcActionStore
{
    private readonly object _gate = new();
    private ScheduledPcActionSnapshot _current = ScheduledPcActionSnapshot.None();
    private long _nextGeneration = 1;

    public ScheduledPcActionSnapshot Current
    {
        get
        {
            lock (_gate)
            {
                return _current;
            }
        }
    }

    public long AllocateGeneration()
    {
        lock (_gate)
        {
            // Returns the value, then increments it: the first call returns 1, the next 2.
            return _nextGeneration++;
        }
    }

    public void Set(ScheduledPcActionSnapshot snapshot)
    {
        lock (_gate)
        {
            _current = snapshot;
        }
    }

    public void Clear()
    {
        lock (_gate)
        {
            _current = ScheduledPcActionSnapshot.None();
        }
    }
}
