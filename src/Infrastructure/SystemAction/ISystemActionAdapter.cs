/*
 * Requests a shutdown or restart and reports each step's outcome in one result.
 */
using AlwaysAwake.App.Core;
using AlwaysAwake.App.Domain;

namespace AlwaysAwake.App.Infrastructure.SystemAction;

public interface ISystemActionAdapter
{
    SystemActionRequestResult Request(ScheduledPcActionType actionType);
}
