/*
 * Reads an installer-written JSON acceptance record from disk, checks it, and sends it to the
 * server through the API client, recording the outcome in the DPAPI-protected state store.
 * SyncAsync drives the flow: ReadAcceptanceAsync classifies the file as missing, valid or invalid
 * and derives a marker, either a SHA-256 source key over the parsed fields or a "poison:v1:" hash
 * of the raw bytes. Stored last-synced and last-poisoned markers make later calls skip a file
 * already handled, so only changed content triggers new work. Transient failures write no state,
 * so the same file is tried again on the next call.
 */
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using AlwaysAwake.App.Infrastructure.Logging;
using AlwaysAwake.App.Infrastructure.Network;
using AlwaysAwake.App.Infrastructure.Storage;

namespace AlwaysAwake.App.Application.Legal;

public sealed class InstallerAcceptanceSyncCoordinator
{
    /// <summary>
    /// The exact set an acceptance must list: order is free, but each code must appear once and no
    /// other code may appear.
    /// </summary>
    private static readonly string[] ExpectedDocumentCodes = ["EULA", "USER_AGREEMENT", "PRIVACY_POLICY"];

    /// <summary>
    /// Server reasons treated as a permanent rejection of the payload. A failure carrying one of
    /// these poisons the source key so the same content is not sent again. Matching is ordinal, so
    /// case must match exactly.
    /// </summary>
    private static readonly HashSet<string> PoisonableServerReasonCodes = new(StringComparer.Ordinal)
    {
        "INSTALLER_ACCEPTANCE_INVALID_PAYLOAD",
        "INSTALLER_ACCEPTANCE_INVALID_DOCUMENT_CODES",
        "INSTALLER_ACCEPTANCE_INVALID_LOCALE",
        "INSTALLER_ACCEPTANCE_INVALID_ACCEPTED_AT_SOURCE",
        "INSTALLER_ACCEPTANCE_INVALID_INSTALLER_VERSION",
        "INSTALLER_ACCEPTANCE_INVALID_APP_VERSION",
        "INSTALLER_ACCEPTANCE_INVALID_LEGAL_BUNDLE_EFFECTIVE_DATE"
    };

    private readonly DpapiProtectedStore _store;
    private readonly A2ApiClient _apiClient;
    private readonly ILocalLogger _logger;
    private readonly string _filePath;
    private readonly string _appVersion;

    /// <summary>
    /// Uses the machine-wide default file path and the version taken from the assembly's
    /// informational version attribute.
    /// </summary>
    public InstallerAcceptanceSyncCoordinator(
        DpapiProtectedStore store,
        A2ApiClient apiClient,
        ILocalLogger logger)
        : this(store, apiClient, logger, BuildDefaultFilePath(), ResolveAppVersion())
    {
    }

    /// <summary>
    /// Lets callers in the same assembly supply the file path and app version directly instead of
    /// the defaults.
    /// </summary>
    internal InstallerAcceptanceSyncCoordinator(
        DpapiProtectedStore store,
        A2ApiClient apiClient,
        ILocalLogger logger,
        string filePath,
        string appVersion)
    {
        _store = store;
        _apiClient = apiClient;
        _logger = logger;
        _filePath = filePath;
        _appVersion = appVersion;
    }

