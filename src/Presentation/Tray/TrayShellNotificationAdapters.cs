/*
 * Two tray notification adapters. A balloon sink that does nothing until a NotifyIcon is attached,
 * and a notifier that shows timer errors as message boxes.
 */
using AlwaysAwake.App.Core;
using AlwaysAwake.App.Infrastructure.Localization;
using System.Windows;
using WinForms = System.Windows.Forms;

namespace AlwaysAwake.App.Presentation.Tray
{
    /// <summary>
    /// Before Attach runs, every method returns false because the inner sink is null; each later
    /// Attach replaces the inner sink.
    /// </summary>
    public sealed class DeferredNotifyIconTrayBalloonSink : ITrayBalloonSink
    {
        private NotifyIconTrayBalloonSink? _inner;

        public void Attach(WinForms.NotifyIcon notifyIcon)
        {
            _inner = new NotifyIconTrayBalloonSink(notifyIcon);
        }

        public bool TryShowTimerExpiredBalloon()
        {
            // Comparing with true turns a null result from the missing inner sink into false.
            return _inner?.TryShowTimerExpiredBalloon() == true;
        }

        public bool TryShowWindowHiddenBalloon()
        {
            return _inner?.TryShowWindowHiddenBalloon() == true;
        }

        public bool ShowWarning(string title, string body)
        {
            return _inner?.ShowWarning(title, body) == true;
        }

        public bool ShowError(string title, string body)
        {
            return _inner?.ShowError(title, body) == true;
        }
    }

    public sealed class MessageBoxTrayUserNotifier : ITrayUserNotifier
    {
        /// <summary>
        /// Shows a blocking warning box titled with the product name, or nothing when
        /// TimerUserMessages.For returns null for the failure kind.
        /// </summary>
        public void ShowTimerError(AppControllerFailureKind failureKind)
        {
            var message = TimerUserMessages.For(failureKind);
            if (message == null)
            {
                return;
            }

            System.Windows.MessageBox.Show(
                message,
                AppResources.Get("Product.Name"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }
}
