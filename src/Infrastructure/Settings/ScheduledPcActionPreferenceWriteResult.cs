/*
 * Write outcome; ConfirmedValue carries the written value only when Succeeded.
 */
namespace AlwaysAwake.App.Infrastructure.Settings;

public sealed record ScheduledPcActionPreferenceWriteResult(
    ScheduledPcActionPreferenceWriteOutcome Outcome,
    bool ConfirmedValue = false);
