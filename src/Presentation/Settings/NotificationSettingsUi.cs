/*
 * Maps notification preference reads and a pending mutation error into checkbox state and inline
 * error text for the settings page. A read counts as checked only when it succeeded and the stored
 * value is enabled, so a failed read shows as unchecked. BuildInlineMessage collects the mutation
 * error first, then one read error for each preference, and joins them with newlines.
 */
using System;
using System.Collections.Generic;
using AlwaysAwake.App.Infrastructure.Localization;
using AlwaysAwake.App.Infrastructure.Settings;

namespace AlwaysAwake.App.Presentation.Settings;

public static class NotificationSettingsUi
{
    public static string WriteErrorMessage => AppResources.Get("Settings.Error.NotificationWrite");
    public static string ReadErrorMessage => AppResources.Get("Settings.Error.NotificationRead");
    public static string ReadBackMismatchMessage => AppResources.Get("Settings.Error.NotificationReadBackMismatch");

    /// <summary>
    /// Returns true whatever the read outcome, so the checkbox stays editable even after a failed
    /// read.
    /// </summary>
    public static bool IsCheckboxEnabled() => true;

    public static bool IsCheckboxChecked(RestorePreferenceReadResult readResult) =>
        readResult.Outcome == RestorePreferenceReadOutcome.Ok && readResult.Enabled;

    /// <summary>
    /// Returns the unsaved draft value unchanged while the user is editing.
    /// </summary>
    public static bool IsCheckboxChecked(bool draftValue) => draftValue;

    public static string? GetTimerExpiredReadErrorMessage(RestorePreferenceReadResult readResult)
    {
        return readResult.Outcome == RestorePreferenceReadOutcome.ReadError ? ReadErrorMessage : null;
    }

    public static string? GetShowScheduledWarningReadErrorMessage(RestorePreferenceReadResult readResult)
    {
        return readResult.Outcome == RestorePreferenceReadOutcome.ReadError ? ReadErrorMessage : null;
    }

    public static string? BuildInlineMessage(
        string? lastMutationError,
        RestorePreferenceReadResult timerExpiredRead,
        RestorePreferenceReadResult showScheduledWarningRead)
    {
        // The capacity is 3 because at most three lines can be added: the mutation error and two
        // read errors.
        var lines = new List<string>(3);

        if (!string.IsNullOrEmpty(lastMutationError))
        {
            lines.Add(lastMutationError);
        }

        var timerError = GetTimerExpiredReadErrorMessage(timerExpiredRead);
        if (timerError is not null)
        {
            lines.Add(timerError);
        }

        var scheduledError = GetShowScheduledWarningReadErrorMessage(showScheduledWarningRead);
        if (scheduledError is not null)
        {
            lines.Add(scheduledError);
        }

        // For example, a mutation error plus a timer ReadError gives two lines. When there are no
        // lines the result is null, not an empty string.
        return lines.Count > 0 ? string.Join(Environment.NewLine, lines) : null;
    }
}
