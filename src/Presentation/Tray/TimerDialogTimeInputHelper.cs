/*
 * Keeps hour and minute text boxes digit-only and parses them. AttachDigitOnly filters typing and
 * pasting, ApplyPaddingToTextBox zero-pads, and each TryParse method yields either a number or a
 * TimerInputErrorKind.
 */
using System.Windows.Controls;
using System.Windows.Input;

namespace AlwaysAwake.App.Presentation.Tray;

public static class TimerDialogTimeInputHelper
{
    /// <summary>
    /// Null or empty counts as valid, so a cleared box or an empty composition is not blocked. Only
    /// '0' to '9' pass, so full-width or other Unicode digits are rejected.
    /// </summary>
    public static bool IsAsciiDigitsOnly(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return true;
        }

        foreach (var ch in text)
        {
            if (ch is < '0' or > '9')
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Empty text stays empty rather than becoming all zeros. For example, "7" with width 2 becomes
    /// "07", while text already at or over the width is unchanged.
    /// </summary>
    public static string PadLeadingZeros(string? text, int width)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        return text.PadLeft(width, '0');
    }

    /// <summary>
    /// Unlike the local-hours parser, there is no upper bound, so custom durations may exceed 23
    /// hours. Text that overflows int fails int.TryParse and reports InvalidHours.
    /// </summary>
    public static bool TryParseCustomHoursField(string? text, out int hours, out TimerInputErrorKind errorKind)
    {
        hours = 0;
        errorKind = TimerInputErrorKind.None;

        if (string.IsNullOrEmpty(text))
        {
            errorKind = TimerInputErrorKind.InvalidHours;
            return false;
        }

        if (!int.TryParse(text, out hours) || hours < 0)
        {
            errorKind = TimerInputErrorKind.InvalidHours;
            return false;
        }

        return true;
    }

    public static bool TryParseLocalHoursField(string? text, out int hours, out TimerInputErrorKind errorKind)
    {
        hours = 0;
        errorKind = TimerInputErrorKind.None;

        if (string.IsNullOrEmpty(text) ||
            !int.TryParse(text, out hours) ||
            hours is < 0 or > 23)
        {
            errorKind = TimerInputErrorKind.InvalidHours;
            return false;
        }

        return true;
    }

    public static bool TryParseMinutesField(string? text, out int minutes, out TimerInputErrorKind errorKind)
    {
        minutes = 0;
        errorKind = TimerInputErrorKind.None;

        if (string.IsNullOrEmpty(text) ||
            !int.TryParse(text, out minutes) ||
            minutes is < 0 or > 59)
        {
            errorKind = TimerInputErrorKind.InvalidMinutes;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Drag-and-drop is turned off, leaving typing and pasting, and both are filtered here.
    /// </summary>
    public static void AttachDigitOnly(TextBox textBox)
    {
        textBox.AllowDrop = false;
        textBox.PreviewTextInput += OnPreviewTextInput;
        System.Windows.DataObject.AddPastingHandler(textBox, OnPasting);
    }

    public static void ApplyPaddingToTextBox(TextBox textBox, int width)
    {
        textBox.Text = PadLeadingZeros(textBox.Text, width);
    }

    private static void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        e.Handled = !IsAsciiDigitsOnly(e.Text);
    }

    /// <summary>
    /// A paste with no text data is cancelled outright, as is any text containing a non-digit.
    /// </summary>
    private static void OnPasting(object sender, System.Windows.DataObjectPastingEventArgs e)
    {
        if (!e.DataObject.GetDataPresent(System.Windows.DataFormats.Text))
        {
            e.CancelCommand();
            return;
        }

        var pastedText = e.DataObject.GetData(System.Windows.DataFormats.Text) as string ?? string.Empty;
        if (!IsAsciiDigitsOnly(pastedText))
        {
            e.CancelCommand();
        }
    }
}
