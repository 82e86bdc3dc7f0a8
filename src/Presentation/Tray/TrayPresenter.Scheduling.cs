using AlwaysAwake.App.Domain;

namespace AlwaysAwake.App.Presentation.Tray;

public sealed partial class TrayPresenter
{
    /// <summary>
    /// The "when the keep-awake timer ends" items follow ApplicationOrchestrator.ArmLinked: a
    /// running keep-awake timer to follow, and no action that is triggering right now.
    /// </summary>
    internal static bool IsAfterAntiSleepSchedulingEnabled(RuntimeState antiSleep, ScheduledPcActionSnapshot scheduled) =>
        antiSleep.Mode != RuntimeMode.Passive
        && antiSleep.TimerDeadlineUtc is not null
        && scheduled.State != ScheduledPcActionState.Triggering;
}
