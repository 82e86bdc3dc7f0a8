/*
 * Collects an hours and a minutes value, checks each field and then the combined duration, and on
 * success stores the result in SelectedDuration and closes with a true result. Each field is
 * padded when it loses focus, and the OK click pads both fields again before parsing. The first
 * failing check puts its message in ErrorText and passes a log code to the callback. Any edit to
 * either box hides the message.
 */
using System;
using System.Windows;
using AlwaysAwake.App.Infrastructure.Localization;

namespace AlwaysAwake.App.Presentation.Tray.Dialogs;

public partial class CustomDurationDialog : Window
{
    /// <summary>
    /// The hours field is padded to three digits and the minutes field to two, both on focus loss
    /// and before parsing on OK.
    /// </summary>
    private const int HoursPadWidth = 3;
    private const int MinutesPadWidth = 2;
    /// <summary>
    /// Gets the log code of each validation failure; it may be null, since it is only called
    /// through a null-conditional invoke.
    /// </summary>
    private readonly Action<string> _onValidationFailed;

    public CustomDurationDialog(Action<string> onValidationFailed)
    {
        InitializeComponent();
        Title = AppResources.Get("Dialog.CustomDuration.Title");
        HoursUnitLabel.Text = AppResources.Get("Dialog.Time.HoursShort");
        MinutesUnitLabel.Text = AppResources.Get("Dialog.Time.MinutesShort");
        OkButton.Content = AppResources.Get("Common.Ok");
        CancelButton.Content = AppResources.Get("Common.Cancel");
        _onValidationFailed = onValidationFailed;
        WireTimeField(HoursBox, HoursPadWidth);
        WireTimeField(MinutesBox, MinutesPadWidth);
    }

    public TimeSpan? SelectedDuration { get; private set; }

    /// <summary>
    /// Sets up one field: a digit-only filter, padding to padWidth when the box loses focus, and
    /// clearing the error on any text change.
    /// </summary>
    private void WireTimeField(System.Windows.Controls.TextBox textBox, int padWidth)
    {
        TimerDialogTimeInputHelper.AttachDigitOnly(textBox);
        textBox.LostFocus += (_, _) => TimerDialogTimeInputHelper.ApplyPaddingToTextBox(textBox, padWidth);
        textBox.TextChanged += (_, _) => ClearError();
    }

    private void OnOkClick(object sender, RoutedEventArgs e)
    {
        // Clearing first means a successful OK leaves no stale message, and a failed OK shows only
        // the message for its own failure.
        ClearError();
        // Padding is applied here as well, so the parsed text is padded even when LostFocus has
        // not fired for the box being edited.
        TimerDialogTimeInputHelper.ApplyPaddingToTextBox(HoursBox, HoursPadWidth);
        TimerDialogTimeInputHelper.ApplyPaddingToTextBox(MinutesBox, MinutesPadWidth);

        // Hours are checked before minutes and each failure returns at once, so the user sees only
        // one message at a time.
        if (!TimerDialogTimeInputHelper.TryParseCustomHoursField(HoursBox.Text, out var hours, out var hoursError))
        {
            ShowInputError(hoursError);
            return;
        }

        if (!TimerDialogTimeInputHelper.TryParseMinutesField(MinutesBox.Text, out var minutes, out var minutesError))
        {
            ShowInputError(minutesError);
            return;
        }

        // For example, hours 1 and minutes 30 give 01:30:00. The timing validator judges only this
        // total, after both fields have parsed.
        var duration = TimeSpan.FromHours(hours) + TimeSpan.FromMinutes(minutes);
        if (!Timing.TimerDurationValidator.TryValidate(duration, out var failure))
        {
            ShowTimingError(failure);
            return;
        }

        // SelectedDuration is set before DialogResult because setting DialogResult closes the
        // dialog. On cancel or failure the property stays null.
        SelectedDuration = duration;
        DialogResult = true;
    }

    private void ShowInputError(TimerInputErrorKind kind)
    {
        ErrorText.Text = TimerUserMessages.For(kind);
        ErrorText.Visibility = Visibility.Visible;
        _onValidationFailed?.Invoke(TimerUserMessages.ValidationLogCode(kind));
    }

    private void ShowTimingError(Timing.TimerValidationErrorKind kind)
    {
        ErrorText.Text = TimerUserMessages.For(kind);
        ErrorText.Visibility = Visibility.Visible;
        _onValidationFailed?.Invoke(TimerUserMessages.ValidationLogCode(kind));
    }

    /// <summary>
    /// Collapsed, rather than Hidden, removes the error line from the layout.
    /// </summary>
    private void ClearError()
    {
        ErrorText.Text = string.Empty;
        ErrorText.Visibility = Visibility.Collapsed;
    }
}
