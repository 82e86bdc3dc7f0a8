/*
 * Tags a license check by phase and attempt; Other is the 0 default.
 */
namespace AlwaysAwake.App.Application.License;

public enum LicenseCheckOrigin
{
    Other,
    StartupInitial,
    StartupRetry,
    ResumeInitial,
    ResumeRetry
}
