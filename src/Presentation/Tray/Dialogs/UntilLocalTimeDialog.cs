/*
 * Dialog for picking a local date and hour/minute at which a timer ends, returning the deadline in
 * UTC. It reads now from the injected TimeProvider and converts it to the given time zone to bound
 * the date picker from today to seven days ahead and to prefill the fields. Each edit of the date
 * or time fields recomputes a preview through UntilLocalTimeDialogLogic, using the same calculator
 * and validator as OK. OK reports the first failing step in the error text and to the optional
 * callback, or stores SelectedDeadlineUtc and sets DialogResult.
 */
using System.Windows;
using System.Windows.Controls;
using AlwaysAwake.App.Infrastructure.Localization;
using AlwaysAwake.App.Timing;

namespace AlwaysAwake.App.Presentation.Tray.Dialogs;

public partial class UntilLocalTimeDialog : Window
{
    private const int HoursPadWidth = 2;
    private const int MinutesPadWidth = 2;
    /// <summary>
    /// Date picker bound: with today as the 10th, AddDays gives the 17th as the last day shown.
    /// </summary>
    private const int MaxAllowedDaysAhead = 7;

    private readonly TimeProvider _timeProvider;
    private readonly TimeZoneInfo _timeZone;
    private readonly DateOnly _localToday;
    /// <summary>
    /// Optional; receives a validation log code each time an error is shown.
    /// </summary>
    private readonly Action<string>? _onValidationFailed;

    public UntilLocalTimeDialog(
        TimeProvider timeProvider,
        TimeZoneInfo timeZone,
        Action<string>? onValidationFailed)
    {
        InitializeComponent();
        Title = AppResources.Get("Dialog.UntilLocalTime.Title");
        HoursUnitLabel.Text = AppResources.Get("Dialog.Time.HoursShort");
        MinutesUnitLabel.Text = AppResources.Get("Dialog.Time.MinutesShort");
        OkButton.Content = AppResources.Get("Common.Ok");
        CancelButton.Content = AppResources.Get("Common.Cancel");

        _timeProvider = timeProvider;
        _timeZone = timeZone;
        _onValidationFailed = onValidationFailed;

        var nowUtc = _timeProvider.GetUtcNow();
        var localNow = TimeZoneInfo.ConvertTime(nowUtc, _timeZone);
        // Today is taken in the dialog's time zone, not the machine's, and is fixed for the
        // dialog's lifetime.
        _localToday = DateOnly.FromDateTime(localNow.DateTime);
        var maxAllowedDate = _localToday.AddDays(MaxAllowedDaysAhead);

        DatePickerControl.DisplayDateStart = _localToday.ToDateTime(TimeOnly.MinValue);
        DatePickerControl.DisplayDateEnd = maxAllowedDate.ToDateTime(TimeOnly.MinValue);

        var initial = LocalTimerDialogDefaults.GetInitialLocalDateTime(nowUtc, _timeZone);
        DatePickerControl.SelectedDate = initial.Date.ToDateTime(TimeOnly.MinValue);
        HoursBox.Text = initial.Hour.ToString($"D{HoursPadWidth}");
        MinutesBox.Text = initial.Minute.ToString($"D{MinutesPadWidth}");

        WireTimeField(HoursBox, HoursPadWidth);
        WireTimeField(MinutesBox, MinutesPadWidth);
        // Handlers are attached after the fields are filled, so this call produces the first
        // preview.
        UpdatePreview();
    }

    public DateTimeOffset? SelectedDeadlineUtc { get; private set; }

    private void WireTimeField(TextBox textBox, int padWidth)
    {
        TimerDialogTimeInputHelper.AttachDigitOnly(textBox);
        // Padding waits for focus loss, so typing 5 is not turned into 05 while the user is still
        // typing.
        textBox.LostFocus += (_, _) => TimerDialogTimeInputHelper.ApplyPaddingToTextBox(textBox, padWidth);
        textBox.TextChanged += (_, _) => UpdatePreview();
    }

    private void OnDatePickerChanged(object? sender, SelectionChangedEventArgs e)
    {
        UpdatePreview();
    }

    /// <summary>
    /// Read fresh on each call so preview and validation compare against the current time.
    /// </summary>
    private DateTimeOffset GetNowUtc() => _timeProvider.GetUtcNow();

    private void UpdatePreview()
    {
        // Any edit hides an earlier OK error so a stale message does not sit beside changed input;
        // preview failures just blank the preview.
        ClearError();

        if (!UntilLocalTimeDialogLogic.TryParseSelectedDate(DatePickerControl.SelectedDate, out var localDate, out _))
        {
            PreviewText.Text = string.Empty;
            return;
        }

        if (!TimerDialogTimeInputHelper.TryParseLocalHoursField(HoursBox.Text, out var hour, out _)
            || !TimerDialogTimeInputHelper.TryParseMinutesField(MinutesBox.Text, out var minute, out _))
        {
            PreviewText.Text = string.Empty;
            return;
        }

        if (!UntilLocalTimeDialogLogic.TryBuildPreview(GetNowUtc(), _timeZone, localDate, hour, minute, out var preview))
        {
            PreviewText.Text = string.Empty;
            return;
        }

        PreviewText.Text = preview;
    }

