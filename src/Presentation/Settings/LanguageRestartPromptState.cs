/*
 * Keeps process-wide memory of the restart prompt: the pending language the user dismissed and the
 * one still awaiting a restart retry. The prompt is hidden when the pending language would not
 * change the startup language, or when that exact value was dismissed and has no retry pending.
 * Reselecting the already applied value is processed only while a retry is pending for it.
 */
using AlwaysAwake.App.Infrastructure.Localization;

namespace AlwaysAwake.App.Presentation.Settings;

public static class LanguageRestartPromptState
{
    private static UiLanguagePreference? _dismissedPendingConfigured;
    private static UiLanguagePreference? _restartRetryPending;

    public static bool ShouldShowRestartPrompt(
        UiLanguagePreference pendingConfigured,
        EffectiveUiLanguage pendingEffective)
    {
        if (pendingEffective == LanguageSessionState.EffectiveLanguageAtStartup)
        {
            return false;
        }

        if (_dismissedPendingConfigured == pendingConfigured
            && _restartRetryPending != pendingConfigured)
        {
            return false;
        }

        return true;
    }

    public static bool ShouldProcessLanguageSelection(
        UiLanguagePreference requested,
        UiLanguagePreference lastApplied)
    {
        if (requested != lastApplied)
        {
            return true;
        }

        return _restartRetryPending == requested;
    }

    public static void MarkDismissed(UiLanguagePreference pendingConfigured)
    {
        _dismissedPendingConfigured = pendingConfigured;
        // Dismissing drops any pending retry, so the same value stays suppressed until a new retry
        // is marked.
        _restartRetryPending = null;
    }

    public static void MarkRestartRetryPending(UiLanguagePreference pendingConfigured)
    {
        _restartRetryPending = pendingConfigured;
    }

    public static void ClearDismissed()
    {
        _dismissedPendingConfigured = null;
    }

    internal static void ResetForTests()
    {
        _dismissedPendingConfigured = null;
        _restartRetryPending = null;
    }
}
