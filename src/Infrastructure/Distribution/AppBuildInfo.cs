/*
 * Builds the displayed version and short build id from the assembly's informational version. The
 * version is computed once, by the static initializer of Current. Text before '+' becomes
 * ShortVersion, and up to 7 characters after it become ShortBuild; without '+', the build is
 * "local". Example: "1.2.3+abcdef123" yields "1.2.3", "abcdef1", and the full string.
 */
using System.Reflection;

namespace AlwaysAwake.App.Infrastructure.Distribution;

/// <summary>
/// Version shown in the app window plus full build id for diagnostics.
/// Source: [AssemblyInformationalVersion], with the assembly version as fallback
/// when it is absent.
/// </summary>
public sealed class AppBuildInfo
{
    public string ShortVersion { get; }

    public string ShortBuild { get; }

    /// <summary>Full informational version.</summary>
    public string? FullInformationalVersion { get; }

    private AppBuildInfo(string shortVersion, string shortBuild, string? fullInformationalVersion)
    {
        ShortVersion = shortVersion;
        ShortBuild = shortBuild;
        FullInformationalVersion = fullInformationalVersion;
    }

    internal static AppBuildInfo CreateForTests(
        string shortVersion,
        string shortBuild,
        string? fullInformationalVersion) =>
        new(shortVersion, shortBuild, fullInformationalVersion);

    private static AppBuildInfo Create()
    {
        var assembly = typeof(AppBuildInfo).Assembly;

        var informational = assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;

        // Only major.minor.build is used, and "0.0.0" is the fallback when the assembly has no
        // version.
        var semver = assembly.GetName().Version?.ToString(3) ?? "0.0.0";

        if (string.IsNullOrWhiteSpace(informational))
        {
            return new AppBuildInfo(semver, "local", semver);
        }

        var plus = informational.IndexOf('+');
        if (plus < 0)
        {
            return new AppBuildInfo(informational, "local", informational);
        }

        var shortVersion = informational[..plus];
        var shortBuild = informational[(plus + 1)..];
        // A suffix of 7 characters or fewer is kept whole, so "1.0+" gives an empty ShortBuild.
        var hash7 = shortBuild.Length <= 7 ? shortBuild : shortBuild[..7];

        return new AppBuildInfo(shortVersion, hash7, informational);
    }

    /// <summary>
    /// CreateForTests bypasses this cached instance and does no reflection.
    /// </summary>
    public static AppBuildInfo Current { get; } = Create();
}
