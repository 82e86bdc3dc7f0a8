/*
 * Drives AppController's keep-awake paths through a WindowsPowerRequestAdapter over a recording
 * power API, with a FakeTimeProvider fixed at a start instant. Timer deadlines pass only when a
 * test calls Advance. Every test builds its own controller with CreateController, which shares the
 * _kernel recorder and the _time clock. The tests check the controller's Current state against
 * what the recorder holds and how many requests it created and closed. The licence test also
 * passes a LicenseSupervisor, whose Current state denies power requests.
 */
using AlwaysAwake.App.Application.License;
using AlwaysAwake.App.Core;
using AlwaysAwake.App.Domain;
using AlwaysAwake.App.Infrastructure.Network;
using AlwaysAwake.App.Infrastructure.Power;
using AlwaysAwake.App.Infrastructure.Security;
using AlwaysAwake.App.Infrastructure.Storage;
using AlwaysAwake.App.Tests.Support;
using AlwaysAwake.App.Timing;
using Microsoft.Extensions.Time.Testing;
using Xunit;

namespace AlwaysAwake.App.Tests.Core;

public sealed class AppControllerKeepAwakeTests
{
    /// <summary>
    /// The recorder is shared by the adapter and the assertions, which read Held, Created, Closed,
    /// LastReason and FailSet from it.
    /// </summary>
    private readonly RecordingPowerApi _kernel = new();
    /// <summary>
    /// A fixed start instant makes deadline arithmetic exact. For example, a 30-minute timer ends
    /// at 09:30 UTC.
    /// </summary>
    private readonly FakeTimeProvider _time = new(new DateTimeOffset(2026, 12, 1, 9, 0, 0, TimeSpan.Zero));

    /// <summary>
    /// No supervisor is passed by default; only the licence test supplies one.
    /// </summary>
    private AppController CreateController(LicenseSupervisor? supervisor = null) =>
        new(new WindowsPowerRequestAdapter(_kernel), new TimerCoordinator(_time), NullLogger.Instance, _time, licenseSupervisor: supervisor);

    [Fact]
    public void OnThenOff_HoldsSystemAndExecutionThenReleasesAndClosesTheHandle()
    {
        using var controller = CreateController();

        Assert.True(controller.EnableAntiSleepUntilManualOff().Succeeded);
        Assert.Equal(RuntimeMode.PreventSleep, controller.Current.Mode);
        // Order() sorts the held types, so the assertion does not depend on the order in which
        // they were added. One enable holds both SystemRequired and ExecutionRequired.
        Assert.Equal([PowerRequestType.SystemRequired, PowerRequestType.ExecutionRequired], _kernel.Held.Order());
        Assert.Equal("Always Awake", _kernel.LastReason);

        controller.DisableAntiSleep();
        Assert.Equal(RuntimeMode.Passive, controller.Current.Mode);
        Assert.Empty(_kernel.Held);
        // Switching off empties Held and closes the one request handle exactly once.
        Assert.Equal(1, _kernel.Closed);
    }

    [Fact]
    public void KeepDisplay_AddsAndDropsOnlyTheDisplayRequestWhileOn()
    {
        using var controller = CreateController();
        controller.EnableAntiSleepUntilManualOff();

        controller.SetPreferredKeepDisplayOn(true);
        Assert.Equal(RuntimeMode.PreventSleepAndKeepDisplayOn, controller.Current.Mode);
        Assert.Contains(PowerRequestType.DisplayRequired, _kernel.Held);

        controller.SetPreferredKeepDisplayOn(false);
        Assert.Equal(RuntimeMode.PreventSleep, controller.Current.Mode);
        Assert.DoesNotContain(PowerRequestType.DisplayRequired, _kernel.Held);
        Assert.Contains(PowerRequestType.SystemRequired, _kernel.Held);
        // Toggling the display adds and drops only DisplayRequired, and Created stays 1, so no
        // second request object is made.
        Assert.Equal(1, _kernel.Created);
    }

    [Fact]
    public void ThirtyMinuteTimer_SwitchesOffAtItsDeadlineAndRaisesExpiredOnce()
    {
        using var controller = CreateController();
        var expired = new List<TimerExpiredEventArgs>();
        controller.TimerExpired += (_, e) => expired.Add(e);

        Assert.True(controller.EnableAntiSleepFor(TimeSpan.FromMinutes(30), TimerSelectionKind.Preset30Minutes).Succeeded);
        Assert.Equal(_time.GetUtcNow().AddMinutes(30), controller.Current.TimerDeadlineUtc);

        _time.Advance(TimeSpan.FromMinutes(29));
        Assert.Equal(RuntimeMode.PreventSleep, controller.Current.Mode);
        // After 29 minutes the mode is still PreventSleep; two more minutes make 31, past the
        // 30-minute deadline.
        _time.Advance(TimeSpan.FromMinutes(2));

        Assert.Equal(RuntimeMode.Passive, controller.Current.Mode);
        Assert.Empty(_kernel.Held);
        var only = Assert.Single(expired);
        // The deadline is now minus 1 minute (09:31 - 1 min = 09:30), and the event is raised a
        // single time.
        Assert.Equal(_time.GetUtcNow().AddMinutes(-1), only.DeadlineUtc);
    }

    [Fact]
    public void CancelledTimer_LeavesKeepAwakeOnWithoutExpiry()
    {
        using var controller = CreateController();
        var expired = 0;
        controller.TimerExpired += (_, _) => expired++;
        controller.EnableAntiSleepFor(TimeSpan.FromHours(1), TimerSelectionKind.Preset1Hour);

        controller.CancelTimer();
        // Two hours pass the cancelled one-hour deadline; the mode stays on, no deadline is left
        // and no expiry is raised.
        _time.Advance(TimeSpan.FromHours(2));

        Assert.Equal(RuntimeMode.PreventSleep, controller.Current.Mode);
        Assert.Null(controller.Current.TimerDeadlineUtc);
        Assert.Equal(0, expired);
    }

