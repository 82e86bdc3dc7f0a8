/*
 * Builds a support mailto URI and opens it with the shell's default handler. The subject carries
 * the support id, and the body carries the version, support id, license state, UI language, OS
 * name and a UTC timestamp. BuildUri takes the build info and time provider as parameters, while
 * OpenDefaultMailClient supplies the current build and the system clock. If opening fails, the
 * exception is replaced by a localized warning box.
 */
using AlwaysAwake.App.Domain.License;
using AlwaysAwake.App.Infrastructure.Distribution;
using AlwaysAwake.App.Infrastructure.Localization;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;

namespace AlwaysAwake.App.Presentation.Settings;

public static class SupportMailComposer
{
    public static void OpenDefaultMailClient(LicenseRuntimeState? state, TimeProvider? timeProvider = null)
    {
        try
        {
            // UseShellExecute must be true so the mailto URI is handed to the registered handler
            // instead of being started as an executable path.
            var psi = new ProcessStartInfo(BuildUri(state, AppBuildInfo.Current, timeProvider ?? TimeProvider.System)) { UseShellExecute = true };
            Process.Start(psi);
        }
        catch (Exception)
        {
            MessageBox.Show(
                AppResources.Get("About.Error.MailClientOpenFailed"),
                AppResources.Get("Product.Name"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    internal static string BuildUri(LicenseRuntimeState? state, AppBuildInfo build, TimeProvider timeProvider)
    {
        var supportId = state?.SupportId;
        // A null, empty or whitespace support id gives the "unavailable" subject. Otherwise the
        // trimmed id is formatted into the subject text.
        var subjectLine = string.IsNullOrWhiteSpace(supportId)
            ? AppResources.Get("About.SupportId.Unavailable")
            : string.Format(AppResources.Get("About.SupportId"), supportId.Trim());
        // Only Ru maps to "ru", and every other effective language is reported as "en".
        var language = AppResources.EffectiveLanguage == EffectiveUiLanguage.Ru ? "ru" : "en";
        // The seven values are passed positionally, as format arguments 0 to 6 in this order. The
        // time is taken from GetUtcNow, so the literal Z in the format string matches its UTC
        // offset.
        var emailBody = string.Format(AppResources.Get("About.Mail.BodyTemplate"), [
            build.ShortVersion,
            build.FullInformationalVersion,
            FormatSupportIdForBody(supportId),
            FormatLicenseState(state),
            language,
            GetFriendlyOsName(),
            timeProvider.GetUtcNow().ToString("yyyy-MM-ddTHH:mm:ssZ")
        ]);
        // The subject and body are escaped with EscapeDataString, so spaces, newlines and
        // ampersands cannot break the query. The address itself is inserted unescaped.
        return $"mailto:{AppResources.Get("About.Support.Email")}?subject={Uri.EscapeDataString(subjectLine)}&body={Uri.EscapeDataString(emailBody)}";
    }

    private static string FormatSupportIdForBody(string? supportId)
    {
        if (!string.IsNullOrWhiteSpace(supportId))
        {
            return supportId.Trim();
        }

        return AppResources.Get("About.SupportId.ValueUnavailable");
    }

    /// <summary>
    /// A null state gives "UNKNOWN". A non-blank reason code is trimmed and appended in
    /// parentheses, so a TrialActive state with code " abc " becomes "TRIAL_ACTIVE (abc)".
    /// </summary>
    private static string FormatLicenseState(LicenseRuntimeState? state)
    {
        if (state == null)
        {
            return "UNKNOWN";
        }

        var baseState = ToWireString(state.State);
        if (string.IsNullOrWhiteSpace(state.LastCheckReasonCode))
        {
            return baseState;
        }

        return $"{baseState} ({state.LastCheckReasonCode.Trim()})";
    }

    /// <summary>
    /// Produces fixed uppercase names that do not depend on the UI language. Any unmapped value
    /// gives "UNKNOWN".
    /// </summary>
    private static string ToWireString(LicenseState state)
    {
        return state switch
        {
            LicenseState.Checking => "CHECKING",
            LicenseState.TrialActive => "TRIAL_ACTIVE",
            LicenseState.TrialExpired => "TRIAL_EXPIRED",
            LicenseState.PaidActive => "PAID_ACTIVE",
            LicenseState.LicenseCheckRequired => "LICENSE_CHECK_REQUIRED",
            LicenseState.LicenseRevoked => "LICENSE_REVOKED",
            LicenseState.LicenseSuspended => "LICENSE_SUSPENDED",
            LicenseState.LicenseRefunded => "LICENSE_REFUNDED",
            LicenseState.LicenseTransferred => "LICENSE_TRANSFERRED",
            LicenseState.ServerTemporarilyUnavailableWithValidLease => "SERVER_UNAVAILABLE_WITH_VALID_LEASE",
            LicenseState.PaidLeaseExpired => "PAID_LEASE_EXPIRED",
            LicenseState.MachineIdentityUnavailable => "MACHINE_IDENTITY_UNAVAILABLE",
            LicenseState.SecureStoreCorrupted => "SECURE_STORE_CORRUPTED",
            LicenseState.LicenseContractError => "LICENSE_CONTRACT_ERROR",
            LicenseState.ErrorStopped => "ERROR_STOPPED",
            _ => "UNKNOWN"
        };
    }

    /// <summary>
    /// Off Windows, it returns the raw OSDescription. On Windows, builds from 22000 up report
    /// "Windows 11", other versions with major 10 or higher report "Windows 10", and anything older
    /// falls back to OSDescription.
    /// </summary>
    private static string GetFriendlyOsName()
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return RuntimeInformation.OSDescription;
        }

        // In .NET, OSVersion.Version.Major remains 10 for Windows 11 for backward compatibility.
        // We must check Build number for Windows 11 (Build 22000+).
        var version = Environment.OSVersion.Version;
        if (version.Build >= 22000)
        {
            return "Windows 11";
        }
        // For example, version 10.0.19045 has a build below 22000, so it reaches this branch and
        // reports "Windows 10".
        if (version.Major >= 10)
        {
            return "Windows 10";
        }

        return RuntimeInformation.OSDescription;
    }
}
