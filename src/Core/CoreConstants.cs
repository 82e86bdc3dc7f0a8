/*
 * Fixed timer lengths: a one-minute minimum, a seven-day custom maximum, and two preset durations.
 */
namespace AlwaysAwake.App.Core;

public static class CoreConstants
{
	public static readonly TimeSpan MinTimerDuration = TimeSpan.FromMinutes(1);

	public static readonly TimeSpan MaxCustomTimerDuration = TimeSpan.FromDays(7);

	public static readonly TimeSpan PresetDuration30Minutes = TimeSpan.FromMinutes(30);

	public static readonly TimeSpan PresetDuration1Hour = TimeSpan.FromHours(1);
}
