/*
 * Computes the next ScheduledPcActionSnapshot for each lifecycle step: arm, replace, trigger,
 * miss, error or none. It holds no state. Every method returns a snapshot built by a factory and
 * leaves storing it to the caller.
 */
using AlwaysAwake.App.Domain;

namespace AlwaysAwake.App.Core;

public sealed class ScheduledPcActionController
{
    public ScheduledPcActionSnapshot TransitionToTriggering(ScheduledPcActionSnapshot current)
    {
        // A triggering snapshot keeps only the action id and generation.
        return ScheduledPcActionSnapshot.Triggering(current.ActionId, current.Generation);
    }

    public ScheduledPcActionSnapshot TransitionToNone()
    {
        return ScheduledPcActionSnapshot.None();
    }

    /// <summary>
    /// Copies the armed action's id, type, trigger, deadline and creation time into a missed
    /// snapshot, without the generation.
    /// </summary>
    public ScheduledPcActionSnapshot TransitionToMissed(ScheduledPcActionSnapshot armed)
    {
        return ScheduledPcActionSnapshot.Missed(
            armed.ActionId,
            armed.ActionType,
            armed.TriggerType,
            armed.DeadlineUtc,
            armed.CreatedAtUtc);
    }

    /// <summary>
    /// Keeps the source's identity and timing fields and attaches the runtime error.
    /// </summary>
    public ScheduledPcActionSnapshot TransitionToError(ScheduledPcActionSnapshot source, RuntimeErrorInfo error)
    {
        return ScheduledPcActionSnapshot.Error(
            source.ActionId,
            source.ActionType,
            source.TriggerType,
            source.DeadlineUtc,
            source.CreatedAtUtc,
            error);
    }

    public ScheduledPcActionSnapshot Arm(
        ScheduledPcActionType actionType,
        ScheduledPcActionTriggerType triggerType,
        DateTimeOffset deadlineUtc,
        DateTimeOffset createdAtUtc,
        long generation)
    {
        // Each arm gets a fresh Guid. The generation comes from the caller.
        return ScheduledPcActionSnapshot.Armed(
            Guid.NewGuid(),
            generation,
            actionType,
            triggerType,
            deadlineUtc,
            createdAtUtc);
    }

    public ScheduledPcActionSnapshot Replace(
        ScheduledPcActionSnapshot current,
        ScheduledPcActionType actionType,
        ScheduledPcActionTriggerType triggerType,
        DateTimeOffset deadlineUtc,
        DateTimeOffset createdAtUtc,
        long generation)
    {
        // Builds a new armed snapshot with a new Guid, just as Arm does. No fields are taken from
        // current.
        return ScheduledPcActionSnapshot.Armed(
            Guid.NewGuid(),
            generation,
            actionType,
            triggerType,
            deadlineUtc,
            createdAtUtc);
    }
}
