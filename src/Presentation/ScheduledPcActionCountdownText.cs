/*
 * Builds the tray or settings countdown line for an armed PC action by formatting a localized
 * template with the remaining time, rounded up by TrayVisualMapper.
 */
using AlwaysAwake.App.Domain;
using AlwaysAwake.App.Infrastructure.Localization;
using AlwaysAwake.App.Presentation.Tray;

namespace AlwaysAwake.App.Presentation;

public static class ScheduledPcActionCountdownText
{
    public static string? ResolveTray(ScheduledPcActionSnapshot snapshot, DateTimeOffset now) =>
        Resolve(snapshot, now, "Tray.ScheduledPcAction.Countdown");

    public static string? ResolveSettings(ScheduledPcActionSnapshot snapshot, DateTimeOffset now) =>
        Resolve(snapshot, now, "Settings.ScheduledPcAction.Countdown");

    private static string? Resolve(ScheduledPcActionSnapshot snapshot, DateTimeOffset now, string keyPrefix)
    {
        // Null means no label is shown: the action is not armed, or its deadline is now or already
        // past.
        if (snapshot.State != ScheduledPcActionState.Armed)
        {
            return null;
        }

        var remaining = snapshot.DeadlineUtc - now;
        if (remaining <= TimeSpan.Zero)
        {
            return null;
        }

        var key = snapshot.ActionType == ScheduledPcActionType.Shutdown
            ? keyPrefix + ".Shutdown"
            : keyPrefix + ".Restart";
        // The key is the prefix plus .Shutdown or .Restart, for example
        // Settings.ScheduledPcAction.Countdown.Shutdown, and its template receives the formatted
        // remaining time as its only argument.
        return string.Format(AppResources.Get(key), TrayVisualMapper.FormatRemainingCeiling(remaining));
    }
}
