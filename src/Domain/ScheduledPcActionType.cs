/*
 * Which system action is scheduled: Shutdown (0, the default) or Restart.
 */
namespace AlwaysAwake.App.Domain;

public enum ScheduledPcActionType
{
    Shutdown,
    Restart,
}
