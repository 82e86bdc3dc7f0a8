/*
 * One deferred piece of work for the effect queue: the queue stamps Sequence on entry, and Kind
 * decides how the effect is coalesced, ordered, threaded or dropped.
 */
using AlwaysAwake.App.Domain;

namespace AlwaysAwake.App.Core;

public sealed record ApplicationEffect
{
    public long Sequence { get; init; }

    public ApplicationEffectKind Kind { get; init; }

    public Guid? ActionId { get; init; }

    /// <summary>
    /// Compared only for persistence kinds; an effect whose value is below the highest one accepted
    /// is dropped.
    /// </summary>
    public long MutationSequence { get; init; }

    public Action Execute { get; init; } = static () => { };

    public ApplicationUiSnapshot? UiSnapshot { get; init; }

    public RuntimeState? AntiSleepState { get; init; }

    public string? LogEvent { get; init; }

    public string? LogDetails { get; init; }

    public ConfirmDialogRequest? ConfirmRequest { get; init; }

    public string? BalloonTitleKey { get; init; }

    public string? BalloonBodyKey { get; init; }
}

public sealed record ConfirmDialogRequest(
    Guid ConfirmationId,
    Guid ExpectedActionId,
    ConfirmDialogKind Kind,
    string TextKey,
    ScheduledPcActionType? ActionType = null,
    string[]? FormatArguments = null);
