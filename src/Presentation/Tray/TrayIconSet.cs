/*
 * Loads the tray icons embedded in the assembly once, hands them out by kind and theme, and
 * disposes them together. The passive icon has light and dark variants; every other loaded kind
 * has a single icon.
 */
using System.Drawing;
using System.IO;
using System.Reflection;

namespace AlwaysAwake.App.Presentation.Tray;

public sealed class TrayIconSet : IDisposable
{
    /// <summary>
    /// Holds every kind except Passive, which lives in the two fields below.
    /// </summary>
    private readonly Dictionary<TrayIconKind, Icon> _icons = new();
    private readonly Icon _passiveLight;
    private readonly Icon _passiveDark;
    private bool _disposed;

    public TrayIconSet()
    {
        _passiveLight = LoadEmbedded("tray-passive-on-light.ico");
        _passiveDark = LoadEmbedded("tray-passive-on-dark.ico");
        _icons[TrayIconKind.Active] = LoadEmbedded("tray-active.ico");
        _icons[TrayIconKind.ActiveClock] = LoadEmbedded("tray-active-clock.ico");
        _icons[TrayIconKind.ActiveDisplay] = LoadEmbedded("tray-active-display.ico");
        _icons[TrayIconKind.ActiveDisplayClock] = LoadEmbedded("tray-active-display-clock.ico");
        _icons[TrayIconKind.Warning] = LoadEmbedded("tray-warning.ico");
        _icons[TrayIconKind.ErrorStopped] = LoadEmbedded("tray-error.ico");
    }

    public Icon Resolve(TrayIconKind kind, TrayThemeVariant themeVariant)
    {
        if (kind == TrayIconKind.Passive)
        {
            return themeVariant == TrayThemeVariant.Dark ? _passiveDark : _passiveLight;
        }

        // A kind with no loaded icon throws KeyNotFoundException. Returned icons stay owned by
        // this set, because Dispose disposes them.
        return _icons[kind];
    }

    /// <summary>
    /// Repeated calls return early, so each icon is disposed only once.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _passiveLight.Dispose();
        _passiveDark.Dispose();
        foreach (var icon in _icons.Values)
        {
            icon.Dispose();
        }

        _icons.Clear();
        _disposed = true;
    }

    private static Icon LoadEmbedded(string fileName)
    {
        var assembly = Assembly.GetExecutingAssembly();
        // Matches by name suffix, ignoring case, so the resource's namespace prefix need not be
        // known; the first match wins.
        var resourceName = assembly.GetManifestResourceNames()
            .FirstOrDefault(n => n.EndsWith(fileName, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException($"Embedded icon not found: {fileName}");

        using var stream = assembly.GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException($"Embedded icon stream not found: {fileName}");
        // Copies the resource into a seekable memory buffer, rewound to its start, before building
        // the Icon.
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        buffer.Position = 0;
        return new Icon(buffer);
    }
}
