/*
 * Reads SystemUsesLightTheme under the current user's Personalize key: nonzero means Light and
 * zero means Dark. A missing or unparsable value, or any exception, gives Light. The optional
 * getValue replaces the registry lookup and receives the path without the hive prefix.
 */
using System;
using Microsoft.Win32;

namespace AlwaysAwake.App.Presentation.Tray;

public static class WindowsTrayThemeReader
{
    internal const string RegistryPath = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
    internal const string ValueName = "SystemUsesLightTheme";

    public static TrayThemeVariant Read(Func<string, string, object> getValue = null)
    {
        try
        {
            // Registry.GetValue returns null when the key is absent, and the null default when the
            // value is absent; both fall through to Light.
            var raw = getValue != null
                ? getValue(RegistryPath, ValueName)
                : Registry.GetValue(@"HKEY_CURRENT_USER\" + RegistryPath, ValueName, null);
            if (raw is int dword)
            {
                return dword != 0 ? TrayThemeVariant.Light : TrayThemeVariant.Dark;
            }

            // Handles non-DWORD values through their text, so a string "0" gives Dark and "1"
            // gives Light.
            if (raw != null && int.TryParse(raw.ToString(), out var parsed))
            {
                return parsed != 0 ? TrayThemeVariant.Light : TrayThemeVariant.Dark;
            }
        }
        catch
        {
            // Ignore registry failures and fall back to the Windows-standard light tray.
        }

        return TrayThemeVariant.Light;
    }
}