    public async Task SyncAsync(Guid? installationId, CancellationToken cancellationToken)
    {
        InstallerAcceptanceReadResult readResult;
        try
        {
            // Only I/O and access errors are caught here; a cancellation raised during the read
            // propagates to the caller.
            readResult = await ReadAcceptanceAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _logger.LogError("installer_acceptance_sync_failed reason=file_read_failed", exception);
            return;
        }

        if (readResult.Kind == InstallerAcceptanceReadKind.Missing)
        {
            _logger.LogInformation("installer_acceptance_sync_skipped reason=file_missing");
            return;
        }

        // Results whose fields could be parsed carry SourceKey, unparseable ones carry
        // PoisonMarker; Missing was already handled above.
        var marker = readResult.SourceKey ?? readResult.PoisonMarker;
        if (string.IsNullOrEmpty(marker))
        {
            _logger.LogInformation("installer_acceptance_sync_skipped reason=invalid_marker_unavailable");
            return;
        }

        var state = _store.LoadState();
        // Both state checks come before the Invalid branch, so a file already poisoned is skipped
        // quietly instead of being poisoned again.
        if (string.Equals(state.InstallerAcceptanceLastSyncedSourceKey, marker, StringComparison.Ordinal))
        {
            _logger.LogInformation("installer_acceptance_sync_skipped reason=already_synced");
            return;
        }

        if (string.Equals(state.InstallerAcceptanceLastPoisonedSourceKey, marker, StringComparison.Ordinal))
        {
            _logger.LogInformation("installer_acceptance_sync_skipped reason=already_poisoned");
            return;
        }

        // Invalid content is poisoned locally without contacting the server and without needing an
        // installation id.
        if (readResult.Kind == InstallerAcceptanceReadKind.Invalid)
        {
            _store.UpdateState(current =>
                current.InstallerAcceptanceLastPoisonedSourceKey = marker);
            _logger.LogInformation($"installer_acceptance_sync_poisoned reason={readResult.InvalidReason}");
            return;
        }

        // A valid file with no installation id leaves state unchanged, so a later call can still
        // send it once an id is available.
        if (installationId is null)
        {
            _logger.LogInformation("installer_acceptance_sync_skipped reason=installation_id_missing");
            return;
        }

        // Only the Valid kind reaches this point, and Valid always carries Acceptance.
        var acceptance = readResult.Acceptance!;
        _logger.LogInformation("installer_acceptance_sync_started");

        InstallerAcceptanceSyncResult result;
        try
        {
            result = await _apiClient.SyncInstallerAcceptanceAsync(
                new InstallerAcceptanceSyncRequest(
                    installationId.Value,
                    acceptance.DocumentCodes,
                    acceptance.Locale,
                    acceptance.AcceptedAtSource,
                    acceptance.InstallerVersion,
                    _appVersion,
                    acceptance.LegalBundleEffectiveDate),
                cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or OperationCanceledException)
        {
            // Network errors and cancellation leave state untouched, so the next call retries.
            // TaskCanceledException derives from OperationCanceledException, so both are covered.
            _logger.LogError("installer_acceptance_sync_failed reason=transient_exception", exception);
            return;
        }

        if (result.Success)
        {
            // Identical field content hashes to the same key, so later calls hit the
            // already_synced check.
            _store.UpdateState(current =>
                current.InstallerAcceptanceLastSyncedSourceKey = acceptance.SourceKey);
            _logger.LogInformation("installer_acceptance_sync_succeeded");
            return;
        }

        // 408, 429 and every 5xx status count as transient: nothing is stored, so the next call
        // retries.
        if (IsTransientStatusCode(result.StatusCode))
        {
            _logger.LogInformation($"installer_acceptance_sync_failed reason=transient_status status={FormatStatus(result.StatusCode)}");
            return;
        }

        if (IsPoisonableServerReason(result.ReasonCode))
        {
            _store.UpdateState(current =>
                current.InstallerAcceptanceLastPoisonedSourceKey = acceptance.SourceKey);
            _logger.LogInformation($"installer_acceptance_sync_poisoned reason={result.ReasonCode}");
            return;
        }

        // Any other failure, such as a 4xx with an unlisted reason, stores nothing and is retried
        // on every later call.
        _logger.LogInformation($"installer_acceptance_sync_failed reason=server_status status={FormatStatus(result.StatusCode)}");
    }

    /// <summary>
    /// Joins the fields with newlines in a fixed order, sorting the document codes ordinally first,
    /// so listing PRIVACY_POLICY, EULA, USER_AGREEMENT gives the same key as EULA, PRIVACY_POLICY,
    /// USER_AGREEMENT. The app version is not part of the key, so an app update alone does not
    /// cause a resend.
    /// </summary>
    internal static string ComputeSourceKey(
        string acceptedAtSource,
        string installerVersion,
        string locale,
        IEnumerable<string> documentCodes,
        string legalBundleEffectiveDate)
    {
        var joined = string.Join("\n",
        [
            acceptedAtSource,
            installerVersion,
            locale,
            string.Join("\n", documentCodes.OrderBy(static code => code, StringComparer.Ordinal)),
            legalBundleEffectiveDate
        ]);

        return ComputeSha256Hex(Encoding.UTF8.GetBytes(joined));
    }

    /// <summary>
    /// The prefix lets Invalid tell raw-byte markers apart from source keys, which are plain
    /// lowercase hex and cannot start with it.
    /// </summary>
    internal static string ComputeRawPoisonMarker(byte[] rawBytes)
    {
        return $"poison:v1:{ComputeSha256Hex(rawBytes)}";
    }

    private async Task<InstallerAcceptanceReadResult> ReadAcceptanceAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(_filePath))
        {
            return InstallerAcceptanceReadResult.Missing();
        }

