/*
 * Turns a requested local wall-clock hour and minute into a future UTC deadline in a given time
 * zone, handling daylight-saving gaps and overlaps. One overload picks the next occurrence today
 * or tomorrow; the other uses an explicit local date with no rollover. Both return a
 * LocalTimeDeadlineResult carrying the UTC instant, the requested date and time, and how that date
 * relates to the local today. Every failure uses InvalidLocalTimeNotExists.
 */
namespace AlwaysAwake.App.Timing;

public static class LocalTimeDeadlineCalculator
{
    public static LocalTimeDeadlineResult TryCompute(DateTimeOffset nowUtc, TimeZoneInfo timeZone, int hour, int minute)
    {
        var localNow = TimeZoneInfo.ConvertTime(nowUtc, timeZone);
        var today = localNow.Date;

        // Tries today first, then tomorrow. Example: with local now 14:30, target 09:00 gives
        // today's 09:00, which is not after now, so tomorrow's 09:00 is returned as Tomorrow;
        // target 15:00 returns today's 15:00.
        for (var dayOffset = 0; dayOffset <= 1; dayOffset++)
        {
            var day = today.AddDays(dayOffset);
            // Unspecified kind makes the TimeZoneInfo calls read the value as wall-clock time in
            // timeZone rather than as UTC or machine-local time.
            var candidate = new DateTime(day.Year, day.Month, day.Day, hour, minute, 0, DateTimeKind.Unspecified);

            if (timeZone.IsInvalidTime(candidate))
            {
                // A skipped time that is still ahead of now today fails rather than moving to
                // tomorrow. One that has already passed today, for example target 02:30 checked at
                // 10:00, rolls over to tomorrow.
                if (dayOffset == 0 && IsWallClockAheadToday(hour, minute, localNow))
                {
                    return LocalTimeDeadlineResult.Fail(DeadlineCalculationFailureKind.InvalidLocalTimeNotExists);
                }

                if (dayOffset == 1)
                {
                    return LocalTimeDeadlineResult.Fail(DeadlineCalculationFailureKind.InvalidLocalTimeNotExists);
                }

                continue;
            }

            DateTimeOffset deadlineUtc;
            // Ambiguous times are handled here because ConvertTimeToUtc alone would take the
            // standard-time offset; both possible instants are tried instead.
            if (timeZone.IsAmbiguousTime(candidate))
            {
                var offsets = timeZone.GetAmbiguousTimeOffsets(candidate);
                var first = new DateTimeOffset(candidate, offsets[0]).ToUniversalTime();
                var second = new DateTimeOffset(candidate, offsets[1]).ToUniversalTime();
                // Example: 01:30 repeated with offsets -04:00 and -05:00 gives 05:30Z and 06:30Z.
                // At 05:45Z the second is chosen; at 07:00Z neither is, so the next day is tried.
                var nearest = ChooseNearestFutureUtc(nowUtc, first, second);
                if (nearest is null)
                {
                    if (dayOffset == 1)
                    {
                        return LocalTimeDeadlineResult.Fail(DeadlineCalculationFailureKind.InvalidLocalTimeNotExists);
                    }

                    continue;
                }

                var dayRelation = dayOffset == 0 ? LocalDeadlineDayRelation.Today : LocalDeadlineDayRelation.Tomorrow;
                return LocalTimeDeadlineResult.Success(nearest.Value, dayRelation, DateOnly.FromDateTime(day), new TimeOnly(hour, minute));
            }

            deadlineUtc = TimeZoneInfo.ConvertTimeToUtc(candidate, timeZone);
            // A deadline exactly equal to now counts as past.
            if (deadlineUtc <= nowUtc)
            {
                if (dayOffset == 1)
                {
                    return LocalTimeDeadlineResult.Fail(DeadlineCalculationFailureKind.InvalidLocalTimeNotExists);
                }

                continue;
            }

            var relation = dayOffset == 0 ? LocalDeadlineDayRelation.Today : LocalDeadlineDayRelation.Tomorrow;
            return LocalTimeDeadlineResult.Success(deadlineUtc, relation, DateOnly.FromDateTime(day), new TimeOnly(hour, minute));
        }

        return LocalTimeDeadlineResult.Fail(DeadlineCalculationFailureKind.InvalidLocalTimeNotExists);
    }

