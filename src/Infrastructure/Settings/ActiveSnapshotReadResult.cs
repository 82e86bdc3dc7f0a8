using System.Text.Json;
using System.Text.Json.Nodes;

namespace AlwaysAwake.App.Infrastructure.Settings;

/// <summary>
/// Outcome of reading the persisted settings, with the snapshot when one was read
/// and the reason when it was rejected as invalid.
/// </summary>
public sealed record ActiveSnapshotReadResult(
    ActiveSnapshotReadOutcome Outcome,
    ActiveSnapshotV1? Snapshot = null,
    string? InvalidReason = null);
