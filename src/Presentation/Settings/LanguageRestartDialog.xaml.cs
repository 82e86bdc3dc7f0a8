/*
 * Modal prompt asking whether to restart now after a language change, exposing the choice as
 * Result. The first button click to win the compare-exchange on _submitted sets Result and
 * DialogResult and closes the window; later clicks return early. Closing by any other route leaves
 * Result as Later.
 */
using System.ComponentModel;
using System.Windows;
using AlwaysAwake.App.Infrastructure.Localization;

namespace AlwaysAwake.App.Presentation.Settings;

public partial class LanguageRestartDialog : Window
{
    private int _submitted;

    public LanguageRestartDialogResult Result { get; private set; }

    public LanguageRestartDialog()
    {
        InitializeComponent();
        Title = AppResources.Get("Product.Name");
        PromptTextBlock.Text = AppResources.Get("Settings.Language.RestartPrompt");
        RestartNowButton.Content = AppResources.Get("Settings.Language.RestartNow");
        LaterButton.Content = AppResources.Get("Settings.Language.RestartLater");
    }

    private void RestartNowButton_Click(object sender, RoutedEventArgs e)
    {
        // Guards against a second click arriving before the window has closed, so the first choice
        // cannot be overwritten.
        if (Interlocked.CompareExchange(ref _submitted, 1, 0) != 0)
        {
            return;
        }

        Result = LanguageRestartDialogResult.RestartNow;
        DialogResult = true;
        Close();
    }

    private void LaterButton_Click(object sender, RoutedEventArgs e)
    {
        if (Interlocked.CompareExchange(ref _submitted, 1, 0) != 0)
        {
            return;
        }

        Result = LanguageRestartDialogResult.Later;
        DialogResult = false;
        Close();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // A button handler sets the flag before closing, so only a close by another route, such as
        // the title bar button, falls back to Later here.
        if (_submitted == 0)
        {
            Result = LanguageRestartDialogResult.Later;
        }

        base.OnClosing(e);
    }
}
