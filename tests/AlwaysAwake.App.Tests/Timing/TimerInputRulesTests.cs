/*
 * Covers the timer input rules: custom duration bounds, deadline validation, converting a local
 * wall-clock time in a fixed zone to a UTC deadline, and parsing the dialog's hour and minute
 * fields. The maximum is inclusive for both durations and deadlines, while a deadline equal to now
 * is rejected. Berlin is used so that summer-time offsets and the spring-forward gap give fixed
 * values to check.
 */
using AlwaysAwake.App.Core;
using AlwaysAwake.App.Presentation.Tray;
using AlwaysAwake.App.Timing;
using Xunit;

namespace AlwaysAwake.App.Tests.Timing;

public sealed class TimerInputRulesTests
{
    private static readonly TimeZoneInfo Berlin = TimeZoneInfo.FindSystemTimeZoneById("Europe/Berlin");

    [Fact]
    public void CustomDuration_AcceptsBothBoundsAndRejectsOutside()
    {
        Assert.True(TimerDurationValidator.TryValidate(CoreConstants.MinTimerDuration, out _));
        Assert.True(TimerDurationValidator.TryValidate(CoreConstants.MaxCustomTimerDuration, out _));

        // One second below the minimum already fails, so the lower bound is exact to the second.
        Assert.False(TimerDurationValidator.TryValidate(CoreConstants.MinTimerDuration - TimeSpan.FromSeconds(1), out var shortKind));
        Assert.Equal(TimerValidationErrorKind.DurationTooShort, shortKind);
        Assert.False(TimerDurationValidator.TryValidate(CoreConstants.MaxCustomTimerDuration + TimeSpan.FromMinutes(1), out var longKind));
        Assert.Equal(TimerValidationErrorKind.DurationTooLong, longKind);
    }

    [Fact]
    public void Deadline_MustBeStrictlyFutureAndWithinMaximum()
    {
        var now = new DateTimeOffset(2026, 6, 10, 10, 0, 0, TimeSpan.Zero);

        Assert.False(TimerDeadlineValidator.TryValidateUtcDeadline(now, now, out var nowKind));
        Assert.Equal(TimerValidationErrorKind.DeadlineNotInFuture, nowKind);
        Assert.True(TimerDeadlineValidator.TryValidateUtcDeadline(now + CoreConstants.MaxCustomTimerDuration, now, out _));
        Assert.False(TimerDeadlineValidator.TryValidateUtcDeadline(now + CoreConstants.MaxCustomTimerDuration + TimeSpan.FromMinutes(1), now, out var farKind));
        Assert.Equal(TimerValidationErrorKind.DeadlineTooFar, farKind);
    }

    [Fact]
    public void UntilTime_PastTimeRollsToTomorrowAndFutureTimeStaysToday()
    {
        var now = new DateTimeOffset(2026, 6, 10, 10, 0, 0, TimeSpan.Zero); // 12:00 CEST

        // 10:00 UTC is 12:00 local, so 11:00 has passed and rolls to the next day; 11:00 CEST is
        // 09:00 UTC.
        var past = LocalTimeDeadlineCalculator.TryCompute(now, Berlin, 11, 0);
        Assert.True(past.Succeeded);
        Assert.Equal(LocalDeadlineDayRelation.Tomorrow, past.DayRelation);
        Assert.Equal(new DateTimeOffset(2026, 6, 11, 9, 0, 0, TimeSpan.Zero), past.DeadlineUtc);

        // 13:30 local is still ahead today and maps to 11:30 UTC.
        var later = LocalTimeDeadlineCalculator.TryCompute(now, Berlin, 13, 30);
        Assert.Equal(LocalDeadlineDayRelation.Today, later.DayRelation);
        Assert.Equal(new DateTimeOffset(2026, 6, 10, 11, 30, 0, TimeSpan.Zero), later.DeadlineUtc);
    }

    [Fact]
    public void UntilTime_GapAheadTodayFailsInsteadOfMovingADay()
    {
        var now = new DateTimeOffset(2026, 3, 29, 0, 30, 0, TimeSpan.Zero); // 01:30 CET, clocks jump 02:00 -> 03:00

        // 02:30 does not exist that night; the calculator reports the gap instead of choosing
        // 02:30 on the next day.
        var result = LocalTimeDeadlineCalculator.TryCompute(now, Berlin, 2, 30);

        Assert.False(result.Succeeded);
        Assert.Equal(DeadlineCalculationFailureKind.InvalidLocalTimeNotExists, result.FailureKind);
    }

    [Fact]
    public void UntilTime_ExplicitDateInThePastFailsWithoutRollover()
    {
        var now = new DateTimeOffset(2026, 6, 10, 10, 0, 0, TimeSpan.Zero);

        // With an explicit date, 11:00 on today's date is already past, and the call fails rather
        // than moving to another day.
        var result = LocalTimeDeadlineCalculator.TryCompute(now, Berlin, new DateOnly(2026, 6, 10), 11, 0);

        Assert.False(result.Succeeded);
    }

    [Fact]
    public void TimeFields_EmptyOrOutOfRangeAreRejected()
    {
        // Hour fields for a clock time reject an empty value and 24, and minutes reject 60. The
        // custom-duration hour field accepts 30, which is beyond a clock hour.
        Assert.False(TimerDialogTimeInputHelper.TryParseLocalHoursField("", out _, out var emptyKind));
        Assert.Equal(TimerInputErrorKind.InvalidHours, emptyKind);
        Assert.False(TimerDialogTimeInputHelper.TryParseLocalHoursField("24", out _, out _));
        Assert.False(TimerDialogTimeInputHelper.TryParseMinutesField("60", out _, out var minuteKind));
        Assert.Equal(TimerInputErrorKind.InvalidMinutes, minuteKind);
        Assert.True(TimerDialogTimeInputHelper.TryParseCustomHoursField("30", out var hours, out _));
        Assert.Equal(30, hours);
    }
}
