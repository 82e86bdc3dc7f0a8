namespace AlwaysAwake.App.Infrastructure.Startup;

/// <summary>
/// Strict parser and formatter for the HKCU Run value that drives per-user autostart.
/// Pure static logic: no I/O, no Win32 calls, no registry enumeration. Accepts only
/// values we own or recognize as ours; everything else is reported as a structured
/// state so foreign entries are never silently overwritten.
/// </summary>
public static class AutostartRunValueParser
{
    internal const string RunValueName = "Always Awake";
    internal const string AutostartArgument = "--autostart";

    /// <summary>
    /// Classifies <paramref name="rawRunValue"/> against the canonical installed path.
    /// </summary>
    /// <param name="rawRunValue">Raw value from HKCU Run, or null when the value is absent.</param>
    /// <param name="canonicalInstalledPath">Canonical absolute executable path produced by
    /// <see cref="InstallationOriginResolver.CanonicalInstalledPath"/>.</param>
    public static AutostartActualState Classify(object? rawRunValue, string canonicalInstalledPath)
    {
        // A missing value means autostart is off; every other unexpected shape counts as Conflict,
        // so a foreign entry is never taken for ours.
        if (rawRunValue == null)
        {
            return AutostartActualState.Disabled;
        }

        // A Run value of another registry type, such as binary or multi-string, is not ours.
        if (rawRunValue is not string rawText)
        {
            return AutostartActualState.Conflict;
        }

        if (string.IsNullOrWhiteSpace(rawText))
        {
            return AutostartActualState.Conflict;
        }

        if (string.IsNullOrWhiteSpace(canonicalInstalledPath))
        {
            return AutostartActualState.Conflict;
        }

        if (!TryParseRunValue(rawText, out var executablePath, out var hasAutostartArgument))
        {
            return AutostartActualState.Conflict;
        }

        if (!WindowsPathNormalizer.TryNormalizeAbsolute(executablePath, out var normalizedExecutablePath))
        {
            return AutostartActualState.Conflict;
        }

        // The quoted path must resolve to the same file as the install path; a different
        // executable under our value name is a Conflict.
        if (!WindowsPathNormalizer.PathsEqual(normalizedExecutablePath!, canonicalInstalledPath))
        {
            return AutostartActualState.Conflict;
        }

        // Without the argument the entry is a recognized older value and still counts as enabled.
        return hasAutostartArgument
            ? AutostartActualState.Enabled
            : AutostartActualState.LegacyEnabled;
    }

    /// <summary>
    /// Formats the canonical Run value this program writes when autostart is enabled.
    /// </summary>
    /// <param name="canonicalInstalledPath">Canonical absolute executable path produced by
    /// <see cref="InstallationOriginResolver.CanonicalInstalledPath"/>.</param>
    public static string FormatCanonicalRunValue(string canonicalInstalledPath)
    {
        return FormatLegacyRunValue(canonicalInstalledPath) + " " + AutostartArgument;
    }

    /// <summary>
    /// Formats the legacy Run value byte-for-byte that the prior version of this program wrote.
    /// Used as the canonical-path setter target when the existing entry is a recognized legacy
    /// value that must continue to launch at startup without adopting <see cref="AutostartArgument"/>.
    /// </summary>
    /// <param name="canonicalInstalledPath">Canonical absolute executable path produced by
    /// <see cref="InstallationOriginResolver.CanonicalInstalledPath"/>.</param>
    public static string FormatLegacyRunValue(string canonicalInstalledPath)
    {
        // Quoting keeps paths with spaces as one token, e.g. "C:\Program Files\App\app.exe" stays
        // whole.
        return "\"" + WindowsPathNormalizer.TrimTrailingSeparators(canonicalInstalledPath) + "\"";
    }

    /// <summary>
    /// Returns <see langword="true"/> when the supplied state is legacy-enabled or
    /// canonical-enabled for the canonical installed path.
    /// </summary>
    public static bool IsAutostartEnabled(AutostartActualState state)
    {
        return state is AutostartActualState.Enabled or AutostartActualState.LegacyEnabled;
    }

    internal static bool TryParseRunValue(string rawText, out string executablePath,
        out bool hasAutostartArgument)
    {
        executablePath = string.Empty;
        hasAutostartArgument = false;

        // Surrounding whitespace is ignored, but the value must begin with a quote; an unquoted
        // path is rejected.
        var text = rawText.Trim();

        if (text.Length < 2 || text[0] != '"')
        {
            return false;
        }

        // Search from index 1 so the opening quote is not matched as the closing one.
        var closingQuote = text.IndexOf('"', 1);
        if (closingQuote < 0)
        {
            return false;
        }

        executablePath = text.Substring(1, closingQuote - 1);

        if (string.IsNullOrWhiteSpace(executablePath))
        {
            return false;
        }

        var trailing = text.Substring(closingQuote + 1).Trim();

        if (trailing.Length == 0)
        {
            return true;
        }

        // The tail must be exactly the argument, case-sensitive; any other or extra argument
        // rejects the value.
        if (!string.Equals(trailing, AutostartArgument, System.StringComparison.Ordinal))
        {
            return false;
        }

        hasAutostartArgument = true;

        return true;
    }

    /// <summary>
    /// Returns a scrub-safe representation of <paramref name="rawRunValue"/> for logs and
    /// user-facing disclosure: null stays null, non-string values are rendered through
    /// <see cref="object.ToString"/> so foreign types cannot crash logging, an empty string
    /// is mapped to a visible <c>&lt;empty&gt;</c> placeholder, and overly long values are
    /// truncated to keep log lines bounded.
    /// </summary>
    public static string? SanitizeForLog(object? rawRunValue)
    {
        if (rawRunValue == null)
        {
            return null;
        }

        var text = rawRunValue.ToString();

        if (string.IsNullOrEmpty(text))
        {
            return "<empty>";
        }

        const int maxLength = 80;

        if (text.Length <= maxLength)
        {
            return text;
        }

        // A 100-character value keeps its first 40 and last 20 characters around an ellipsis, 61
        // in all.
        return text[..40] + "…" + text[^20..];
    }
}
