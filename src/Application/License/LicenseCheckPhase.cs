/*
 * Two license-check phases; Startup is 0 and therefore the default value.
 */
namespace AlwaysAwake.App.Application.License;

public enum LicenseCheckPhase
{
    Startup,
    Resume
}
