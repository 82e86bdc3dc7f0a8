/*
 * Wraps a WinForms NotifyIcon so tray balloons can be shown through ITrayBalloonSink. Each method
 * calls ShowBalloonTip with a 3000 ms timeout and turns any exception into a false return, so
 * callers see a boolean and are never thrown at. The timer-expired and window-hidden balloons take
 * their product-name title and text from AppResources and use the information icon; warnings and
 * errors take caller text and use the matching icon.
 */
using AlwaysAwake.App.Infrastructure.Localization;
using WinForms = System.Windows.Forms;

namespace AlwaysAwake.App.Presentation.Tray
{
    /// <summary>
    /// WinForms implementation of <see cref="ITrayBalloonSink"/>.
    /// </summary>
    public sealed class NotifyIconTrayBalloonSink : ITrayBalloonSink
    {
        private readonly WinForms.NotifyIcon _notifyIcon;

        public NotifyIconTrayBalloonSink(WinForms.NotifyIcon notifyIcon)
        {
            _notifyIcon = notifyIcon;
        }

        public bool TryShowTimerExpiredBalloon()
        {
            try
            {
                // The first argument is the timeout in milliseconds.
                _notifyIcon.ShowBalloonTip(
                    3000,
                    AppResources.Get("Product.Name"),
                    AppResources.Get("Balloon.TimerExpired"),
                    WinForms.ToolTipIcon.Info);
                return true;
            }
            catch
            {
                // Any failure, including a bad resource lookup or icon state, becomes false rather
                // than an exception.
                return false;
            }
        }

        public bool ShowWarning(string title, string body)
        {
            try
            {
                _notifyIcon.ShowBalloonTip(
                    3000,
                    title,
                    body,
                    WinForms.ToolTipIcon.Warning);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public bool ShowError(string title, string body)
        {
            try
            {
                _notifyIcon.ShowBalloonTip(
                    3000,
                    title,
                    body,
                    WinForms.ToolTipIcon.Error);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <inheritdoc />
        public bool TryShowWindowHiddenBalloon()
        {
            try
            {
                _notifyIcon.ShowBalloonTip(
                    3000,
                    AppResources.Get("Product.Name"),
                    AppResources.Get("Balloon.WindowHidden"),
                    WinForms.ToolTipIcon.Info);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
