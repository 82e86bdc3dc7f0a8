/*
 * Limits logging of notification setting read failures per setting name, so a run of consecutive
 * failures logs once. Each name keeps two flags; a failure is logged only if the previous failure
 * was followed by a success, or there was none.
 */
using AlwaysAwake.App.Infrastructure.Logging;
using AlwaysAwake.App.Infrastructure.Settings;

namespace AlwaysAwake.App.Presentation.Settings;

public sealed class NotificationDiagnosticLogState
{
    private sealed class NameState
    {
        public bool LastWasReadError;
        public bool HadSuccessfulSinceLastError;
    }

    private readonly Dictionary<string, NameState> _states = new(StringComparer.Ordinal);

    public void ObserveRead(
        ILocalLogger logger,
        string name,
        RestorePreferenceReadResult result)
    {
        if (result.Outcome == RestorePreferenceReadOutcome.Ok)
        {
            MarkReadSucceeded(name);
            return;
        }

        var state = GetOrCreate(name);
        // Example: fail, fail, ok, fail logs on the first and fourth reads; the second is
        // suppressed because no success came between, and the success never clears
        // LastWasReadError.
        if (state.LastWasReadError && !state.HadSuccessfulSinceLastError)
        {
            return;
        }

        logger.LogNotificationSettingReadFailed(name);
        state.LastWasReadError = true;
        state.HadSuccessfulSinceLastError = false;
    }

    public void MarkReadSucceeded(string name)
    {
        var state = GetOrCreate(name);
        state.HadSuccessfulSinceLastError = true;
    }

    private NameState GetOrCreate(string name)
    {
        if (!_states.TryGetValue(name, out var state))
        {
            state = new NameState();
            _states[name] = state;
        }

        return state;
    }
}
