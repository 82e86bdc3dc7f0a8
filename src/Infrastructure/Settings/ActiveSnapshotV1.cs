/*
 * Immutable versioned snapshot of runtime mode, display flag, timer selection and optional UTC
 * deadline.
 */
using AlwaysAwake.App.Domain;

namespace AlwaysAwake.App.Infrastructure.Settings;

public sealed record ActiveSnapshotV1(
    int Version,
    RuntimeMode Mode,
    bool KeepDisplay,
    TimerSelectionKind Selection,
    DateTimeOffset? DeadlineUtc);