    [Fact]
    public void ReplacedTimer_OnlyTheNewDeadlineSwitchesOff()
    {
        using var controller = CreateController();
        controller.EnableAntiSleepFor(TimeSpan.FromMinutes(30), TimerSelectionKind.Preset30Minutes);
        var until = _time.GetUtcNow().AddHours(3);

        // The 3-hour deadline replaces the 30-minute one. After 1 hour the old deadline has passed
        // and the mode is still on; the switch-off comes only at 3 hours.
        Assert.True(controller.EnableAntiSleepUntil(until, TimerSelectionKind.UntilLocalDateTime).Succeeded);
        _time.Advance(TimeSpan.FromHours(1));
        Assert.Equal(RuntimeMode.PreventSleep, controller.Current.Mode);
        _time.Advance(TimeSpan.FromHours(2));

        Assert.Equal(RuntimeMode.Passive, controller.Current.Mode);
        // Replacing the timer reuses the first power request, so Created stays 1.
        Assert.Equal(1, _kernel.Created);
    }

    [Fact]
    public void CustomDurationAccepted_PastDeadlineAndBadDurationRefusedWithoutRequests()
    {
        using var refusing = CreateController();
        // A deadline one minute in the past and an 8-day duration are both refused. Created is
        // still 0, so validation runs before any request is made.
        Assert.Equal(AppControllerFailureKind.InvalidTimerRequest,
            refusing.EnableAntiSleepUntil(_time.GetUtcNow().AddMinutes(-1), TimerSelectionKind.UntilLocalDateTime).FailureKind);
        Assert.Equal(AppControllerFailureKind.InvalidTimerRequest,
            refusing.EnableAntiSleepFor(TimeSpan.FromDays(8), TimerSelectionKind.CustomDuration).FailureKind);
        Assert.Equal(0, _kernel.Created);

        // 95 minutes is accepted as a custom duration, and its selection kind is stored in
        // Current.
        Assert.True(refusing.EnableAntiSleepFor(TimeSpan.FromMinutes(95), TimerSelectionKind.CustomDuration).Succeeded);
        Assert.Equal(TimerSelectionKind.CustomDuration, refusing.Current.TimerSelection);
    }

    [Fact]
    public void NativeFailure_EndsErrorStoppedWithItsWin32Code()
    {
        using var controller = CreateController();
        // Setting ExecutionRequired is set to fail with code 5 before both enable calls. Only the
        // second call's result is checked; the handler added between the two counts any later
        // expiries.
        _kernel.FailSet = (PowerRequestType.ExecutionRequired, 5);
        controller.EnableAntiSleepFor(TimeSpan.FromMinutes(30), TimerSelectionKind.Preset30Minutes);
        var expired = 0;
        controller.TimerExpired += (_, _) => expired++;

        var result = controller.EnableAntiSleepFor(TimeSpan.FromMinutes(30), TimerSelectionKind.Preset30Minutes);

        Assert.Equal(AppControllerFailureKind.PowerFailed, result.FailureKind);
        Assert.Equal(HealthState.ErrorStopped, controller.Current.Health);
        Assert.Equal(5, controller.Current.LastError!.Win32ErrorCode);
        Assert.Equal("PowerSetRequest:Execution", controller.Current.LastError.FailedOperation);
        Assert.Empty(_kernel.Held);
        // Equal created and closed counts mean every handle opened during the failure was closed.
        Assert.Equal(_kernel.Created, _kernel.Closed);
        // An hour passes the 30-minute deadline without an expiry, so no timer is left running
        // after the failure.
        _time.Advance(TimeSpan.FromHours(1));
        Assert.Equal(0, expired);
    }

    [Fact]
    public void LicenceThatDeniesPowerRequests_RefusesEveryEnableWithoutARequest()
    {
        // The client points at loopback port 9. The store lives in a fresh random temp folder, so
        // it starts empty, and the identity reader returns null.
        using var api = new A2ApiClient(new Uri("http://127.0.0.1:9/"));
        var store = new DpapiProtectedStore(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "store.dat"));
        using var supervisor = new LicenseSupervisor(
            new InstallationIdProvider(store),
            store,
            new FingerprintProvider(new MachineIdentityReader(() => null)),
            api,
            new LeaseVerifier(NullLogger.Instance, ServerConfig.Ed25519PublicKeyBase64),
            NullLogger.Instance,
            _time);
        using var controller = CreateController(supervisor);

        // Right after construction the supervisor reports that power requests are not allowed.
        // Both enable forms then fail with LicenseInvalid.
        Assert.False(supervisor.Current.IsPowerRequestAllowed);
        Assert.Equal(AppControllerFailureKind.LicenseInvalid,
            controller.EnableAntiSleepFor(TimeSpan.FromMinutes(30), TimerSelectionKind.Preset30Minutes).FailureKind);
        Assert.Equal(AppControllerFailureKind.LicenseInvalid, controller.EnableAntiSleepUntilManualOff().FailureKind);
        // The result of EnableAntiSleep is not checked. Created at 0 and the Passive mode show
        // that none of the three calls reached the recorder.
        controller.EnableAntiSleep();

        Assert.Equal(0, _kernel.Created);
        Assert.Equal(RuntimeMode.Passive, controller.Current.Mode);
    }
}
