/*
 * Hosts a one-time code box with Confirm and Back buttons and an inline error line. Confirm, or
 * Enter in the box, raises ConfirmRequested; Back raises BackRequested; the owner decides what
 * follows. Confirm is enabled only while the box is enabled and the trimmed code is not empty.
 * SetInputEnabled applies that rule, and so does every text change.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AlwaysAwake.App.Infrastructure.Localization;

namespace AlwaysAwake.App.Presentation.License;

/// <summary>
/// Entry of a one-time code sent by e-mail, shared by the activation, transfer and purchase owner
/// steps. The owner window decides what Confirm and Back do.
/// </summary>
public partial class OtpInputPanel : UserControl
{
    public OtpInputPanel()
    {
        InitializeComponent();
        ConfirmButton.Content = AppResources.Get("Common.Confirm");
        BackButton.Content = AppResources.Get("Otp.Back");
        // Activation mode is applied at construction, so the panel shows a prompt before the owner
        // chooses a mode.
        ApplyOtpMode(OtpInputMode.Activation);
    }

    public event EventHandler? BackRequested;

    public event EventHandler? ConfirmRequested;

    /// <summary>The code as typed, without surrounding spaces.</summary>
    public string OtpValue => OtpTextBox.Text.Trim();

    public void ApplyOtpMode(OtpInputMode mode)
    {
        // The resource key is built from the enum name, so OtpInputMode.Activation reads
        // "Otp.Prompt.Activation".
        PromptTextBlock.Text = AppResources.Get($"Otp.Prompt.{mode}");
    }

    public void ClearOtp()
    {
        OtpTextBox.Text = string.Empty;
        ClearInlineError();
    }

    public void SetInputEnabled(bool enabled)
    {
        OtpTextBox.IsEnabled = enabled;
        BackButton.IsEnabled = enabled;
        // OtpValue is trimmed, so a box holding only spaces leaves Confirm disabled even when
        // input is enabled.
        ConfirmButton.IsEnabled = enabled && OtpValue.Length > 0;
    }

    public void SetInlineError(string message)
    {
        InlineErrorTextBlock.Text = message;
        InlineErrorTextBlock.Visibility = Visibility.Visible;
    }

    private void ClearInlineError()
    {
        InlineErrorTextBlock.Text = string.Empty;
        InlineErrorTextBlock.Visibility = Visibility.Collapsed;
    }

    private void OtpTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // A new edit hides the previous verdict.
        ClearInlineError();
        // Uses the box's own enabled state, so typing while input is disabled cannot enable
        // Confirm.
        ConfirmButton.IsEnabled = OtpTextBox.IsEnabled && OtpValue.Length > 0;
    }

    private void OtpTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter is checked against ConfirmButton.IsEnabled, so it follows the same rule as the
        // button. Marking the key handled keeps it from being processed further.
        if (e.Key == Key.Enter && ConfirmButton.IsEnabled)
        {
            e.Handled = true;
            ConfirmRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    private void ConfirmButton_Click(object sender, RoutedEventArgs e) => ConfirmRequested?.Invoke(this, EventArgs.Empty);

    private void BackButton_Click(object sender, RoutedEventArgs e) => BackRequested?.Invoke(this, EventArgs.Empty);
}
