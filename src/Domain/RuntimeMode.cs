/*
 * Three runtime modes, from Passive (0, the default) to preventing sleep with display on.
 */
namespace AlwaysAwake.App.Domain;

public enum RuntimeMode
{
    Passive,
    PreventSleep,
    PreventSleepAndKeepDisplayOn
}
