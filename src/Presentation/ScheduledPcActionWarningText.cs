/*
 * Formats the warning title for a shutdown or a restart with a whole number of seconds kept
 * between 1 and 59.
 */
using AlwaysAwake.App.Domain;
using AlwaysAwake.App.Infrastructure.Localization;

namespace AlwaysAwake.App.Presentation;

/// <summary>
/// Presentation copy for the PC action warning surface.
/// </summary>
public static class ScheduledPcActionWarningText
{
    public static string ResolveTitle(ScheduledPcActionType actionType, TimeSpan remaining)
    {
        var key = actionType == ScheduledPcActionType.Shutdown
            ? "Warning.ScheduledPcAction.Title.Shutdown"
            : "Warning.ScheduledPcAction.Title.Restart";
        return string.Format(AppResources.Get(key), FormatWarningSecondsCeiling(remaining));
    }

    internal static int FormatWarningSecondsCeiling(TimeSpan remaining)
    {
        // Rounds up, then clamps. For example, 0.2 s gives 1, 12.3 s gives 13, 90 s gives 59, and
        // zero or a negative time gives 1, so the title never shows 0.
        if (remaining <= TimeSpan.Zero)
        {
            return 1;
        }

        var seconds = (long)Math.Ceiling(remaining.TotalSeconds);
        return (int)Math.Clamp(seconds, 1L, 59L);
    }
}
