/*
 * Resolves whether to show the scheduled action warning. It uses the stored value when the read
 * succeeds, and otherwise defaults to showing the warning and logs that fallback once per guard.
 */
using System.Threading;
using AlwaysAwake.App.Infrastructure.Logging;
using AlwaysAwake.App.Infrastructure.Settings;

namespace AlwaysAwake.App.Presentation.Settings;

public static class ScheduledPcActionWarningPreferencePolicy
{
    public static bool Resolve(RestorePreferenceReadResult read, ILocalLogger? logger, ref int fallbackLogGuard)
    {
        if (read.Outcome == RestorePreferenceReadOutcome.Ok)
        {
            return read.Enabled;
        }

        // The atomic swap from 0 to 1 means only the first failed call that finds the guard at 0
        // logs. Later calls using the same guard stay silent.
        if (Interlocked.CompareExchange(ref fallbackLogGuard, 1, 0) == 0)
        {
            logger?.LogScheduledPcActionWarningPreferenceReadFallback("read_error");
        }

        return true;
    }
}
