/*
 * Orchestrator failure kinds, numbered explicitly so None stays 0, the default.
 */
namespace AlwaysAwake.App.Core;

public enum OrchestratorFailureKind
{
    None = 0,
    Busy = 1,
    StaleState = 2,
    InvalidRequest = 3,
    PreferenceReadError = 4,
    ValidationFailed = 5,
}
