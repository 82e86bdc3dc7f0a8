/*
 * Turns a confirm-dialog request into its final localized message, and builds the positional
 * argument arrays that the request templates expect. Format looks up the template by the request's
 * text key and fills it with the arguments in the current UI culture. It then rejects any result
 * that still holds a {0} to {3} placeholder. The Build*FormatArguments methods produce those
 * arguments in a fixed slot order, using the action-type helpers for the localized action words
 * and FormatLocalDateTime for deadlines.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using AlwaysAwake.App.Core;
using AlwaysAwake.App.Domain;
using AlwaysAwake.App.Infrastructure.Localization;

namespace AlwaysAwake.App.Presentation;

public static partial class ConfirmDialogMessageFormatter
{
    private static readonly Regex UnprocessedPlaceholderPattern = UnprocessedPlaceholderRegex();

    public static string Format(ConfirmDialogRequest request)
    {
        var template = AppResources.Get(request.TextKey);
        // With null or empty arguments the template is returned unformatted, so a template that
        // still contains {0} to {3} fails the placeholder check below instead of being filled.
        var message = request.FormatArguments is { Length: > 0 }
            ? string.Format(CultureInfo.CurrentUICulture, template, request.FormatArguments)
            : template;

        // Only exactly {0}, {1}, {2} or {3} count as leftovers; {4} or a formatted placeholder
        // such as {0:g} does not match. Escaped braces like {{0}} become {0} after string.Format
        // and would match.
        if (ContainsUnprocessedPlaceholders(message))
        {
            throw new InvalidOperationException("Confirm dialog message contains unprocessed placeholders.");
        }

        return message;
    }

    public static bool ContainsUnprocessedPlaceholders(string message)
    {
        return UnprocessedPlaceholderPattern.IsMatch(message);
    }

    public static string FormatActionType(ScheduledPcActionType actionType)
    {
        // Every value other than Shutdown resolves to the Restart key, here and in the two helpers
        // below.
        return AppResources.Get(actionType == ScheduledPcActionType.Shutdown
            ? "Tray.ScheduledPcAction.Type.Shutdown"
            : "Tray.ScheduledPcAction.Type.Restart");
    }

    public static string FormatActionTypeWithPc(ScheduledPcActionType actionType)
    {
        return AppResources.Get(actionType == ScheduledPcActionType.Shutdown
            ? "Tray.ScheduledPcAction.Type.Shutdown.Pc"
            : "Tray.ScheduledPcAction.Type.Restart.Pc");
    }

    public static string FormatActionTypeWithPcAccusative(ScheduledPcActionType actionType)
    {
        return AppResources.Get(actionType == ScheduledPcActionType.Shutdown
            ? "Tray.ScheduledPcAction.Type.Shutdown.Pc.Accusative"
            : "Tray.ScheduledPcAction.Type.Restart.Pc.Accusative");
    }

    public static string ResolveReplaceArmedTextKey(ScheduledPcActionType currentType)
    {
        return currentType == ScheduledPcActionType.Shutdown
            ? "Confirm.ScheduledPcAction.ReplaceArmed.FromShutdown"
            : "Confirm.ScheduledPcAction.ReplaceArmed.FromRestart";
    }

    public static string ResolveLinkedTimerShiftTextKey(ScheduledPcActionType actionType)
    {
        return actionType == ScheduledPcActionType.Shutdown
            ? "Confirm.ScheduledPcAction.LinkedTimerShift.Shutdown"
            : "Confirm.ScheduledPcAction.LinkedTimerShift.Restart";
    }

    public static string FormatLocalDateTime(DateTimeOffset deadlineUtc)
    {
        // Converts to the machine's local zone and uses the UI culture's "g" pattern (short date
        // plus short time), so seconds are dropped from the shown deadline.
        return deadlineUtc.ToLocalTime().ToString("g", CultureInfo.CurrentUICulture);
    }

    public static string[] BuildReplaceFormatArguments(
        ScheduledPcActionSnapshot current,
        ScheduledPcActionType newType,
        DateTimeOffset newDeadlineUtc)
    {
        // Array order is the placeholder order: {0} is the current action with PC, {1} its local
        // deadline, {2} the new action in accusative form, and {3} the new local deadline.
        return
        [
            FormatActionTypeWithPc(current.ActionType),
            FormatLocalDateTime(current.DeadlineUtc),
            FormatActionTypeWithPcAccusative(newType),
            FormatLocalDateTime(newDeadlineUtc)
        ];
    }

    public static string[] BuildExitWithScheduledFormatArguments(ScheduledPcActionSnapshot scheduled)
    {
        return
        [
            FormatActionType(scheduled.ActionType),
            FormatLocalDateTime(scheduled.DeadlineUtc)
        ];
    }

    public static string[] BuildLinkedActionFormatArguments(ScheduledPcActionType actionType)
    {
        return [FormatActionType(actionType)];
    }

    public static string[] BuildLinkedTimerShiftFormatArguments(
        DateTimeOffset oldDeadlineUtc,
        DateTimeOffset newDeadlineUtc)
    {
        return
        [
            FormatLocalDateTime(oldDeadlineUtc),
            FormatLocalDateTime(newDeadlineUtc)
        ];
    }

    [GeneratedRegex(@"\{[0-3]\}")]
    private static partial Regex UnprocessedPlaceholderRegex();
}
