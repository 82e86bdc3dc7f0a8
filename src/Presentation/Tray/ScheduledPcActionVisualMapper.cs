/*
 * Turns a scheduled-action snapshot into tray texts and control states. It builds a localized
 * status line, delegates the countdown to ScheduledPcActionCountdownText, and sets flags for
 * whether the scheduling controls are enabled and whether cancel is shown.
 */
using AlwaysAwake.App.Domain;
using AlwaysAwake.App.Infrastructure.Localization;

namespace AlwaysAwake.App.Presentation.Tray;

public static class ScheduledPcActionVisualMapper
{
    public static string? ResolveStatusText(ScheduledPcActionSnapshot snapshot, DateTimeOffset now)
    {
        // None, and any unlisted state, yield null rather than text.
        return snapshot.State switch
        {
            ScheduledPcActionState.None => null,
            ScheduledPcActionState.Armed => FormatArmedStatus(snapshot, now),
            ScheduledPcActionState.Triggering => AppResources.Get("Tray.ScheduledPcAction.Status.Triggering"),
            ScheduledPcActionState.Missed => AppResources.Get("Tray.ScheduledPcAction.Status.Missed"),
            ScheduledPcActionState.Error => AppResources.Get("Tray.ScheduledPcAction.Status.Error"),
            _ => null,
        };
    }

    public static string? ResolveCountdownText(ScheduledPcActionSnapshot snapshot, DateTimeOffset now)
        => ScheduledPcActionCountdownText.ResolveTray(snapshot, now);

    /// <summary>
    /// Scheduling stays editable only while nothing is pending or a deadline is armed; Triggering,
    /// Missed and Error lock it.
    /// </summary>
    public static bool AreSchedulingControlsEnabled(ScheduledPcActionSnapshot snapshot)
        => snapshot.State is ScheduledPcActionState.None or ScheduledPcActionState.Armed;

    public static bool IsCancelVisible(ScheduledPcActionSnapshot snapshot)
        => snapshot.State == ScheduledPcActionState.Armed;

    private static string FormatArmedStatus(ScheduledPcActionSnapshot snapshot, DateTimeOffset now)
    {
        // Any type other than Shutdown is labelled as Restart.
        var typeKey = snapshot.ActionType == ScheduledPcActionType.Shutdown
            ? "Tray.ScheduledPcAction.Type.Shutdown"
            : "Tray.ScheduledPcAction.Type.Restart";

        var format = AppResources.Get("Tray.ScheduledPcAction.Status.Armed");
        var typeLabel = AppResources.Get(typeKey);
        // The UTC deadline is shown in local time using the culture's short date and time pattern
        // "g".
        var deadline = snapshot.DeadlineUtc.ToLocalTime();
        return string.Format(format, typeLabel, deadline.ToString("g"));
    }
}
