/*
 * Why a scheduled PC action timer fired: action due (0) or warning due.
 */
namespace AlwaysAwake.App.Timing;

public enum ScheduledPcActionTimerCallbackKind
{
    ActionDue = 0,
    WarningDue = 1,
}
