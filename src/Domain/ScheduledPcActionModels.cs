/*
 * Declares fixed time spans for scheduled actions, together with an immutable snapshot of one
 * action in the None, Armed, Triggering, Missed or Error state. Each state has its own factory,
 * and all factories pass through a private constructor that checks only the ActionId and LastError
 * rules for that state. Changes are made by With methods that rebuild an Armed snapshot, or a
 * Triggering one in the case of WithGeneration, and any other state makes them throw
 * InvalidOperationException.
 */
namespace AlwaysAwake.App.Domain;

/// <summary>
/// Scheduled PC action constants: horizon from 1 min to 7 days,
/// warning lead time 1 min, missed grace period 15 s, 3-hour preset duration.
/// </summary>
public static class ScheduledPcActionConstants
{
    public static readonly TimeSpan MinHorizon = TimeSpan.FromMinutes(1);

    public static readonly TimeSpan MaxHorizon = TimeSpan.FromDays(7);

    public static readonly TimeSpan WarningLeadTime = TimeSpan.FromMinutes(1);

    public static readonly TimeSpan MissedGracePeriod = TimeSpan.FromSeconds(15);

    public static readonly TimeSpan PresetDuration3Hours = TimeSpan.FromHours(3);
}

/// <summary>
/// Immutable snapshot of a single scheduled PC action.
/// </summary>
public sealed class ScheduledPcActionSnapshot
{
    public ScheduledPcActionState State { get; }

    public Guid ActionId { get; }

    /// <summary>
    /// Callers supply this only for Armed and Triggering; None, Missed and Error always store 0.
    /// </summary>
    public long Generation { get; }

    public ScheduledPcActionType ActionType { get; }

    public ScheduledPcActionTriggerType TriggerType { get; }

    public DateTimeOffset DeadlineUtc { get; }

    public DateTimeOffset CreatedAtUtc { get; }

    public bool WarningShown { get; }

    public RuntimeErrorInfo? LastError { get; }

    /// <summary>
    /// Deadline, creation time and generation are not validated, so, for example, an Armed snapshot
    /// whose deadline is earlier than CreatedAtUtc is accepted.
    /// </summary>
    private ScheduledPcActionSnapshot(
        ScheduledPcActionState state,
        Guid actionId,
        long generation,
        ScheduledPcActionType actionType,
        ScheduledPcActionTriggerType triggerType,
        DateTimeOffset deadlineUtc,
        DateTimeOffset createdAtUtc,
        bool warningShown,
        RuntimeErrorInfo? lastError)
    {
        ValidateInvariants(state, actionId, actionType, triggerType, deadlineUtc, lastError);

        State = state;
        ActionId = actionId;
        Generation = generation;
        ActionType = actionType;
        TriggerType = triggerType;
        DeadlineUtc = deadlineUtc;
        CreatedAtUtc = createdAtUtc;
        WarningShown = warningShown;
        LastError = lastError;
    }

    /// <summary>
    /// Guid.Empty is exactly what validation demands for None. Shutdown, Independent and default
    /// timestamps only fill non-nullable fields, so State must be checked before those fields are
    /// read.
    /// </summary>
    public static ScheduledPcActionSnapshot None() =>
        new(
            ScheduledPcActionState.None,
            Guid.Empty,
            0,
            ScheduledPcActionType.Shutdown,
            ScheduledPcActionTriggerType.Independent,
            default,
            default,
            warningShown: false,
            lastError: null);

    public static ScheduledPcActionSnapshot Armed(
        Guid actionId,
        long generation,
        ScheduledPcActionType actionType,
        ScheduledPcActionTriggerType triggerType,
        DateTimeOffset deadlineUtc,
        DateTimeOffset createdAtUtc,
        bool warningShown = false) =>
        new(
            ScheduledPcActionState.Armed,
            actionId,
            generation,
            actionType,
            triggerType,
            deadlineUtc,
            createdAtUtc,
            warningShown,
            lastError: null);

    /// <summary>
    /// Only the id and generation survive. Action type, trigger type and timestamps are reset to
    /// Shutdown, Independent and default, so moving from Armed to Triggering loses them.
    /// </summary>
    public static ScheduledPcActionSnapshot Triggering(Guid actionId, long generation) =>
        new(
            ScheduledPcActionState.Triggering,
            actionId,
            generation,
            ScheduledPcActionType.Shutdown,
            ScheduledPcActionTriggerType.Independent,
            default,
            default,
            warningShown: false,
            lastError: null);

