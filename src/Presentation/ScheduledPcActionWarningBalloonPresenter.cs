/*
 * Shows the scheduled PC action warning balloon through an ITrayBalloonSink, with a localized
 * title and a body chosen by action type.
 */
using AlwaysAwake.App.Domain;
using AlwaysAwake.App.Infrastructure.Localization;
using AlwaysAwake.App.Presentation.Tray;

namespace AlwaysAwake.App.Presentation;

public static class ScheduledPcActionWarningBalloonPresenter
{
    public static string NotificationKind => "scheduled_pc_action_warning";

    public static string ResolveBodyKey(ScheduledPcActionType actionType) =>
        actionType == ScheduledPcActionType.Shutdown
            ? "Balloon.ScheduledPcAction.Warning.Body.Shutdown"
            : "Balloon.ScheduledPcAction.Warning.Body.Restart";

    public static bool TryShow(
        ITrayBalloonSink balloonSink,
        ScheduledPcActionType actionType,
        out bool showFailed)
    {
        showFailed = false;
        // A false return from the sink and any exception, including one from the resource lookup,
        // both give false with showFailed set to true. Callers never see the exception.
        try
        {
            var shown = balloonSink.ShowWarning(
                AppResources.Get("Balloon.ScheduledPcAction.Warning.Title"),
                AppResources.Get(ResolveBodyKey(actionType)));
            if (!shown)
            {
                showFailed = true;
            }

            return shown;
        }
        catch
        {
            showFailed = true;
            return false;
        }
    }
}
