/*
 * Five states of a scheduled PC action; None is the 0 default.
 */
namespace AlwaysAwake.App.Domain;

public enum ScheduledPcActionState
{
    None,
    Armed,
    Triggering,
    Missed,
    Error,
}
