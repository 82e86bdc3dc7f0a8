/*
 * Which local day a deadline falls on, and why computing it can fail.
 */
namespace AlwaysAwake.App.Timing;

public enum LocalDeadlineDayRelation
{
    Today,
    Tomorrow,
    OtherDate
}

public enum DeadlineCalculationFailureKind
{
    None,
    InvalidLocalTimeNotExists
}