    private void OnOkClick(object sender, RoutedEventArgs e)
    {
        ClearError();
        // Pads both fields first so parsing sees normalized two-digit text even if focus never
        // left a field.
        TimerDialogTimeInputHelper.ApplyPaddingToTextBox(HoursBox, HoursPadWidth);
        TimerDialogTimeInputHelper.ApplyPaddingToTextBox(MinutesBox, MinutesPadWidth);

        // Checks run in the order date, hours, minutes, then deadline; the first failure is shown
        // and the rest are skipped.
        if (!UntilLocalTimeDialogLogic.TryParseSelectedDate(DatePickerControl.SelectedDate, out var localDate, out var dateError))
        {
            ShowInputError(dateError);
            return;
        }

        if (!TimerDialogTimeInputHelper.TryParseLocalHoursField(HoursBox.Text, out var hour, out var hoursError))
        {
            ShowInputError(hoursError);
            return;
        }

        if (!TimerDialogTimeInputHelper.TryParseMinutesField(MinutesBox.Text, out var minute, out var minutesError))
        {
            ShowInputError(minutesError);
            return;
        }

        if (!UntilLocalTimeDialogLogic.TryBuildDeadline(
                GetNowUtc(),
                _timeZone,
                localDate,
                hour,
                minute,
                out var deadlineUtc,
                out var inputError,
                out var calculationError,
                out var validationError))
        {
            // Error kinds are checked in the order TryBuildDeadline can fail, so the message
            // matches the step that stopped it; if no earlier kind is set, the validator's kind is
            // shown.
            if (inputError != TimerInputErrorKind.None)
            {
                ShowInputError(inputError);
                return;
            }

            if (calculationError != DeadlineCalculationFailureKind.None)
            {
                ShowDeadlineError(calculationError);
                return;
            }

            ShowTimingError(validationError);
            return;
        }

        SelectedDeadlineUtc = deadlineUtc;
        // Setting DialogResult closes the modal dialog; SelectedDeadlineUtc stays null when the
        // dialog is cancelled.
        DialogResult = true;
    }

    /// <summary>
    /// The three Show methods differ only in the error enum handed to TimerUserMessages; each shows
    /// the text and reports the log code.
    /// </summary>
    private void ShowInputError(TimerInputErrorKind kind)
    {
        ErrorText.Text = TimerUserMessages.For(kind);
        ErrorText.Visibility = Visibility.Visible;
        _onValidationFailed?.Invoke(TimerUserMessages.ValidationLogCode(kind));
    }

    private void ShowTimingError(TimerValidationErrorKind kind)
    {
        ErrorText.Text = TimerUserMessages.For(kind);
        ErrorText.Visibility = Visibility.Visible;
        _onValidationFailed?.Invoke(TimerUserMessages.ValidationLogCode(kind));
    }

    private void ShowDeadlineError(DeadlineCalculationFailureKind kind)
    {
        ErrorText.Text = TimerUserMessages.For(kind);
        ErrorText.Visibility = Visibility.Visible;
        _onValidationFailed?.Invoke(TimerUserMessages.ValidationLogCode(kind));
    }

    private void ClearError()
    {
        ErrorText.Text = string.Empty;
        ErrorText.Visibility = Visibility.Collapsed;
    }
}

internal static class UntilLocalTimeDialogLogic
{
    public static bool TryParseSelectedDate(
        DateTime? selectedDate,
        out DateOnly localDate,
        out TimerInputErrorKind errorKind)
    {
        // A null picker value, as when the date box is cleared, is reported as InvalidDate.
        if (selectedDate is not { } date)
        {
            localDate = default;
            errorKind = TimerInputErrorKind.InvalidDate;
            return false;
        }

        // FromDateTime drops the time of day; the picked date is used as a date in the dialog's
        // time zone without conversion.
        localDate = DateOnly.FromDateTime(date);
        errorKind = TimerInputErrorKind.None;
        return true;
    }

    public static bool TryBuildDeadline(
        DateTimeOffset nowUtc,
        TimeZoneInfo timeZone,
        DateOnly localDate,
        int hour,
        int minute,
        out DateTimeOffset deadlineUtc,
        out TimerInputErrorKind inputError,
        out DeadlineCalculationFailureKind calculationError,
        out TimerValidationErrorKind validationError)
    {
        deadlineUtc = default;
        inputError = TimerInputErrorKind.None;
        calculationError = DeadlineCalculationFailureKind.None;
        validationError = TimerValidationErrorKind.None;

        var result = LocalTimeDeadlineCalculator.TryCompute(nowUtc, timeZone, localDate, hour, minute);
        if (!result.Succeeded)
        {
            calculationError = result.FailureKind;
            return false;
        }

        // A computed deadline still has to pass the validator against the same nowUtc before it is
        // returned.
        if (!TimerDeadlineValidator.TryValidateUtcDeadline(result.DeadlineUtc, nowUtc, out validationError))
        {
            return false;
        }

        deadlineUtc = result.DeadlineUtc;
        return true;
    }

    public static bool TryBuildPreview(
        DateTimeOffset nowUtc,
        TimeZoneInfo timeZone,
        DateOnly localDate,
        int hour,
        int minute,
        out string previewText)
    {
        // Uses the same calculation and validation as TryBuildDeadline but discards error kinds,
        // so a preview appears only for input OK would accept at that moment.
        previewText = string.Empty;
        var result = LocalTimeDeadlineCalculator.TryCompute(nowUtc, timeZone, localDate, hour, minute);
        if (!result.Succeeded)
        {
            return false;
        }

        if (!TimerDeadlineValidator.TryValidateUtcDeadline(result.DeadlineUtc, nowUtc, out _))
        {
            return false;
        }

        var localNow = TimeZoneInfo.ConvertTime(nowUtc, timeZone);
        // Today is recomputed from nowUtc so the preview labels its day against the current date.
        var localToday = DateOnly.FromDateTime(localNow.DateTime);
        previewText = TimerUserMessages.FormatLocalPreview(
            localDate,
            result.LocalDisplayTime,
            localToday);
        return true;
    }
}
