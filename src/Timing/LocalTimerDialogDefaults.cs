/*
 * Suggests the first whole minute after now in the given zone as the starting date and time of a
 * local-time dialog. Seconds are dropped and the date rolls over, so 23:59:40 gives 00:00 on the
 * next day.
 */
namespace AlwaysAwake.App.Timing;

public static class LocalTimerDialogDefaults
{
    public static (DateOnly Date, int Hour, int Minute) GetInitialLocalDateTime(DateTimeOffset nowUtc, TimeZoneInfo timeZone)
    {
        var localNow = TimeZoneInfo.ConvertTime(nowUtc, timeZone);
        var nextMinute = new DateTime(localNow.Year, localNow.Month, localNow.Day, localNow.Hour, localNow.Minute, 0, DateTimeKind.Unspecified).AddMinutes(1);
        return (DateOnly.FromDateTime(nextMinute), nextMinute.Hour, nextMinute.Minute);
    }
}
