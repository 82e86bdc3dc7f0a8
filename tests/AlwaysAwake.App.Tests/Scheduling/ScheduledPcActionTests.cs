/*
 * Tests a shutdown and restart adapter that runs its calls through RecordingShutdownInterop, which
 * records every call and can fail the steps a test chooses. Also tests the controller that moves a
 * scheduled action between states, the deadline range check, and a timer coordinator driven by a
 * FakeTimeProvider. The adapter tests fix the order of privilege enable, shutdown request,
 * privilege restore and handle close, and how an error code is reported. The timer tests advance
 * the clock by hand and check which callbacks have run.
 */
using AlwaysAwake.App.Core;
using AlwaysAwake.App.Domain;
using AlwaysAwake.App.Infrastructure.SystemAction;
using AlwaysAwake.App.Tests.Support;
using AlwaysAwake.App.Timing;
using Microsoft.Extensions.Time.Testing;
using Xunit;

namespace AlwaysAwake.App.Tests.Scheduling;

public sealed class ScheduledPcActionTests
{
    private static readonly DateTimeOffset Now = new(2026, 12, 1, 9, 0, 0, TimeSpan.Zero);

    [Fact]
    public void Restart_EnablesThePrivilegeRequestsARestartAndRestoresThePrivilege()
    {
        var interop = new RecordingShutdownInterop();

        var result = new InitiateShutdownSystemActionAdapter(interop).Request(ScheduledPcActionType.Restart);

        Assert.Equal(RequestOutcome.Accepted, result.Request);
        Assert.Equal(PrivilegeEnableOutcome.Succeeded, result.PrivilegeEnable);
        Assert.Equal(PrivilegeRestoreOutcome.Succeeded, result.PrivilegeRestore);
        Assert.Equal(0x4u | 0x2u, interop.ShutdownFlags);
        // The privilege is restored and the token handle closed only after InitiateShutdownW, so
        // the shutdown request runs while the privilege is enabled.
        Assert.Equal(["OpenProcessToken", "Lookup:SeShutdownPrivilege", "Enable:19:2", "InitiateShutdownW", "Restore:0", "CloseHandle:77"], interop.Calls);
    }

    [Fact]
    public void Shutdown_PowersOffAndARefusalIsReportedWithItsCode()
    {
        // A nonzero ShutdownResult makes InitiateShutdownW fail with that code.
        var interop = new RecordingShutdownInterop { ShutdownResult = 1190 };

        var result = new InitiateShutdownSystemActionAdapter(interop).Request(ScheduledPcActionType.Shutdown);

        Assert.Equal(0x8u | 0x200u | 0x2u, interop.ShutdownFlags);
        Assert.Equal(RequestOutcome.Rejected, result.Request);
        Assert.Equal(1190, result.Win32ErrorCode);
        Assert.Equal("InitiateShutdownW", result.FailedOperation);
        // The privilege is restored even though the request was rejected.
        Assert.Equal(PrivilegeRestoreOutcome.Succeeded, result.PrivilegeRestore);
    }

    [Fact]
    public void TokenThatCannotBeOpened_FailsBeforeAnyShutdownRequest()
    {
        // OpenTokenError makes the first step fail. The adapter stops there, keeps that Win32
        // code, and never reaches the shutdown call.
        var interop = new RecordingShutdownInterop { OpenTokenError = 5 };

        var result = new InitiateShutdownSystemActionAdapter(interop).Request(ScheduledPcActionType.Shutdown);

        Assert.Equal(PrivilegeEnableOutcome.Failed, result.PrivilegeEnable);
        Assert.Equal(RequestOutcome.NotAttempted, result.Request);
        Assert.Equal(5, result.Win32ErrorCode);
        Assert.DoesNotContain("InitiateShutdownW", interop.Calls);
    }

