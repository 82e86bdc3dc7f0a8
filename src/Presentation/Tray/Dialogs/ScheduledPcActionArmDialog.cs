/*
 * Asks the user to confirm arming a scheduled shutdown or restart. It shows the preview deadline
 * in local time and offers a checkbox for enabling anti-sleep automatically. After a true
 * DialogResult the caller reads AutoEnableAntiSleep.
 */
using System;
using System.Windows;
using AlwaysAwake.App.Domain;
using AlwaysAwake.App.Infrastructure.Localization;

namespace AlwaysAwake.App.Presentation.Tray.Dialogs;

public partial class ScheduledPcActionArmDialog : Window
{
    public ScheduledPcActionArmDialog(ScheduledPcActionArmDialogRequest request, DateTimeOffset previewNowUtc)
    {
        InitializeComponent();
        Title = ResolveTitle(request.ActionType);
        // The deadline is worked out from the previewNowUtc passed in, not from the clock. It is
        // converted to local time and formatted with the culture's short date and time pattern
        // "g".
        ScheduleTextBlock.Text = string.Format(
            AppResources.Get("Dialog.ScheduledPcAction.Arm.Schedule"),
            request.ResolvePreviewDeadlineUtc(previewNowUtc).ToLocalTime().ToString("g"));
        AutoEnableCheckBox.Content = AppResources.Get("Dialog.ScheduledPcAction.Arm.AutoEnable");
        AutoEnableCheckBox.IsChecked = request.DefaultAutoEnableAntiSleep;
        ConfirmButton.Content = AppResources.Get("Common.Confirm");
        CancelButton.Content = AppResources.Get("Common.Cancel");
    }

    /// <summary>
    /// Both an unchecked box and an indeterminate (null) box read as false.
    /// </summary>
    public bool AutoEnableAntiSleep => AutoEnableCheckBox.IsChecked == true;

    private void OnConfirmClick(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }

    /// <summary>
    /// Any action type other than Shutdown gets the restart title.
    /// </summary>
    private static string ResolveTitle(ScheduledPcActionType actionType)
    {
        return actionType == ScheduledPcActionType.Shutdown
            ? AppResources.Get("Dialog.ScheduledPcAction.Arm.Title.Shutdown")
            : AppResources.Get("Dialog.ScheduledPcAction.Arm.Title.Restart");
    }
}
