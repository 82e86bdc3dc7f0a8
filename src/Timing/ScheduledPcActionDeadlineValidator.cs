/*
 * Checks that a scheduled PC action's deadline lies between the minimum and maximum horizons from
 * now, both bounds inclusive. It reports "below_minimum" or "above_maximum" on failure and a null
 * error kind on success.
 */
using AlwaysAwake.App.Domain;

namespace AlwaysAwake.App.Timing;

public static class ScheduledPcActionDeadlineValidator
{
    public static bool TryValidate(DateTimeOffset deadlineUtc, DateTimeOffset nowUtc, out string? errorKind)
    {
        errorKind = null;
        var delta = deadlineUtc - nowUtc;
        if (delta < ScheduledPcActionConstants.MinHorizon)
        {
            errorKind = "below_minimum";
            return false;
        }

        if (delta > ScheduledPcActionConstants.MaxHorizon)
        {
            errorKind = "above_maximum";
            return false;
        }

        return true;
    }
}
