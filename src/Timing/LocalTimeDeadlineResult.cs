/*
 * Immutable outcome of a local-time deadline computation, created only through Success or Fail.
 * Success carries the UTC deadline, the day relation, and the requested local date and wall-clock
 * time, with FailureKind None. Fail carries only the failure kind.
 */
namespace AlwaysAwake.App.Timing;

public readonly struct LocalTimeDeadlineResult
{
    public bool Succeeded { get; }

    public DateTimeOffset DeadlineUtc { get; }

    public DeadlineCalculationFailureKind FailureKind { get; }

    public LocalDeadlineDayRelation DayRelation { get; }

    public DateOnly LocalDate { get; }

    public TimeOnly LocalDisplayTime { get; }

    private LocalTimeDeadlineResult(
        bool succeeded,
        DateTimeOffset deadlineUtc,
        DeadlineCalculationFailureKind failureKind,
        LocalDeadlineDayRelation dayRelation,
        DateOnly localDate,
        TimeOnly localDisplayTime)
    {
        Succeeded = succeeded;
        DeadlineUtc = deadlineUtc;
        FailureKind = failureKind;
        DayRelation = dayRelation;
        LocalDate = localDate;
        LocalDisplayTime = localDisplayTime;
    }

    public static LocalTimeDeadlineResult Success(
        DateTimeOffset deadlineUtc,
        LocalDeadlineDayRelation dayRelation,
        DateOnly localDate,
        TimeOnly localDisplayTime)
        => new(true, deadlineUtc, DeadlineCalculationFailureKind.None, dayRelation, localDate, localDisplayTime);

    /// <summary>
    /// The other fields hold defaults and DayRelation reads Today, so callers must check Succeeded
    /// before using them.
    /// </summary>
    public static LocalTimeDeadlineResult Fail(DeadlineCalculationFailureKind failureKind)
        => new(false, default, failureKind, LocalDeadlineDayRelation.Today, default, default);
}
