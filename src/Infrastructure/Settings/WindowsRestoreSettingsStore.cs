/*
 * Keeps per-user preferences and two JSON snapshots as values under one HKCU settings subkey.
 * Registry access goes through four delegates (read, DWORD write, string write, delete); each one
 * the caller leaves null falls back to a Default* method built on Microsoft.Win32.Registry. Most
 * methods catch exceptions and return outcome records instead of throwing;
 * TryDeleteLanguageRestartSnapshot is the exception. The language-restart snapshot is read as raw
 * value, then TryReadLanguageRestartSnapshotJson, then a parser. Each delete of that snapshot is
 * confirmed by reading it again and checking that it is Missing.
 */
using System;
using System.Text.Json;
using Microsoft.Win32;
using AlwaysAwake.App.Infrastructure.Localization;
using AlwaysAwake.App.Infrastructure.Startup;

namespace AlwaysAwake.App.Infrastructure.Settings;

/// <summary>Per-user settings under <c>HKCU\Software\PRIVENO\AlwaysAwake\Settings</c> (restore and notification preferences).</summary>
public sealed class WindowsRestoreSettingsStore
{
    /// <summary>
    /// A path relative to HKEY_CURRENT_USER. Each value name below is a separate value inside this
    /// one subkey.
    /// </summary>
    internal const string SettingsSubkey = @"Software\PRIVENO\AlwaysAwake\Settings";
    internal const string RestoreAfterWindowsStartValueName = "RestoreAfterWindowsStart";
    internal const string ActiveSnapshotV1ValueName = "ActiveSnapshotV1";
    internal const string NotifyOnTimerExpiredValueName = "NotifyOnTimerExpired";
    internal const string NotifyOnWindowHiddenValueName = "NotifyOnWindowHidden";
    internal const string ShowScheduledPcActionWarningValueName = "ShowScheduledPcActionWarning";
    internal const string UiLanguageValueName = "UiLanguage";
    internal const string LanguageRestartSnapshotV1ValueName = "LanguageRestartSnapshotV1";

    /// <summary>
    /// The four delegates are chosen once in the constructor and are the only route this class uses
    /// to reach stored values.
    /// </summary>
    private readonly RegistryValueReader _readValue;
    private readonly RegistryDwordWriter _writeDword;
    private readonly RegistryStringWriter _writeString;
    private readonly RegistryValueDeleter _deleteValue;

    public WindowsRestoreSettingsStore(
        RegistryValueReader? readValue = null,
        RegistryDwordWriter? writeDword = null,
        RegistryStringWriter? writeString = null,
        RegistryValueDeleter? deleteValue = null)
    {
        _readValue = readValue ?? DefaultReadValue;
        _writeDword = writeDword ?? DefaultWriteDword;
        _writeString = writeString ?? DefaultWriteString;
        _deleteValue = deleteValue ?? DefaultDeleteValue;
    }

    /// <summary>Explicit restore flag. Missing value means no startup restore; unreadable registry reports a read error.</summary>
    public RestorePreferenceReadResult ReadRestoreAfterWindowsStart()
    {
        try
        {
            var raw = _readValue(SettingsSubkey, RestoreAfterWindowsStartValueName);
            // A missing value counts as a successful read meaning "do not restore". Notification
            // preferences do the opposite and default to true.
            if (raw is null)
                return new RestorePreferenceReadResult(RestorePreferenceReadOutcome.Ok, false);

            // Parsing is lenient: any nonzero int or long is true, any string except "0" is true
            // (so "1" or "yes" both enable it), and any other stored type such as binary is false.
            bool enabled = raw switch
            {
                int i => i != 0,
                long l => l != 0,
                string s => s != "0",
                _ => false,
            };

            return new RestorePreferenceReadResult(RestorePreferenceReadOutcome.Ok, enabled);
        }
        catch
        {
            return new RestorePreferenceReadResult(RestorePreferenceReadOutcome.ReadError, false);
        }
    }

    public RestorePreferenceWriteResult WriteRestoreAfterWindowsStart(bool enabled)
    {
        try
        {
            // Stored as a DWORD, 1 or 0, which the int branch above reads back.
            _writeDword(SettingsSubkey, RestoreAfterWindowsStartValueName, enabled ? 1 : 0);
            return new RestorePreferenceWriteResult(RestorePreferenceWriteOutcome.Succeeded);
        }
        catch
        {
            return new RestorePreferenceWriteResult(RestorePreferenceWriteOutcome.WriteError);
        }
    }