    [Fact]
    public void Controller_ArmReplaceCancelAndMissKeepTheRulesOfTheirStates()
    {
        var controller = new ScheduledPcActionController();

        var armed = controller.Arm(ScheduledPcActionType.Shutdown, ScheduledPcActionTriggerType.Independent, Now.AddHours(1), Now, 1);
        // Replace takes the current armed action and returns a new one, with a new ActionId and
        // the generation passed in.
        var replaced = controller.Replace(armed, ScheduledPcActionType.Restart, ScheduledPcActionTriggerType.AfterAntiSleepTimer, Now.AddHours(2), Now, 2);
        // The missed action keeps the id and deadline of the action it came from, but its
        // generation resets to 0.
        var missed = controller.TransitionToMissed(replaced);

        Assert.Equal(ScheduledPcActionState.Armed, armed.State);
        Assert.NotEqual(armed.ActionId, replaced.ActionId);
        Assert.Equal((ScheduledPcActionType.Restart, 2L), (replaced.ActionType, replaced.Generation));
        Assert.Equal(ScheduledPcActionState.Missed, missed.State);
        Assert.Equal((replaced.ActionId, replaced.DeadlineUtc, 0L), (missed.ActionId, missed.DeadlineUtc, missed.Generation));
        Assert.Equal(ScheduledPcActionState.None, controller.TransitionToNone().State);
        // A deadline must lie at least one minute ahead, and exactly one minute is accepted, so 59
        // seconds gives below_minimum. One second past seven days is refused as well.
        Assert.True(ScheduledPcActionDeadlineValidator.TryValidate(Now.AddMinutes(1), Now, out _));
        Assert.False(ScheduledPcActionDeadlineValidator.TryValidate(Now.AddSeconds(59), Now, out var tooSoon));
        Assert.Equal("below_minimum", tooSoon);
        Assert.False(ScheduledPcActionDeadlineValidator.TryValidate(Now.AddDays(7).AddSeconds(1), Now, out _));
    }

    [Fact]
    public void TimerCoordinator_FiresTheWarningThenTheDueCallbackAtTheirTimes()
    {
        var time = new FakeTimeProvider(Now);
        using var timers = new ScheduledPcActionTimerCoordinator(time);
        var fired = new List<string>();
        var actionId = Guid.NewGuid();
        var deadline = Now.AddMinutes(10);

        // The warning is due WarningLeadTime before the deadline. The expected strings put it at
        // minute 9, one minute before the deadline at minute 10, and both callbacks receive
        // generation 3.
        Assert.True(timers.TryScheduleWarningDue(deadline - ScheduledPcActionConstants.WarningLeadTime, (id, gen, at) => fired.Add($"warning {gen} {at:HH:mm}"), actionId, 3));
        Assert.True(timers.TryScheduleActionDue(deadline, (id, gen, at) => fired.Add($"due {gen} {at:HH:mm}"), actionId, 3));

        // After 8 minutes nothing has fired. Minute 9 runs only the warning, and minute 10 adds
        // the due callback; each receives its scheduled time.
        time.Advance(TimeSpan.FromMinutes(8));
        Assert.Empty(fired);
        time.Advance(TimeSpan.FromMinutes(1));
        Assert.Equal(["warning 3 09:09"], fired);
        time.Advance(TimeSpan.FromMinutes(1));
        Assert.Equal(["warning 3 09:09", "due 3 09:10"], fired);
    }

    [Fact]
    public void TimerCoordinator_ANewScheduleReplacesTheOldAndCancelStopsBoth()
    {
        var time = new FakeTimeProvider(Now);
        using var timers = new ScheduledPcActionTimerCoordinator(time);
        var fired = new List<long>();

        timers.TryScheduleActionDue(Now.AddMinutes(5), (_, gen, _) => fired.Add(gen), Guid.NewGuid(), 1);
        // The second due schedule replaces the first, so the 5-minute callback never fires even
        // though the clock passes its time.
        timers.TryScheduleActionDue(Now.AddMinutes(7), (_, gen, _) => fired.Add(gen), Guid.NewGuid(), 2);
        time.Advance(TimeSpan.FromMinutes(7));
        Assert.Equal([2L], fired);

        timers.TryScheduleActionDue(Now.AddMinutes(20), (_, gen, _) => fired.Add(gen), Guid.NewGuid(), 3);
        timers.TryScheduleWarningDue(Now.AddMinutes(19), (_, gen, _) => fired.Add(gen), Guid.NewGuid(), 3);
        // CancelAll stops both the pending warning and the pending due timer, so nothing more
        // fires during the 30 minutes.
        timers.CancelAll();
        time.Advance(TimeSpan.FromMinutes(30));
        Assert.Equal([2L], fired);
        // A due time equal to the current time is refused, and the call returns false.
        Assert.False(timers.TryScheduleActionDue(Now, (_, gen, _) => fired.Add(gen), Guid.NewGuid(), 4));
    }
}
