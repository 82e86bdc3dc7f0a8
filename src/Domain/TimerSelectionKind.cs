/*
 * Six timer choices: none, until manual off, two presets, custom duration, local date-time.
 */
namespace AlwaysAwake.App.Domain;

public enum TimerSelectionKind
{
    None,
    UntilManualOff,
    Preset30Minutes,
    Preset1Hour,
    CustomDuration,
    UntilLocalDateTime
}