    /// <summary>
    /// Generation is reset to 0 and WarningShown to false, and no error is attached.
    /// </summary>
    public static ScheduledPcActionSnapshot Missed(
        Guid actionId,
        ScheduledPcActionType actionType,
        ScheduledPcActionTriggerType triggerType,
        DateTimeOffset deadlineUtc,
        DateTimeOffset createdAtUtc) =>
        new(
            ScheduledPcActionState.Missed,
            actionId,
            0,
            actionType,
            triggerType,
            deadlineUtc,
            createdAtUtc,
            warningShown: false,
            lastError: null);

    /// <summary>
    /// The parameter is non-nullable, but only ValidateInvariants rejects a null passed anyway, and
    /// it does so with ArgumentException.
    /// </summary>
    public static ScheduledPcActionSnapshot Error(
        Guid actionId,
        ScheduledPcActionType actionType,
        ScheduledPcActionTriggerType triggerType,
        DateTimeOffset deadlineUtc,
        DateTimeOffset createdAtUtc,
        RuntimeErrorInfo lastError) =>
        new(
            ScheduledPcActionState.Error,
            actionId,
            0,
            actionType,
            triggerType,
            deadlineUtc,
            createdAtUtc,
            warningShown: false,
            lastError);

    public ScheduledPcActionSnapshot WithWarningShown(bool warningShown)
    {
        if (State != ScheduledPcActionState.Armed)
            throw new InvalidOperationException("WarningShown applies only to ARMED state.");

        return Armed(ActionId, Generation, ActionType, TriggerType, DeadlineUtc, CreatedAtUtc, warningShown);
    }

    /// <summary>
    /// Changing the deadline also resets WarningShown to false, while id, generation and trigger
    /// type are kept.
    /// </summary>
    public ScheduledPcActionSnapshot WithDeadlineUtc(DateTimeOffset deadlineUtc)
    {
        if (State != ScheduledPcActionState.Armed)
            throw new InvalidOperationException("Deadline sync applies only to ARMED state.");

        return Armed(ActionId, Generation, ActionType, TriggerType, deadlineUtc, CreatedAtUtc, warningShown: false);
    }

    /// <summary>
    /// Trigger type and generation are replaced together, while WarningShown is carried over
    /// unchanged.
    /// </summary>
    public ScheduledPcActionSnapshot WithTriggerType(ScheduledPcActionTriggerType triggerType, long generation)
    {
        if (State != ScheduledPcActionState.Armed)
            throw new InvalidOperationException("TriggerType change applies only to ARMED state.");

        return Armed(ActionId, generation, ActionType, triggerType, DeadlineUtc, CreatedAtUtc, WarningShown);
    }

    /// <summary>
    /// For Triggering, the factory keeps only the id and the new generation. Nothing further is
    /// lost, because a Triggering snapshot already holds defaults for its other fields.
    /// </summary>
    public ScheduledPcActionSnapshot WithGeneration(long generation)
    {
        if (State != ScheduledPcActionState.Armed && State != ScheduledPcActionState.Triggering)
            throw new InvalidOperationException("Generation applies only to ARMED or TRIGGERING.");

        return State == ScheduledPcActionState.Triggering
            ? Triggering(ActionId, generation)
            : Armed(ActionId, generation, ActionType, TriggerType, DeadlineUtc, CreatedAtUtc, WarningShown);
    }

    private static void ValidateInvariants(
        ScheduledPcActionState state,
        Guid actionId,
        ScheduledPcActionType actionType,
        ScheduledPcActionTriggerType triggerType,
        DateTimeOffset deadlineUtc,
        RuntimeErrorInfo? lastError)
    {
        // Any value outside the five known states throws ArgumentOutOfRangeException.
        switch (state)
        {
            case ScheduledPcActionState.None:
                if (actionId != Guid.Empty)
                    throw new ArgumentException("NONE requires empty ActionId.", nameof(actionId));
                break;
            case ScheduledPcActionState.Armed:
                if (actionId == Guid.Empty)
                    throw new ArgumentException("ARMED requires ActionId.", nameof(actionId));
                break;
            case ScheduledPcActionState.Triggering:
                if (actionId == Guid.Empty)
                    throw new ArgumentException("TRIGGERING requires ActionId.", nameof(actionId));
                break;
            case ScheduledPcActionState.Missed:
            case ScheduledPcActionState.Error:
                if (actionId == Guid.Empty)
                    throw new ArgumentException($"{state} requires ActionId.", nameof(actionId));
                // Missed may have a null error; Error must have one.
                if (lastError is null && state == ScheduledPcActionState.Error)
                    throw new ArgumentException("ERROR requires LastError.", nameof(lastError));
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(state));
        }
    }
}