    public RestorePreferenceReadResult ReadNotifyOnTimerExpired() =>
        ReadNotificationPreference(NotifyOnTimerExpiredValueName);

    public RestorePreferenceWriteResult WriteNotifyOnTimerExpired(bool enabled) =>
        WriteNotificationPreference(NotifyOnTimerExpiredValueName, enabled);

    public RestorePreferenceReadResult ReadNotifyOnWindowHidden() =>
        ReadNotificationPreference(NotifyOnWindowHiddenValueName);

    public RestorePreferenceWriteResult WriteNotifyOnWindowHidden(bool enabled) =>
        WriteNotificationPreference(NotifyOnWindowHiddenValueName, enabled);

    public RestorePreferenceReadResult ReadShowScheduledPcActionWarning() =>
        ReadNotificationPreference(ShowScheduledPcActionWarningValueName);

    public RestorePreferenceWriteResult WriteShowScheduledPcActionWarning(bool enabled) =>
        WriteNotificationPreference(ShowScheduledPcActionWarningValueName, enabled);

    public ActiveSnapshotReadResult ReadActiveSnapshot()
    {
        string? raw;
        try
        {
            // The `as` cast turns a value of any non-string type into null, and that null goes on
            // to the serializer.
            raw = _readValue(SettingsSubkey, ActiveSnapshotV1ValueName) as string;
        }
        catch
        {
            // A registry exception is reported as Malformed, since this outcome type has no
            // separate read-error case.
            return new ActiveSnapshotReadResult(ActiveSnapshotReadOutcome.Malformed, null, null);
        }

        return ActiveSnapshotV1Serializer.TryDeserialize(raw);
    }

