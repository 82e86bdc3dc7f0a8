/*
 * Two ways an activation can begin: by email or by license key.
 */
namespace AlwaysAwake.App.Application.License;

public enum ActivationEntryPath
{
    Email,
    LicenseKey
}
