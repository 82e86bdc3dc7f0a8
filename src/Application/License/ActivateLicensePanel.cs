/*
 * Enumerates eight activation panels; unnumbered values run from 0 in declared order.
 */
namespace AlwaysAwake.App.Application.License;

public enum ActivateLicensePanel
{
    MethodSelect,
    EmailInput,
    LicenseKeyInput,
    OtpInput,
    Success,
    BusinessError,
    TechnicalError,
    TransferDeviceSelect
}