        // The whole file is read as bytes first so the raw hash is available when the content
        // cannot be parsed.
        var rawBytes = await File.ReadAllBytesAsync(_filePath, cancellationToken).ConfigureAwait(false);
        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(rawBytes);
        }
        catch (JsonException)
        {
            // Unparseable content is poisoned by its raw hash; any byte change gives a new marker,
            // so an edited file is examined again.
            return InstallerAcceptanceReadResult.Invalid(ComputeRawPoisonMarker(rawBytes), "invalid_json");
        }

        using (document)
        {
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return InstallerAcceptanceReadResult.Invalid(ComputeRawPoisonMarker(rawBytes), "root_not_object");
            }

            if (!TryExtractSourceFields(document.RootElement, out var sourceFields))
            {
                return InstallerAcceptanceReadResult.Invalid(ComputeRawPoisonMarker(rawBytes), "source_fields_missing");
            }

            // The key is computed before validation, so invalid but parseable content is poisoned
            // by its field values; reformatting the JSON alone keeps the same key and stays
            // poisoned.
            var sourceKey = ComputeSourceKey(
                sourceFields.AcceptedAtSource,
                sourceFields.InstallerVersion,
                sourceFields.Locale,
                sourceFields.DocumentCodes,
                sourceFields.LegalBundleEffectiveDate);

            var invalidReason = Validate(sourceFields);
            if (invalidReason is not null)
            {
                return InstallerAcceptanceReadResult.Invalid(sourceKey, invalidReason);
            }

            return InstallerAcceptanceReadResult.Valid(new InstallerAcceptanceData(
                sourceFields.DocumentCodes,
                sourceFields.Locale,
                sourceFields.AcceptedAtSource,
                sourceFields.InstallerVersion,
                sourceFields.LegalBundleEffectiveDate,
                sourceKey));
        }
    }

    private static bool TryExtractSourceFields(
        JsonElement root,
        out InstallerAcceptanceSourceFields fields)
    {
        fields = null!;
        // Each field must be present as a JSON string and document_codes as an array; a missing
        // property or any other type fails, while extra properties are ignored.
        if (!TryGetString(root, "accepted_at_source", out var acceptedAtSource)
            || !TryGetString(root, "installer_version", out var installerVersion)
            || !TryGetString(root, "locale", out var locale)
            || !TryGetString(root, "legal_bundle_effective_date", out var legalBundleEffectiveDate)
            || !TryGetStringArray(root, "document_codes", out var documentCodes))
        {
            return false;
        }

        fields = new InstallerAcceptanceSourceFields(
            documentCodes,
            locale,
            acceptedAtSource,
            installerVersion,
            legalBundleEffectiveDate);
        return true;
    }

    /// <summary>
    /// Returns the reason of the first failing check in this order, or null when every check
    /// passes.
    /// </summary>
    private static string? Validate(InstallerAcceptanceSourceFields fields)
    {
        if (!HasExactDocumentSet(fields.DocumentCodes))
        {
            return "invalid_document_codes";
        }

        if (string.IsNullOrWhiteSpace(fields.Locale))
        {
            return "invalid_locale";
        }

        if (string.IsNullOrWhiteSpace(fields.InstallerVersion))
        {
            return "invalid_installer_version";
        }

        if (!IsValidUtcZDateTime(fields.AcceptedAtSource))
        {
            return "invalid_accepted_at_source";
        }

        // The format is exact, so a month or day written with one digit fails.
        if (!DateTime.TryParseExact(
                fields.LegalBundleEffectiveDate,
                "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None,
                out _))
        {
            return "invalid_legal_bundle_effective_date";
        }

        return null;
    }

    private static bool HasExactDocumentSet(IReadOnlyList<string> documentCodes)
    {
        // The count check rejects extra entries, Distinct rejects duplicates and All rejects wrong
        // names. For EULA, EULA, PRIVACY_POLICY the count is 3 but the distinct count is 2, so it
        // fails.
        return documentCodes.Count == ExpectedDocumentCodes.Length
               && documentCodes.Distinct(StringComparer.Ordinal).Count() == ExpectedDocumentCodes.Length
               && ExpectedDocumentCodes.All(expected =>
                   documentCodes.Contains(expected, StringComparer.Ordinal));
    }

    private static bool IsValidUtcZDateTime(string value)
    {
        // A literal trailing Z is required, so an explicit offset such as +00:00 is rejected
        // before parsing.
        if (!value.EndsWith("Z", StringComparison.Ordinal))
        {
            return false;
        }

        // Seconds are required; a fraction of up to seven digits is optional.
        return DateTimeOffset.TryParseExact(
                   value,
                   ["yyyy-MM-dd'T'HH:mm:ss'Z'", "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'"],
                   System.Globalization.CultureInfo.InvariantCulture,
                   System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
                   out var parsed)
               && parsed.Offset == TimeSpan.Zero;
    }

    private static bool TryGetString(JsonElement root, string propertyName, out string value)
    {
        value = string.Empty;
        // A JSON null has kind Null rather than String, so a null property fails here.
        if (!root.TryGetProperty(propertyName, out var element) || element.ValueKind != JsonValueKind.String)
        {
            return false;
        }

        value = element.GetString() ?? string.Empty;
        return true;
    }

    private static bool TryGetStringArray(JsonElement root, string propertyName, out IReadOnlyList<string> values)
    {
        // Set before any early return so the out value is never left unassigned.
        values = [];
        if (!root.TryGetProperty(propertyName, out var element) || element.ValueKind != JsonValueKind.Array)
        {
            return false;
        }

        var items = new List<string>();
        foreach (var item in element.EnumerateArray())
        {
            // A single non-string element fails the whole array.
            if (item.ValueKind != JsonValueKind.String)
            {
                return false;
            }

            items.Add(item.GetString() ?? string.Empty);
        }

        values = items;
        return true;
    }

    private static bool IsTransientStatusCode(System.Net.HttpStatusCode? statusCode)
    {
        // A null status, meaning no HTTP code was available, is not transient.
        return statusCode == System.Net.HttpStatusCode.RequestTimeout
               || statusCode == System.Net.HttpStatusCode.TooManyRequests
               || (statusCode is not null && (int)statusCode >= 500);
    }

    private static string FormatStatus(System.Net.HttpStatusCode? statusCode)
    {
        // Format "D" writes the numeric code, so ServiceUnavailable becomes 503; null becomes
        // "none".
        return statusCode?.ToString("D", System.Globalization.CultureInfo.InvariantCulture) ?? "none";
    }

    private static bool IsPoisonableServerReason(string? reasonCode)
    {
        return reasonCode is not null && PoisonableServerReasonCodes.Contains(reasonCode);
    }

    private static string BuildDefaultFilePath()
    {
        var commonApplicationData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        // CommonApplicationData is machine-wide, so every user on the machine reads the same
        // acceptance file.
        return Path.Combine(commonApplicationData, "Always Awake", "legal", "installer_acceptance.json");
    }

    private static string ResolveAppVersion()
    {
        // Falls back to a fixed version string when the attribute is absent.
        return typeof(InstallerAcceptanceSyncCoordinator).Assembly
                   .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
                   ?.InformationalVersion ?? "0.1.16";
    }

    private static string ComputeSha256Hex(byte[] bytes)
    {
        // Produces 64 lowercase hex characters, matching the form of stored markers.
        return Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    }

    /// <summary>
    /// Validated acceptance carried from the read step to the request, with its source key for the
    /// success update.
    /// </summary>
    private sealed record InstallerAcceptanceData(
        IReadOnlyList<string> DocumentCodes,
        string Locale,
        string AcceptedAtSource,
        string InstallerVersion,
        string LegalBundleEffectiveDate,
        string SourceKey);

    private sealed record InstallerAcceptanceSourceFields(
        IReadOnlyList<string> DocumentCodes,
        string Locale,
        string AcceptedAtSource,
        string InstallerVersion,
        string LegalBundleEffectiveDate);

    /// <summary>
    /// Outcome of reading the file; at most one of SourceKey and PoisonMarker is set, and
    /// Acceptance only for Valid.
    /// </summary>
    private sealed record InstallerAcceptanceReadResult(
        InstallerAcceptanceReadKind Kind,
        InstallerAcceptanceData? Acceptance,
        string? SourceKey,
        string? PoisonMarker,
        string? InvalidReason)
    {
        public static InstallerAcceptanceReadResult Missing()
        {
            return new InstallerAcceptanceReadResult(
                InstallerAcceptanceReadKind.Missing,
                Acceptance: null,
                SourceKey: null,
                PoisonMarker: null,
                InvalidReason: null);
        }

        public static InstallerAcceptanceReadResult Valid(InstallerAcceptanceData acceptance)
        {
            return new InstallerAcceptanceReadResult(
                InstallerAcceptanceReadKind.Valid,
                acceptance,
                acceptance.SourceKey,
                PoisonMarker: null,
                InvalidReason: null);
        }

        /// <summary>
        /// Routes the marker by its prefix, so raw-byte hashes land in PoisonMarker and field-based
        /// keys in SourceKey.
        /// </summary>
        public static InstallerAcceptanceReadResult Invalid(string marker, string reason)
        {
            return marker.StartsWith("poison:v1:", StringComparison.Ordinal)
                ? new InstallerAcceptanceReadResult(
                    InstallerAcceptanceReadKind.Invalid,
                    Acceptance: null,
                    SourceKey: null,
                    PoisonMarker: marker,
                    InvalidReason: reason)
                : new InstallerAcceptanceReadResult(
                    InstallerAcceptanceReadKind.Invalid,
                    Acceptance: null,
                    SourceKey: marker,
                    PoisonMarker: null,
                    InvalidReason: reason);
        }
    }

    /// <summary>
    /// Missing skips the sync, Valid is sent to the server and Invalid is poisoned locally.
    /// </summary>
    private enum InstallerAcceptanceReadKind
    {
        Missing,
        Valid,
        Invalid
    }
}
