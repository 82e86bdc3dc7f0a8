/*
 * Three health levels, from Ok (the 0 default) to ErrorStopped.
 */
namespace AlwaysAwake.App.Domain;

public enum HealthState
{
    Ok,
    Warning,
    ErrorStopped
}
