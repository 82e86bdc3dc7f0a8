/*
 * Three results of loading transfer devices; Success is the 0 default.
 */
namespace AlwaysAwake.App.Domain.License;

public enum TransferDevicesLoadOutcome
{
    Success,
    BusinessError,
    TechnicalError
}
