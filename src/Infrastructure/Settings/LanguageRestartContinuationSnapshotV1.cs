/*
 * Defines the version 1 shapes for state saved across a language restart: a root snapshot with
 * runtime mode, display and timer settings and an optional nested scheduled action, plus a read
 * result that pairs an outcome with the snapshot or failure details.
 */
using System.Text.Json;
using AlwaysAwake.App.Domain;

namespace AlwaysAwake.App.Infrastructure.Settings;

/// <summary>
/// Valid marks a usable nested part; the other members each name a distinct way it failed to read.
/// </summary>
public enum LanguageRestartNestedParseOutcome
{
    Valid,
    RootInvalid,
    Missing,
    UnsupportedVersion,
    EnumInvalid,
    GuidInvalid,
    VersionInvalid,
    WarningShownMissing,
}

/// <summary>Scheduled-action carrier nested in <see cref="LanguageRestartSnapshotV1" />.</summary>
public sealed record LanguageRestartScheduledActionV1(
    Guid ActionId,
    ScheduledPcActionType ActionType,
    ScheduledPcActionTriggerType TriggerType,
    DateTimeOffset DeadlineUtc,
    DateTimeOffset CreatedAtUtc,
    bool WarningShown);

/// <summary>Language-restart continuation snapshot file schema v1.</summary>
public sealed record LanguageRestartSnapshotV1(
    int Version,
    Guid RestartId,
    DateTimeOffset CreatedUtc,
    RuntimeMode Mode,
    bool KeepDisplay,
    TimerSelectionKind TimerSelection,
    DateTimeOffset? DeadlineUtc,
    LanguageRestartScheduledActionV1? ScheduledPcAction = null);

/// <summary>
/// Unless a caller sets them, Snapshot and InvalidReason are null and NestedParseOutcome is
/// RootInvalid.
/// </summary>
public sealed record LanguageRestartSnapshotReadResult(
    LanguageRestartSnapshotReadOutcome Outcome,
    LanguageRestartSnapshotV1? Snapshot = null,
    string? InvalidReason = null,
    LanguageRestartNestedParseOutcome NestedParseOutcome = LanguageRestartNestedParseOutcome.RootInvalid);
