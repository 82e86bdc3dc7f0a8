/*
 * Formats the About section's support-identifier line and version/build line from localized format
 * strings.
 */
using AlwaysAwake.App.Infrastructure.Distribution;
using AlwaysAwake.App.Infrastructure.Localization;

namespace AlwaysAwake.App.Presentation.Settings;

public static class AboutSettingsUi
{
    public static string FormatSupportIdLine(string? supportId)
    {
        // Null, empty or whitespace-only identifiers get the separate unavailable text rather than
        // a blank inside the format.
        if (!string.IsNullOrWhiteSpace(supportId))
        {
            return string.Format(AppResources.Get("About.SupportId"), supportId);
        }

        return AppResources.Get("About.SupportId.Unavailable");
    }

    public static string FormatVersionBuildLine(AppBuildInfo build)
    {
        return string.Format(
            AppResources.Get("About.VersionBuild"),
            build.ShortVersion,
            build.ShortBuild);
    }
}
