/*
 * Picks the localized tray label for cancelling a scheduled PC action. Any action type other than
 * Shutdown uses the Restart key.
 */
using AlwaysAwake.App.Domain;
using AlwaysAwake.App.Infrastructure.Localization;

namespace AlwaysAwake.App.Presentation;

public static class ScheduledPcActionCancelText
{
    public static string ResolveTray(ScheduledPcActionSnapshot snapshot)
    {
        var key = snapshot.ActionType == ScheduledPcActionType.Shutdown
            ? "Tray.ScheduledPcAction.Cancel.Shutdown"
            : "Tray.ScheduledPcAction.Cancel.Restart";
        return AppResources.Get(key);
    }
}
