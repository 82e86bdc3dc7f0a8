/*
 * Checks two presentation rules: which purchase email addresses are accepted, and when the tray
 * offers to schedule a PC action after the keep-awake timer.
 */
using AlwaysAwake.App.Domain;
using AlwaysAwake.App.Presentation.License;
using AlwaysAwake.App.Presentation.Tray;
using Xunit;

namespace AlwaysAwake.App.Tests.Presentation;

public sealed class TrayAndPurchaseRulesTests
{
    private static readonly DateTimeOffset Now = new(2026, 12, 1, 9, 0, 0, TimeSpan.Zero);

    [Fact]
    public void PurchaseEmail_AcceptsAPlainAddressOnly()
    {
        Assert.True(PurchaseEmailValidator.IsValid("anna@example.invalid"));
        // The refused forms are: empty, no @, two @, an empty local part, a domain with no dot, a
        // domain ending in a dot, and a space in the address.
        Assert.False(PurchaseEmailValidator.IsValid(""));
        Assert.False(PurchaseEmailValidator.IsValid("anna.example.invalid"));
        Assert.False(PurchaseEmailValidator.IsValid("anna@@example.invalid"));
        Assert.False(PurchaseEmailValidator.IsValid("@example.invalid"));
        Assert.False(PurchaseEmailValidator.IsValid("anna@localhost"));
        Assert.False(PurchaseEmailValidator.IsValid("anna@example."));
        Assert.False(PurchaseEmailValidator.IsValid("an na@example.invalid"));
    }

    [Fact]
    public void AfterKeepAwakeTimerItems_NeedARunningTimerAndNoTriggeringAction()
    {
        // Only a session with a deadline counts as a running timer; UntilManualOff has no
        // deadline.
        var timed = RuntimeState.Active(RuntimeMode.PreventSleep, false, Now.AddHours(1), TimerSelectionKind.Preset1Hour);
        var untilOff = RuntimeState.Active(RuntimeMode.PreventSleep, false, null, TimerSelectionKind.UntilManualOff);
        var armed = ScheduledPcActionSnapshot.Armed(Guid.NewGuid(), 1, ScheduledPcActionType.Shutdown, ScheduledPcActionTriggerType.Independent, Now.AddHours(2), Now);

        Assert.True(TrayPresenter.IsAfterAntiSleepSchedulingEnabled(timed, ScheduledPcActionSnapshot.None()));
        // An armed independent action does not block the items, but an action that is already
        // triggering does.
        Assert.True(TrayPresenter.IsAfterAntiSleepSchedulingEnabled(timed, armed));
        Assert.False(TrayPresenter.IsAfterAntiSleepSchedulingEnabled(untilOff, ScheduledPcActionSnapshot.None()));
        // A passive state has no timer at all, so the items stay off.
        Assert.False(TrayPresenter.IsAfterAntiSleepSchedulingEnabled(RuntimeState.PassiveOk(false), ScheduledPcActionSnapshot.None()));
        Assert.False(TrayPresenter.IsAfterAntiSleepSchedulingEnabled(timed, ScheduledPcActionSnapshot.Triggering(armed.ActionId, 2)));
    }
}
