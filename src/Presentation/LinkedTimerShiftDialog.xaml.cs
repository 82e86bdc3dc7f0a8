/*
 * Asks a Yes/No/Cancel question about shifting a linked timer, and fills the button text and the
 * explanations for the action type from AppResources when it is built. Each button goes through
 * Submit, which records only the first choice, sets the WPF DialogResult and closes the window.
 * OnClosing keeps that choice, and any close without a button leaves Result as Cancel.
 */
using System.ComponentModel;
using System.Windows;
using AlwaysAwake.App.Domain;
using AlwaysAwake.App.Infrastructure.Localization;

namespace AlwaysAwake.App.Presentation;

public partial class LinkedTimerShiftDialog : Window
{
    /// <summary>
    /// Zero until a choice is submitted and one after it, which makes Submit act only once.
    /// </summary>
    private int _submitted;

    public LinkedTimerShiftDialogResult Result { get; private set; } = LinkedTimerShiftDialogResult.Cancel;

    public LinkedTimerShiftDialog(string message, ScheduledPcActionType actionType)
    {
        InitializeComponent();
        Title = AppResources.Get("Product.Name");
        MessageTextBlock.Text = message;
        YesButton.Content = AppResources.Get("Common.Yes");
        NoButton.Content = AppResources.Get("Common.No");
        CancelButton.Content = AppResources.Get("Common.Cancel");
        YesExplanationTextBlock.Text = AppResources.Get(ResolveYesExplanationKey(actionType));
        NoExplanationTextBlock.Text = AppResources.Get(ResolveNoExplanationKey(actionType));
        CancelExplanationTextBlock.Text = AppResources.Get("Confirm.ScheduledPcAction.LinkedTimerShift.Cancel.Explanation");
    }

    /// <summary>
    /// Any action type other than Shutdown gets the Restart explanation, and the No key below does
    /// the same.
    /// </summary>
    private static string ResolveYesExplanationKey(ScheduledPcActionType actionType) =>
        actionType == ScheduledPcActionType.Shutdown
            ? "Confirm.ScheduledPcAction.LinkedTimerShift.Yes.Shutdown"
            : "Confirm.ScheduledPcAction.LinkedTimerShift.Yes.Restart";

    private static string ResolveNoExplanationKey(ScheduledPcActionType actionType) =>
        actionType == ScheduledPcActionType.Shutdown
            ? "Confirm.ScheduledPcAction.LinkedTimerShift.No.Shutdown"
            : "Confirm.ScheduledPcAction.LinkedTimerShift.No.Restart";

    private void YesButton_Click(object sender, RoutedEventArgs e) => Submit(LinkedTimerShiftDialogResult.Yes);

    private void NoButton_Click(object sender, RoutedEventArgs e) => Submit(LinkedTimerShiftDialogResult.No);

    private void CancelButton_Click(object sender, RoutedEventArgs e) => Submit(LinkedTimerShiftDialogResult.Cancel);

    private void Submit(LinkedTimerShiftDialogResult result)
    {
        // Atomically swaps zero for one, so only the first click wins. A second press before the
        // window finishes closing returns without touching Result.
        if (Interlocked.CompareExchange(ref _submitted, 1, 0) != 0)
        {
            return;
        }

        Result = result;
        // Only Yes gives true, and No and Cancel both give false, so a caller that needs to tell
        // them apart must read Result.
        DialogResult = result == LinkedTimerShiftDialogResult.Yes;
        Close();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // The window was closed without any button, so the outcome is Cancel.
        if (_submitted == 0)
        {
            Result = LinkedTimerShiftDialogResult.Cancel;
        }

        base.OnClosing(e);
    }
}
