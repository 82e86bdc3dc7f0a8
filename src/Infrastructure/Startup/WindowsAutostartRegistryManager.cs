using AlwaysAwake.App.Infrastructure.Logging;
using AlwaysAwake.App.Infrastructure.Settings;
using Microsoft.Win32;

namespace AlwaysAwake.App.Infrastructure.Startup;

/// <summary>
/// Per-user autostart through the HKCU Run value <c>Always Awake</c>. The running executable's
/// path is the installed path the value must point at; a value that points elsewhere is another
/// program's and is never overwritten or removed.
/// </summary>
public sealed class WindowsAutostartRegistryManager
{
    internal const string RunSubkey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    private readonly ILocalLogger _logger;
    private readonly string? _installedPath;
    private readonly RegistryValueReader _readValue;
    private readonly RegistryStringWriter _writeString;
    private readonly RegistryValueDeleter _deleteValue;

    public WindowsAutostartRegistryManager(ILocalLogger logger)
        : this(logger, Environment.ProcessPath, DefaultReadValue, WindowsRestoreSettingsStore.DefaultWriteString, WindowsRestoreSettingsStore.DefaultDeleteValue)
    {
    }

    internal WindowsAutostartRegistryManager(
        ILocalLogger logger,
        string? executablePath,
        RegistryValueReader readValue,
        RegistryStringWriter writeString,
        RegistryValueDeleter deleteValue)
    {
        _logger = logger;
        _installedPath = executablePath is not null && WindowsPathNormalizer.TryNormalizeAbsolute(executablePath, out var normalized)
            ? normalized
            : null;
        _readValue = readValue;
        _writeString = writeString;
        _deleteValue = deleteValue;
    }

    public AutostartSnapshot ReadSnapshot()
    {
        var context = _installedPath is null ? ExecutionContext.VerificationError : ExecutionContext.InstalledCurrentExecutable;
        object? raw;
        try
        {
            raw = _readValue(RunSubkey, AutostartRunValueParser.RunValueName);
        }
        catch (Exception)
        {
            return new AutostartSnapshot(context, AutostartActualState.ReadError, _installedPath);
        }

        var state = AutostartRunValueParser.Classify(raw, _installedPath ?? string.Empty);
        return new AutostartSnapshot(
            context,
            state,
            _installedPath,
            state == AutostartActualState.Conflict ? AutostartRunValueParser.SanitizeForLog(raw) : null);
    }

    public AutostartSnapshot ReadSnapshotWithDiagnostics(AutostartDiagnosticLogState state)
    {
        var snapshot = ReadSnapshot();
        state.Observe(_logger, snapshot);
        return snapshot;
    }

    /// <summary>Writes the canonical value; blocked outside the installed executable, on a foreign value or an unreadable one.</summary>
    public AutostartMutationResult Enable()
    {
        _logger.LogAutostartChangeRequested(true);
        var current = ReadSnapshot();
        if (current.ExecutionContext != ExecutionContext.InstalledCurrentExecutable
            || current.ActualState is AutostartActualState.Conflict or AutostartActualState.ReadError)
            return new AutostartMutationResult(AutostartMutationOutcome.Blocked, current);

        if (current.ActualState != AutostartActualState.Enabled
            && !TryMutate("enable", () => _writeString(RunSubkey, AutostartRunValueParser.RunValueName, AutostartRunValueParser.FormatCanonicalRunValue(_installedPath!))))
            return new AutostartMutationResult(AutostartMutationOutcome.WriteError, ReadSnapshot());

        return Verify(true, AutostartActualState.Enabled);
    }

    /// <summary>Removes our value, canonical or legacy; a foreign or unreadable value is left alone.</summary>
    public AutostartMutationResult Disable()
    {
        _logger.LogAutostartChangeRequested(false);
        var current = ReadSnapshot();
        if (current.ActualState is AutostartActualState.Conflict or AutostartActualState.ReadError)
            return new AutostartMutationResult(AutostartMutationOutcome.Blocked, current);

        if (current.ActualState != AutostartActualState.Disabled
            && !TryMutate("disable", () => _deleteValue(RunSubkey, AutostartRunValueParser.RunValueName)))
            return new AutostartMutationResult(AutostartMutationOutcome.WriteError, ReadSnapshot());

        return Verify(false, AutostartActualState.Disabled);
    }

    /// <summary>Rewrites a legacy <c>"&lt;exe&gt;"</c> value of this executable in the canonical form.</summary>
    public bool TryMigrateLegacyRunIfNeeded()
    {
        var current = ReadSnapshot();
        if (current.ExecutionContext != ExecutionContext.InstalledCurrentExecutable
            || current.ActualState != AutostartActualState.LegacyEnabled)
            return false;

        if (!TryMutate("migrate", () => _writeString(RunSubkey, AutostartRunValueParser.RunValueName, AutostartRunValueParser.FormatCanonicalRunValue(_installedPath!))))
            return false;

        _logger.LogRunValueLegacyMigrated();
        return true;
    }

    private bool TryMutate(string operation, Action mutate)
    {
        try
        {
            mutate();
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogAutostartWriteFailed(operation, ex.HResult & 0xFFFF);
            return false;
        }
    }

    /// <summary>A change counts only when reading the value back shows it.</summary>
    private AutostartMutationResult Verify(bool enabled, AutostartActualState expected)
    {
        var after = ReadSnapshot();
        if (after.ActualState != expected)
            return new AutostartMutationResult(AutostartMutationOutcome.WriteError, after);

        _logger.LogAutostartChangeSucceeded(enabled);
        return new AutostartMutationResult(AutostartMutationOutcome.Succeeded, after);
    }

    private static object? DefaultReadValue(string subkey, string valueName)
    {
        using var key = Registry.CurrentUser.OpenSubKey(subkey);
        return key?.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
    }
}
