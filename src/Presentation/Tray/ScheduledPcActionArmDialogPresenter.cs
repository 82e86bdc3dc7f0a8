/*
 * Shows the modal arm dialog and reports whether it was confirmed, passing back the auto-enable
 * anti-sleep choice. Tests can replace the dialog and the clock through the two static hooks.
 */
using AlwaysAwake.App.Presentation.Tray.Dialogs;

namespace AlwaysAwake.App.Presentation.Tray
{
    /// <summary>
    /// Shows the arm dialog without composing tray menu state.
    /// </summary>
    public static class ScheduledPcActionArmDialogPresenter
    {
        internal static Func<ScheduledPcActionArmDialogRequest, ScheduledPcActionArmDialogResult>? ShowForTests
        {
            get; set;
        }

        internal static TimeProvider? TimeProviderForTests
        {
            get; set;
        }

        public static bool TryShow(ScheduledPcActionArmDialogRequest request, out bool autoEnableAntiSleep)
        {
            // The request's default is the value reported when the dialog is not confirmed.
            autoEnableAntiSleep = request.DefaultAutoEnableAntiSleep;

            if (ShowForTests != null)
            {
                var fake = ShowForTests(request);
                // A null result from the test hook counts as not confirmed and keeps the default
                // value.
                if (fake == null)
                {
                    return false;
                }

                autoEnableAntiSleep = fake.AutoEnableAntiSleep;
                return fake.Confirmed;
            }

            var timeProvider = TimeProviderForTests ?? TimeProvider.System;
            // The dialog receives the current UTC time, taken from the test clock when one is set.
            var dialog = new ScheduledPcActionArmDialog(request, timeProvider.GetUtcNow());
            // ShowDialog returns false or null when the dialog is closed without confirming; both
            // return false.
            if (dialog.ShowDialog() != true)
            {
                return false;
            }

            autoEnableAntiSleep = dialog.AutoEnableAntiSleep;
            return true;
        }
    }
}