    public static LocalTimeDeadlineResult TryCompute(
        DateTimeOffset nowUtc,
        TimeZoneInfo timeZone,
        DateOnly localDate,
        int hour,
        int minute)
    {
        var localNow = TimeZoneInfo.ConvertTime(nowUtc, timeZone);
        var localToday = DateOnly.FromDateTime(localNow.DateTime);
        // No rollover here: an invalid time, a past time, or an ambiguous time with both instants
        // past all fail.
        var candidate = new DateTime(localDate.Year, localDate.Month, localDate.Day, hour, minute, 0, DateTimeKind.Unspecified);

        if (timeZone.IsInvalidTime(candidate))
        {
            return LocalTimeDeadlineResult.Fail(DeadlineCalculationFailureKind.InvalidLocalTimeNotExists);
        }

        if (timeZone.IsAmbiguousTime(candidate))
        {
            var offsets = timeZone.GetAmbiguousTimeOffsets(candidate);
            var first = new DateTimeOffset(candidate, offsets[0]).ToUniversalTime();
            var second = new DateTimeOffset(candidate, offsets[1]).ToUniversalTime();
            var nearest = ChooseNearestFutureUtc(nowUtc, first, second);
            if (nearest is null)
            {
                return LocalTimeDeadlineResult.Fail(DeadlineCalculationFailureKind.InvalidLocalTimeNotExists);
            }

            var relation = ResolveDayRelation(localDate, localToday);
            return LocalTimeDeadlineResult.Success(nearest.Value, relation, localDate, new TimeOnly(hour, minute));
        }

        var deadlineUtc = TimeZoneInfo.ConvertTimeToUtc(candidate, timeZone);
        if (deadlineUtc <= nowUtc)
        {
            return LocalTimeDeadlineResult.Fail(DeadlineCalculationFailureKind.InvalidLocalTimeNotExists);
        }

        var dayRelation = ResolveDayRelation(localDate, localToday);
        return LocalTimeDeadlineResult.Success(deadlineUtc, dayRelation, localDate, new TimeOnly(hour, minute));
    }

    /// <summary>
    /// Example: with local today the 2nd, a date of the 3rd gives Tomorrow and a date of the 5th
    /// gives OtherDate.
    /// </summary>
    private static LocalDeadlineDayRelation ResolveDayRelation(DateOnly localDate, DateOnly localToday)
    {
        if (localDate == localToday)
        {
            return LocalDeadlineDayRelation.Today;
        }

        return localDate == localToday.AddDays(1)
            ? LocalDeadlineDayRelation.Tomorrow
            : LocalDeadlineDayRelation.OtherDate;
    }

    /// <summary>
    /// Compares only hour and minute; a target in the same minute as now counts as not ahead.
    /// </summary>
    private static bool IsWallClockAheadToday(int hour, int minute, DateTimeOffset localNow)
    {
        return hour > localNow.Hour || (hour == localNow.Hour && minute > localNow.Minute);
    }

    /// <summary>
    /// Returns the earlier of the instants strictly after nowUtc, or null when neither is; the
    /// order of the two arguments does not matter.
    /// </summary>
    private static DateTimeOffset? ChooseNearestFutureUtc(DateTimeOffset nowUtc, DateTimeOffset first, DateTimeOffset second)
    {
        DateTimeOffset? nearest = null;

        if (first > nowUtc)
        {
            nearest = first;
        }

        if (second > nowUtc && (nearest is null || second < nearest.Value))
        {
            nearest = second;
        }

        return nearest;
    }
}
