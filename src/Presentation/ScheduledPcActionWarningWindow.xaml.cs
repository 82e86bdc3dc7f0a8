/*
 * Shows the warning title and a cancel button, and sends both the button and the Escape key to a
 * single CancelClicked event for the owner to handle. The owner changes the title through
 * UpdateTitleText.
 */
using System.Windows;
using System.Windows.Input;

namespace AlwaysAwake.App.Presentation;

public partial class ScheduledPcActionWarningWindow : Window
{
    public ScheduledPcActionWarningWindow(string cancelButtonText)
    {
        InitializeComponent();
        CancelButton.Content = cancelButtonText;
        PreviewKeyDown += Window_PreviewKeyDown;
    }

    public event EventHandler? CancelClicked;

    public string CurrentTitleText => TitleTextBlock.Text;

    public void UpdateTitleText(string text) => TitleTextBlock.Text = text;

    public void SimulateCancelClickForTests() => CancelClicked?.Invoke(this, EventArgs.Empty);

    private void CancelButton_Click(object sender, RoutedEventArgs e) => CancelClicked?.Invoke(this, EventArgs.Empty);

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
        {
            return;
        }

        // Marking Escape handled in the tunnelling preview stops it from reaching controls inside
        // the window.
        e.Handled = true;
        CancelClicked?.Invoke(this, EventArgs.Empty);
    }
}
