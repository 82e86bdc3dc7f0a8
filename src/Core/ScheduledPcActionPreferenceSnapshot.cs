/*
 * Holds a confirmed preference value with its read and mutation status.
 */
namespace AlwaysAwake.App.Core;

public sealed record ScheduledPcActionPreferenceSnapshot(
    bool? ConfirmedValue,
    PreferenceReadOutcome ReadOutcome,
    PreferenceMutationState MutationState,
    string? LastMutationErrorKey = null);
