using System;

namespace AlwaysAwake.App.Presentation.Tray;

/// <summary>
/// Pure scheduling logic for the tray tooltip countdown updates. Computes the next delay
/// (≤ <c>remaining</c>) until the displayed remaining time changes.
/// </summary>
public static class TrayTooltipSchedule
{
    /// <summary>
    /// Returns the time until the next tooltip update, or <c>null</c> when no further
    /// update should be scheduled (the countdown has elapsed). The returned delay never
    /// exceeds <paramref name="remaining"/>; when the menu is open it is at most one second,
    /// otherwise it reaches the next boundary of the rounded-up remaining minutes.
    /// </summary>
    public static TimeSpan? ComputeNextDelay(TimeSpan remaining, bool isMenuOpen)
    {
        if (remaining <= TimeSpan.Zero)
        {
            return null;
        }

        return isMenuOpen
            ? ComputeMenuOpenDelay(remaining)
            : ComputeMenuClosedDelay(remaining);
    }

    /// <summary>Schedules as if the menu were closed.</summary>
    public static TimeSpan? ComputeNextDelay(TimeSpan remaining) => ComputeNextDelay(remaining, isMenuOpen: false);

    /// <summary>
    /// Fires when the rounded-up minute shown in the tooltip changes. Example: 125 s gives
    /// elapsedInMinute 120 and a 5 s delay; 120 s gives 60 s.
    /// </summary>
    private static TimeSpan? ComputeMenuClosedDelay(TimeSpan remaining)
    {
        // Rounds up so a fractional remainder such as 0.4 s still yields a 1 s delay instead of
        // zero.
        var totalSeconds = (long)Math.Ceiling(remaining.TotalSeconds);
        if (totalSeconds <= 0)
        {
            return null;
        }

        // Start of the current (rounded-up) minute, in seconds.
        var elapsedInMinute = ((totalSeconds + 59) / 60 - 1) * 60;
        var secondsToCrossBoundary = totalSeconds - elapsedInMinute;
        // Guard only; for positive totalSeconds the arithmetic yields 1 to 60.
        if (secondsToCrossBoundary <= 0)
        {
            secondsToCrossBoundary = 1;
        }

        return TimeSpan.FromSeconds(Math.Min(secondsToCrossBoundary, totalSeconds));
    }

    /// <summary>
    /// Under one second the delay is the remaining time itself, so the last tick lands on the
    /// deadline.
    /// </summary>
    private static TimeSpan? ComputeMenuOpenDelay(TimeSpan remaining) =>
        remaining >= TimeSpan.FromSeconds(1) ? TimeSpan.FromSeconds(1) : remaining;
}
