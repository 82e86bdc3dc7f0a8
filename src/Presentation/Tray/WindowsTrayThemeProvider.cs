/*
 * Holds the current tray theme variant. It reads it once at construction and again when a General
 * or Color user-preference change is raised. A render is requested only when the variant actually
 * changes. Dispose removes the static SystemEvents handler, and a second Dispose does nothing.
 */
using System;
using Microsoft.Win32;

namespace AlwaysAwake.App.Presentation.Tray;

public sealed class WindowsTrayThemeProvider : ITrayThemeProvider, IDisposable
{
    private readonly Action _requestRender;
    /// <summary>
    /// Kept in a field so Dispose removes the same delegate instance that was added.
    /// </summary>
    private readonly UserPreferenceChangedEventHandler _preferenceChangedHandler;
    private TrayThemeVariant _current;
    private bool _disposed;

    public WindowsTrayThemeProvider(Action requestRender)
    {
        _requestRender = requestRender;
        _current = WindowsTrayThemeReader.Read();
        _preferenceChangedHandler = OnUserPreferenceChanged;
        SystemEvents.UserPreferenceChanged += _preferenceChangedHandler;
    }

    public TrayThemeVariant Current => _current;

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        SystemEvents.UserPreferenceChanged -= _preferenceChangedHandler;
        _disposed = true;
    }

    private void OnUserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
    {
        // Other preference categories are ignored without reading the registry.
        if (e.Category != UserPreferenceCategory.General && e.Category != UserPreferenceCategory.Color)
        {
            return;
        }

        var next = WindowsTrayThemeReader.Read();
        // An unchanged variant skips the render request.
        if (next == _current)
        {
            return;
        }

        _current = next;
        _requestRender();
    }
}
