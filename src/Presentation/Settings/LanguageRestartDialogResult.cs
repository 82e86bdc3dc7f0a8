/*
 * User's choice after a language change: restart later (0) or now.
 */
namespace AlwaysAwake.App.Presentation.Settings;

public enum LanguageRestartDialogResult
{
    Later = 0,
    RestartNow = 1,
}
