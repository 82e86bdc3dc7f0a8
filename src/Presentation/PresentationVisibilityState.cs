/*
 * Holds two flags as ints through Volatile and combines them into IsPresentationActive. Each
 * setter raises Changed even when the value is unchanged, and the deadline scheduler reschedules
 * on that.
 */
namespace AlwaysAwake.App.Presentation;

/// <summary>
/// Thread-safe presentation visibility flags for scheduling UI-only countdown repaints.
/// </summary>
public sealed class PresentationVisibilityState
{
    private int _trayMenuOpen;
    private int _settingsVisible;

    public event Action? Changed;

    public bool IsTrayMenuOpen => Volatile.Read(ref _trayMenuOpen) != 0;

    public bool IsSettingsVisible => Volatile.Read(ref _settingsVisible) != 0;

    public bool IsPresentationActive => IsTrayMenuOpen || IsSettingsVisible;

    public void SetTrayMenuOpen(bool open)
    {
        Volatile.Write(ref _trayMenuOpen, open ? 1 : 0);
        Changed?.Invoke();
    }

    public void SetSettingsVisible(bool visible)
    {
        Volatile.Write(ref _settingsVisible, visible ? 1 : 0);
        Changed?.Invoke();
    }
}
