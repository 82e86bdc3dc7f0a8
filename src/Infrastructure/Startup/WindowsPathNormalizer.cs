namespace AlwaysAwake.App.Infrastructure.Startup;

/// <summary>
/// String-only handling of Windows file paths (drive or UNC roots), so the same rules apply
/// whatever the current platform: separators unified, "." and ".." resolved, case ignored.
/// </summary>
public static class WindowsPathNormalizer
{
    /// <summary>
    /// Normalizes a rooted path such as <c>C:\Apps\..\App\app.exe</c> to <c>C:\App\app.exe</c>;
    /// a relative path or one that climbs above its root is refused.
    /// </summary>
    public static bool TryNormalizeAbsolute(string path, out string? normalized)
    {
        normalized = null;
        if (string.IsNullOrWhiteSpace(path))
            return false;

        var text = path.Trim().Replace('/', '\\');
        string root;
        string rest;
        if (text.Length >= 3 && char.IsAsciiLetter(text[0]) && text[1] == ':' && text[2] == '\\')
        {
            root = char.ToUpperInvariant(text[0]) + @":\";
            rest = text[3..];
        }
        else if (text.StartsWith(@"\\", StringComparison.Ordinal) && text.Length > 2 && text[2] != '\\')
        {
            root = @"\\";
            rest = text[2..];
        }
        else
        {
            return false;
        }

        var segments = new List<string>();
        foreach (var segment in rest.Split('\\', StringSplitOptions.RemoveEmptyEntries))
        {
            if (segment == ".")
                continue;
            if (segment == "..")
            {
                if (segments.Count == 0)
                    return false;
                segments.RemoveAt(segments.Count - 1);
                continue;
            }

            if (segment.IndexOfAny(['"', '<', '>', '|', '*', '?', ':']) >= 0)
                return false;
            segments.Add(segment);
        }

        normalized = root + string.Join('\\', segments);
        return true;
    }

    public static bool PathsEqual(string a, string b) =>
        TryNormalizeAbsolute(a, out var left)
        && TryNormalizeAbsolute(b, out var right)
        && string.Equals(left, right, StringComparison.OrdinalIgnoreCase);

    /// <summary>Drops trailing separators but keeps a drive root such as <c>C:\</c> whole.</summary>
    public static string TrimTrailingSeparators(string path)
    {
        var trimmed = path.TrimEnd('\\', '/');
        return trimmed.Length == 2 && trimmed[1] == ':' ? trimmed + "\\" : trimmed;
    }
}
