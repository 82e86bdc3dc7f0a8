/*
 * A handler may claim an anti-sleep deadline before it expires, matched by expected deadline and
 * generation, and reports whether it claimed it.
 */
namespace AlwaysAwake.App.Core;

public enum AntiSleepDeadlinePreExpiryResult
{
    NotClaimed = 0,
    ClaimedAndHandled = 1,
}

public interface IAntiSleepDeadlinePreExpiryHandler
{
    AntiSleepDeadlinePreExpiryResult TryHandlePreExpiry(DateTimeOffset expectedDeadlineUtc, long expectedGeneration);
}
