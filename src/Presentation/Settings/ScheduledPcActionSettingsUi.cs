/*
 * Turns the scheduled shutdown or restart snapshot and its auto-enable preference into text and
 * control state for the settings page. The status text is chosen by state. The armed text is built
 * from a localized template holding the action name and the local deadline. The countdown and
 * cancel visibility come from tray helpers. Execute shows only for missed actions and dismiss for
 * missed or errored ones, and controls are disabled while the action is triggering.
 */
using System;
using AlwaysAwake.App.Core;
using AlwaysAwake.App.Domain;
using AlwaysAwake.App.Infrastructure.Localization;
using AlwaysAwake.App.Presentation.Tray;

namespace AlwaysAwake.App.Presentation.Settings;

public static class ScheduledPcActionSettingsUi
{
    public static string ResolveStatusText(ScheduledPcActionSnapshot snapshot, DateTimeOffset now)
    {
        // Any state not listed falls back to the same text as None.
        return snapshot.State switch
        {
            ScheduledPcActionState.None => AppResources.Get("Settings.ScheduledPcAction.None"),
            ScheduledPcActionState.Armed => FormatArmedStatus(snapshot, now),
            ScheduledPcActionState.Triggering => AppResources.Get("Settings.ScheduledPcAction.Status.Triggering"),
            ScheduledPcActionState.Missed => AppResources.Get("Settings.ScheduledPcAction.Status.Missed"),
            ScheduledPcActionState.Error => AppResources.Get("Settings.ScheduledPcAction.Status.Error"),
            _ => AppResources.Get("Settings.ScheduledPcAction.None"),
        };
    }

    public static string ResolveCountdownText(ScheduledPcActionSnapshot snapshot, DateTimeOffset now)
    {
        return ScheduledPcActionCountdownText.ResolveSettings(snapshot, now);
    }

    public static bool IsAutoEnableChecked(ScheduledPcActionPreferenceSnapshot preference)
    {
        // Checked only when the read succeeded and the confirmed value is exactly true, so a
        // failed read shows as unchecked.
        return preference.ReadOutcome == PreferenceReadOutcome.Ok
            && preference.ConfirmedValue == true;
    }

    public static bool IsAutoEnableEnabled(
        ScheduledPcActionPreferenceSnapshot preference,
        ScheduledPcActionSnapshot scheduled)
    {
        // Blocks another toggle while a write is still pending, and blocks any toggle while the
        // action is triggering.
        return preference.ReadOutcome == PreferenceReadOutcome.Ok
            && preference.MutationState != PreferenceMutationState.PendingWrite
            && scheduled.State != ScheduledPcActionState.Triggering;
    }

    public static bool IsCancelVisible(ScheduledPcActionSnapshot snapshot)
    {
        return ScheduledPcActionVisualMapper.IsCancelVisible(snapshot);
    }

    public static bool IsExecuteVisible(ScheduledPcActionSnapshot snapshot)
    {
        return snapshot.State == ScheduledPcActionState.Missed;
    }

    public static bool IsDismissVisible(ScheduledPcActionSnapshot snapshot)
    {
        return snapshot.State is ScheduledPcActionState.Missed or ScheduledPcActionState.Error;
    }

    public static bool AreControlsDisabled(ScheduledPcActionSnapshot snapshot)
    {
        return snapshot.State == ScheduledPcActionState.Triggering;
    }

    public static string? BuildInlineMessage(ScheduledPcActionPreferenceSnapshot preference)
    {
        // The stored error is a resource key, which is looked up here to get the text to display.
        if (preference.LastMutationErrorKey is { } key)
        {
            return AppResources.Get(key);
        }

        return null;
    }

    private static string FormatArmedStatus(ScheduledPcActionSnapshot snapshot, DateTimeOffset now)
    {
        // Any action type other than Shutdown gets the Restart label.
        var actionKey = snapshot.ActionType == ScheduledPcActionType.Shutdown
            ? "Tray.ScheduledPcAction.Type.Shutdown"
            : "Tray.ScheduledPcAction.Type.Restart";

        var template = AppResources.Get("Settings.ScheduledPcAction.Status.Armed");
        var actionText = AppResources.Get(actionKey);
        var localDeadline = snapshot.DeadlineUtc.ToLocalTime();

        // Slot {0} takes the action name and {1} the deadline, converted to local time and
        // formatted with the culture's short date and time pattern "g". For example, a 22:00 UTC
        // deadline shows as 00:00 the next day on a UTC+2 machine.
        return string.Format(template, actionText, localDeadline.ToString("g"));
    }
}
