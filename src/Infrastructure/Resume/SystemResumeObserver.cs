/*
 * Subscribes to the Windows power-mode event on construction and invokes the given action whenever
 * the reported mode is Resume, ignoring suspend and status changes; Dispose unsubscribes, and a
 * second call does nothing.
 */
using Microsoft.Win32;

namespace AlwaysAwake.App.Infrastructure.Resume;

/// <summary>Calls its action each time Windows resumes from sleep or hibernation.</summary>
public sealed class SystemResumeObserver : IDisposable
{
    private readonly Action _onResume;
    private readonly PowerModeChangedEventHandler _powerModeChangedHandler;
    private bool _disposed;

    public SystemResumeObserver(Action onResume)
    {
        _onResume = onResume;
        _powerModeChangedHandler = OnPowerModeChanged;
        // SystemEvents is static, so until Dispose it keeps this observer and its action
        // reachable.
        SystemEvents.PowerModeChanged += _powerModeChangedHandler;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        SystemEvents.PowerModeChanged -= _powerModeChangedHandler;
        _disposed = true;
    }

    private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
    {
        if (e.Mode == PowerModes.Resume)
        {
            _onResume();
        }
    }
}
