/*
 * Read outcome; the service sets ConfirmedValue only with Confirmed, leaving it false otherwise.
 */
namespace AlwaysAwake.App.Infrastructure.Settings;

public sealed record ScheduledPcActionPreferenceReadResult(
    ScheduledPcActionPreferenceReadOutcome Outcome,
    bool ConfirmedValue = false);
