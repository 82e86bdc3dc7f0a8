/*
 * Record of what a pending confirmation dialog expects (action, trigger, deadline, required armed
 * or active state) and the callbacks to run on confirm or on optional decline.
 */
using AlwaysAwake.App.Domain;

namespace AlwaysAwake.App.Core;

internal sealed record PendingConfirmation(
    Guid ConfirmationId,
    Guid ExpectedActionId,
    ConfirmDialogKind Kind,
    ScheduledPcActionTriggerType? ExpectedTriggerType,
    bool RequiresArmedScheduled,
    bool RequiresActiveAntiSleep,
    DateTimeOffset? ExpectedDeadlineUtc,
    Func<OrchestratorCommandResult> ExecuteConfirmed,
    Func<OrchestratorCommandResult>? ExecuteDeclined = null);
