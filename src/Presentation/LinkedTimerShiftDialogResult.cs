/*
 * Yes, No or Cancel answer to the linked timer shift dialog.
 */
namespace AlwaysAwake.App.Presentation;

public enum LinkedTimerShiftDialogResult
{
    Yes = 0,
    No = 1,
    Cancel = 2,
}
