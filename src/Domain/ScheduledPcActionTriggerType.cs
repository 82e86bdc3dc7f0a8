/*
 * Whether a scheduled PC action runs independently or after the anti-sleep timer.
 */
namespace AlwaysAwake.App.Domain;

public enum ScheduledPcActionTriggerType
{
    Independent,
    AfterAntiSleepTimer,
}