    public bool TryWriteActiveSnapshot(ActiveSnapshotV1 snapshot)
    {
        // If serialization fails or yields null, the method returns false without touching the
        // registry.
        if (!ActiveSnapshotV1Serializer.TrySerialize(snapshot, out var json) || json is null)
            return false;

        try
        {
            _writeString(SettingsSubkey, ActiveSnapshotV1ValueName, json);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Best-effort: every exception is swallowed, and the default deleter treats a missing key or
    /// value as success.
    /// </summary>
    public void ClearLanguageRestartSnapshot()
    {
        try
        {
            _deleteValue(SettingsSubkey, LanguageRestartSnapshotV1ValueName);
        }
        catch
        {
            // best-effort
        }
    }

    public void ClearActiveSnapshot()
    {
        try
        {
            _deleteValue(SettingsSubkey, ActiveSnapshotV1ValueName);
        }
        catch
        {
            // best-effort
        }
    }

    /// <summary>
    /// Returns a preference plus a raw token. A missing or blank value means System, a value of the
    /// wrong type is a ReadError, and recognized tokens map to their own preference.
    /// </summary>
    public UiLanguageReadResult ReadUiLanguage()
    {
        try
        {
            var raw = _readValue(SettingsSubkey, UiLanguageValueName);
            if (raw is null)
                return new UiLanguageReadResult(
                    UiLanguageReadOutcome.Ok,
                    UiLanguagePreference.System,
                    UiLanguageResolver.CanonicalSystem);

            if (raw is not string s)
                return new UiLanguageReadResult(
                    UiLanguageReadOutcome.ReadError,
                    UiLanguagePreference.System,
                    null);

            if (string.IsNullOrWhiteSpace(s))
                return new UiLanguageReadResult(
                    UiLanguageReadOutcome.Ok,
                    UiLanguagePreference.System,
                    UiLanguageResolver.CanonicalSystem);

            // Trimming and lower-casing make " EN " match the "en" case, provided the canonical
            // constants are lowercase. An unrecognized value such as " DE " gives preference
            // System with raw token "de", so the stored choice is kept and not discarded.
            var token = s.Trim().ToLowerInvariant();
            return token switch
            {
                UiLanguageResolver.CanonicalSystem => new UiLanguageReadResult(
                    UiLanguageReadOutcome.Ok,
                    UiLanguagePreference.System,
                    UiLanguageResolver.CanonicalSystem),
                UiLanguageResolver.CanonicalEn => new UiLanguageReadResult(
                    UiLanguageReadOutcome.Ok,
                    UiLanguagePreference.En,
                    UiLanguageResolver.CanonicalEn),
                UiLanguageResolver.CanonicalRu => new UiLanguageReadResult(
                    UiLanguageReadOutcome.Ok,
                    UiLanguagePreference.Ru,
                    UiLanguageResolver.CanonicalRu),
                _ => new UiLanguageReadResult(
                    UiLanguageReadOutcome.Ok,
                    UiLanguagePreference.System,
                    token),
            };
        }
        catch
        {
            return new UiLanguageReadResult(
                UiLanguageReadOutcome.ReadError,
                UiLanguagePreference.System,
                null);
        }
    }

    public UiLanguageWriteResult WriteUiLanguage(UiLanguagePreference preference)
    {
        try
        {
            // Because ToCanonicalRaw is inside the try, a failure there is also reported as
            // WriteError.
            var raw = UiLanguageResolver.ToCanonicalRaw(preference);
            _writeString(SettingsSubkey, UiLanguageValueName, raw);
            return new UiLanguageWriteResult(UiLanguageWriteOutcome.Succeeded);
        }
        catch
        {
            return new UiLanguageWriteResult(UiLanguageWriteOutcome.WriteError);
        }
    }

    /// <summary>Reads the language restart handoff snapshot for the expected restart id.</summary>
    public LanguageRestartSnapshotReadResult ReadLanguageRestartSnapshot(Guid expectedRestartId, DateTimeOffset nowUtc)
    {
        // If no usable JSON is found, the helper's outcome (Missing or Malformed) is returned.
        // Otherwise the serializer receives the expected restart id and the current time along
        // with the JSON.
        if (!TryReadLanguageRestartSnapshotJson(out var json, out var readOutcome))
            return new LanguageRestartSnapshotReadResult(readOutcome, null, null, LanguageRestartNestedParseOutcome.RootInvalid);

        return LanguageRestartSnapshotV1Serializer.TryDeserialize(json, expectedRestartId, nowUtc);
    }

    public bool TryWriteLanguageRestartSnapshot(LanguageRestartSnapshotV1 snapshot, DateTimeOffset nowUtc)
    {
        // Serializing with nowUtc lets the serializer build the stored form. On failure nothing is
        // written.
        if (!LanguageRestartSnapshotV1Serializer.TrySerialize(snapshot, nowUtc, out var json) || json is null)
            return false;

        try
        {
            _writeString(SettingsSubkey, LanguageRestartSnapshotV1ValueName, json);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Deletes the restart snapshot only when it is valid and belongs to the expected restart id; otherwise throws.</summary>
    public bool TryDeleteLanguageRestartSnapshot(Guid expectedRestartId)
    {
        // Uses the raw parse, which checks format but not restart id or time, so ownership is
        // checked right here.
        var raw = ReadLanguageRestartSnapshotRaw();
        if (raw.Outcome == LanguageRestartSnapshotReadOutcome.Missing)
            return false;

        // Unlike the best-effort variant, anything other than a valid, owned snapshot throws.
        // Exceptions from the delete delegate also reach the caller.
        if (raw.Outcome != LanguageRestartSnapshotReadOutcome.Ok || raw.Snapshot is null)
            throw new InvalidOperationException("Language restart snapshot is not in a deletable valid state.");

        if (raw.Snapshot.RestartId != expectedRestartId)
            throw new InvalidOperationException("Language restart snapshot RestartId mismatch.");

        _deleteValue(SettingsSubkey, LanguageRestartSnapshotV1ValueName);
        // Returns true only if a fresh read shows the value gone; a write that did not take effect
        // gives false.
        var verify = ReadLanguageRestartSnapshotRaw();
        return verify.Outcome == LanguageRestartSnapshotReadOutcome.Missing;
    }

    /// <summary>
    /// Startup fail-safe: best-effort removal of a stale or foreign restart marker.
    /// Never throws; may leave the value when ownership cannot be proven.
    /// </summary>
    public LanguageRestartSnapshotDeleteOutcome TryDeleteLanguageRestartSnapshotBestEffort(Guid expectedRestartId)
    {
        try
        {
            // Decision order: a valid snapshot with the expected id is deleted; a Malformed,
            // Invalid or Expired value is deleted whatever its id; a valid snapshot with another
            // id is kept and reported as SkippedMismatch. A registry read exception in the helper
            // comes back as Malformed, so it also leads to a delete attempt.
            var raw = ReadLanguageRestartSnapshotRaw();
            if (raw.Outcome == LanguageRestartSnapshotReadOutcome.Missing)
                return LanguageRestartSnapshotDeleteOutcome.SkippedMissing;

            if (raw.Outcome == LanguageRestartSnapshotReadOutcome.Ok &&
                raw.Snapshot is not null &&
                raw.Snapshot.RestartId == expectedRestartId)
            {
                _deleteValue(SettingsSubkey, LanguageRestartSnapshotV1ValueName);
                var verify = ReadLanguageRestartSnapshotRaw();
                return verify.Outcome == LanguageRestartSnapshotReadOutcome.Missing
                    ? LanguageRestartSnapshotDeleteOutcome.Succeeded
                    : LanguageRestartSnapshotDeleteOutcome.Failed;
            }

            if (raw.Outcome is LanguageRestartSnapshotReadOutcome.Malformed or
                LanguageRestartSnapshotReadOutcome.Invalid or
                LanguageRestartSnapshotReadOutcome.Expired)
            {
                _deleteValue(SettingsSubkey, LanguageRestartSnapshotV1ValueName);
                var verify = ReadLanguageRestartSnapshotRaw();
                return verify.Outcome == LanguageRestartSnapshotReadOutcome.Missing
                    ? LanguageRestartSnapshotDeleteOutcome.Succeeded
                    : LanguageRestartSnapshotDeleteOutcome.Failed;
            }

            return LanguageRestartSnapshotDeleteOutcome.SkippedMismatch;
        }
        catch
        {
            // Any exception, from the read, the delete or the verifying read, becomes Failed, so
            // this method does not throw.
            return LanguageRestartSnapshotDeleteOutcome.Failed;
        }
    }

    /// <summary>
    /// Applies format checks only: no expected-id comparison and no clock, which leaves ownership
    /// decisions to the callers.
    /// </summary>
    internal LanguageRestartSnapshotReadResult ReadLanguageRestartSnapshotRaw()
    {
        if (!TryReadLanguageRestartSnapshotJson(out var json, out var readOutcome))
            return new LanguageRestartSnapshotReadResult(readOutcome, null, null, LanguageRestartNestedParseOutcome.RootInvalid);

        return ParseLanguageRestartSnapshotRaw(json);
    }

    /// <summary>
    /// The format and ownership parse of stored snapshot JSON, shared with
    /// <see cref="LanguageRestartSnapshotV1Serializer.TryDeserialize"/>.
    /// </summary>
    internal static LanguageRestartSnapshotReadResult ParseLanguageRestartSnapshotRaw(string json)
    {
        SnapshotRawDto? dto;
        try
        {
            // Options are camelCase and case-insensitive, so "restartId" and "RestartId" both
            // bind. Broken JSON, or JSON of the wrong types, throws and becomes Malformed.
            dto = JsonSerializer.Deserialize<SnapshotRawDto>(json, LanguageRestartSnapshotJsonOptions);
        }
        catch
        {
            return new LanguageRestartSnapshotReadResult(
                LanguageRestartSnapshotReadOutcome.Malformed,
                null,
                null,
                LanguageRestartNestedParseOutcome.RootInvalid);
        }

        // The id must be 32 hex digits without hyphens (format "N"). The hyphenated form, or the
        // empty default left when the property is absent, is Malformed.
        if (dto is null || !Guid.TryParseExact(dto.RestartId, "N", out var restartId))
        {
            return new LanguageRestartSnapshotReadResult(
                LanguageRestartSnapshotReadOutcome.Malformed,
                null,
                null,
                LanguageRestartNestedParseOutcome.RootInvalid);
        }

        if (!LanguageRestartSnapshotV1Serializer.TryParseCanonicalUtc(dto.CreatedUtc, out var createdUtc))
        {
            return new LanguageRestartSnapshotReadResult(
                LanguageRestartSnapshotReadOutcome.Malformed,
                null,
                null,
                LanguageRestartNestedParseOutcome.RootInvalid);
        }

        // A deadline is optional: null means there is none, but a present value that fails to
        // parse makes the whole snapshot Malformed.
        DateTimeOffset? deadlineUtc = null;
        if (dto.DeadlineUtc is not null)
        {
            if (!LanguageRestartSnapshotV1Serializer.TryParseCanonicalUtc(dto.DeadlineUtc, out var parsedDeadline))
            {
                return new LanguageRestartSnapshotReadResult(
                    LanguageRestartSnapshotReadOutcome.Malformed,
                    null,
                    null,
                    LanguageRestartNestedParseOutcome.RootInvalid);
            }

            deadlineUtc = parsedDeadline.ToUniversalTime();
        }

        // Mode and Selection arrive as plain ints. A number that is not a defined member of its
        // enum, such as Mode 99, is Invalid and not Malformed.
        if (!Enum.IsDefined(typeof(AlwaysAwake.App.Domain.RuntimeMode), dto.Mode) ||
            !Enum.IsDefined(typeof(AlwaysAwake.App.Domain.TimerSelectionKind), dto.Selection))
        {
            return new LanguageRestartSnapshotReadResult(
                LanguageRestartSnapshotReadOutcome.Invalid,
                null,
                null,
                LanguageRestartNestedParseOutcome.RootInvalid);
        }

        LanguageRestartScheduledActionV1? scheduledAction = null;
        if (dto.ScheduledPcAction is not null)
        {
            // The nested action is parsed field by field by the serializer. Its detailed failure
            // reason is discarded here and any failure becomes Invalid.
            if (!LanguageRestartSnapshotV1Serializer.TryParseScheduledActionRaw(
                    dto.ScheduledPcAction.ActionId,
                    dto.ScheduledPcAction.ActionType,
                    dto.ScheduledPcAction.TriggerType,
                    dto.ScheduledPcAction.DeadlineUtc,
                    dto.ScheduledPcAction.CreatedAtUtc,
                    dto.ScheduledPcAction.WarningShown,
                    out scheduledAction,
                    out _))
            {
                return new LanguageRestartSnapshotReadResult(
                    LanguageRestartSnapshotReadOutcome.Invalid,
                    null,
                    null,
                    LanguageRestartNestedParseOutcome.RootInvalid);
            }
        }

        // V is copied as stored and not checked in this method. Both timestamps are normalized to
        // UTC offsets.
        var snapshot = new LanguageRestartSnapshotV1(
            dto.V,
            restartId,
            createdUtc.ToUniversalTime(),
            (AlwaysAwake.App.Domain.RuntimeMode)dto.Mode,
            dto.KeepDisplay,
            (AlwaysAwake.App.Domain.TimerSelectionKind)dto.Selection,
            deadlineUtc,
            scheduledAction);

        return new LanguageRestartSnapshotReadResult(
            LanguageRestartSnapshotReadOutcome.Ok,
            snapshot,
            null,
            LanguageRestartNestedParseOutcome.RootInvalid);
    }

    private bool TryReadLanguageRestartSnapshotJson(out string json, out LanguageRestartSnapshotReadOutcome readOutcome)
    {
        // Defaults to empty JSON and Missing, which is the result for an absent value; any other
        // failure below changes the outcome to Malformed before returning false.
        json = string.Empty;
        readOutcome = LanguageRestartSnapshotReadOutcome.Missing;

        object? raw;
        try
        {
            raw = _readValue(SettingsSubkey, LanguageRestartSnapshotV1ValueName);
        }
        catch
        {
            readOutcome = LanguageRestartSnapshotReadOutcome.Malformed;
            return false;
        }

        if (raw is null)
            return false;

        // A value stored with a non-string registry type cannot be JSON text, so it is treated as
        // Malformed and not as Missing.
        if (raw is not string s)
        {
            readOutcome = LanguageRestartSnapshotReadOutcome.Malformed;
            return false;
        }

        if (string.IsNullOrWhiteSpace(s))
        {
            readOutcome = LanguageRestartSnapshotReadOutcome.Malformed;
            return false;
        }

        json = s;
        return true;
    }

    /// <summary>
    /// Stricter than the restore flag. A string "1" or a DWORD 2 gives ReadError with false, and a
    /// missing value gives Ok with true.
    /// </summary>
    private RestorePreferenceReadResult ReadNotificationPreference(string valueName)
    {
        try
        {
            var raw = _readValue(SettingsSubkey, valueName);
            return TryParseNotificationDword(raw, out var enabled)
                ? new RestorePreferenceReadResult(RestorePreferenceReadOutcome.Ok, enabled)
                : new RestorePreferenceReadResult(RestorePreferenceReadOutcome.ReadError, false);
        }
        catch
        {
            return new RestorePreferenceReadResult(RestorePreferenceReadOutcome.ReadError, false);
        }
    }

    private RestorePreferenceWriteResult WriteNotificationPreference(string valueName, bool enabled)
    {
        try
        {
            _writeDword(SettingsSubkey, valueName, enabled ? 1 : 0);
            return new RestorePreferenceWriteResult(RestorePreferenceWriteOutcome.Succeeded);
        }
        catch
        {
            return new RestorePreferenceWriteResult(RestorePreferenceWriteOutcome.WriteError);
        }
    }

    /// <summary>Parses a REG_DWORD notification preference (0 or 1).</summary>
    internal static bool TryParseNotificationDword(object? raw, out bool enabled)
    {
        // Absent values mean enabled, while any present value must be exactly DWORD 0 or 1.
        enabled = false;
        if (raw is null)
        {
            // Missing value = default true.
            enabled = true;
            return true;
        }

        // Only a boxed int is accepted, which is what a REG_DWORD reads as. A QWORD (long) or a
        // string is rejected.
        if (raw is not int i)
            return false;

        switch (i)
        {
            case 0:
                return true;
            case 1:
                enabled = true;
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Registry.GetValue returns null both when the subkey does not exist and, with this default,
    /// when the value is missing, so both cases look the same to callers.
    /// </summary>
    private static object? DefaultReadValue(string subkey, string valueName) =>
        Registry.GetValue(@"HKEY_CURRENT_USER\" + subkey, valueName, null);

    private static void DefaultWriteDword(string subkey, string valueName, int value)
    {
        // CreateSubKey opens the key or creates it. A null result is turned into an exception so
        // that the callers' catch blocks report a write error.
        using var key = Registry.CurrentUser.CreateSubKey(subkey, writable: true)
            ?? throw new InvalidOperationException("Registry subkey unavailable.");
        key.SetValue(valueName, value, RegistryValueKind.DWord);
    }

    internal static void DefaultWriteString(string subkey, string valueName, string value)
    {
        using var key = Registry.CurrentUser.CreateSubKey(subkey, writable: true)
            ?? throw new InvalidOperationException("Registry subkey unavailable.");
        key.SetValue(valueName, value, RegistryValueKind.String);
    }

    /// <summary>
    /// Opens the key without creating it. A missing key or value is not an error, so repeated
    /// deletes succeed quietly.
    /// </summary>
    internal static void DefaultDeleteValue(string subkey, string valueName)
    {
        using var key = Registry.CurrentUser.OpenSubKey(subkey, writable: true);
        if (key is null)
            return;
        key.DeleteValue(valueName, throwOnMissingValue: false);
    }

    private static readonly JsonSerializerOptions LanguageRestartSnapshotJsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// Every field is a string or primitive, so parsing and range checks happen in
    /// ParseLanguageRestartSnapshotRaw and not during deserialization. Absent int fields stay 0 and
    /// absent strings stay empty.
    /// </summary>
    private sealed class SnapshotRawDto
    {
        public int V { get; set; }
        public string RestartId { get; set; } = string.Empty;
        public string CreatedUtc { get; set; } = string.Empty;
        public int Mode { get; set; }
        public bool KeepDisplay { get; set; }
        public int Selection { get; set; }
        public string? DeadlineUtc { get; set; }
        public SnapshotRawScheduledActionDto? ScheduledPcAction { get; set; }
    }

    /// <summary>
    /// Mirrors the nested scheduled-action object. Its fields are handed individually to
    /// TryParseScheduledActionRaw for validation.
    /// </summary>
    private sealed class SnapshotRawScheduledActionDto
    {
        public string ActionId { get; set; } = string.Empty;
        public int ActionType { get; set; }
        public int TriggerType { get; set; }
        public string DeadlineUtc { get; set; } = string.Empty;
        public string CreatedAtUtc { get; set; } = string.Empty;
        public bool WarningShown { get; set; }
    }
}
