/*
 * Keeps at most one settings window, creating it through the factory on demand and dropping the
 * reference when it closes, so the next request builds a new window. ShowOrActivate restores a
 * minimized window and starts an edit session only when the window is hidden. CloseForShutdown
 * detaches the Closed handler before closing and clears the reference itself.
 */
namespace AlwaysAwake.App.Presentation.Settings;

public sealed class SettingsWindowCoordinator
{
    private readonly Func<MainWindow> _createWindow;
    private MainWindow? _window;

    public SettingsWindowCoordinator(Func<MainWindow> createWindow)
    {
        _createWindow = createWindow;
    }

    public void ShowOrActivate()
    {
        if (_window == null)
        {
            _window = _createWindow();
            _window.Closed += OnWindowClosed;
        }

        if (_window.WindowState == System.Windows.WindowState.Minimized)
        {
            _window.WindowState = System.Windows.WindowState.Normal;
        }

        if (!_window.IsVisible)
        {
            // Only a hidden window starts a new edit session. A window that is already visible is
            // just brought forward, keeping its current edits.
            _window.BeginEditSession();
            _window.Show();
            _window.Activate();
            return;
        }

        _window.Activate();
    }

    public void RefreshLicenseFromSupervisor()
    {
        _window?.RefreshLicenseFromSupervisor();
    }

    public void CloseForShutdown()
    {
        if (_window == null)
        {
            return;
        }

        _window.AllowRealClose();
        // The handler is removed before Close, so OnWindowClosed does not run for this close, and
        // the field is cleared directly below.
        _window.Closed -= OnWindowClosed;
        _window.Close();
        _window = null;
    }

    private void OnWindowClosed(object? sender, EventArgs e)
    {
        if (sender is MainWindow window)
        {
            window.Closed -= OnWindowClosed;
        }

        _window = null;
    }
}
