/*
 * Five activation results; Success is 0, so it is the default value.
 */
namespace AlwaysAwake.App.Domain.License;

public enum ActivationOutcome
{
    Success,
    SeatLimitReached,
    RequiresTransfer,
    Error,
    BusinessError
}
