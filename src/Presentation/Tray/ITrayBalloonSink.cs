/*
 * Shows tray balloons for timer expiry, a hidden window, warnings and errors, each returning a
 * bool.
 */
namespace AlwaysAwake.App.Presentation.Tray;

public interface ITrayBalloonSink
{
    bool TryShowTimerExpiredBalloon();

    bool TryShowWindowHiddenBalloon();

    bool ShowWarning(string title, string body);

    bool ShowError(string title, string body);
}
