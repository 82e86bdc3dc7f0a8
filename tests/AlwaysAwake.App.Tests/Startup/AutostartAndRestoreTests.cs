/*
 * Exercises the autostart Run-value manager and the restore-after-Windows-start flow against an
 * in-memory registry and a fake clock. The autostart manager and the settings store share the same
 * registry delegates. Values written by one are seen by the other and by assertions on
 * _registry.Values. Restore tests build an AppController and a RestoreStartupCoordinator over
 * those stores: Prepare reports a skip reason, and TryRestore drives the controller and the
 * recorded power requests. Persistence tests call ActiveSnapshotPersistenceCoordinator directly to
 * see when the saved snapshot is written, cleared or kept.
 */
using AlwaysAwake.App.Core;
using AlwaysAwake.App.Domain;
using AlwaysAwake.App.Infrastructure.Power;
using AlwaysAwake.App.Infrastructure.Settings;
using AlwaysAwake.App.Infrastructure.Startup;
using AlwaysAwake.App.Tests.Support;
using AlwaysAwake.App.Timing;
using Microsoft.Extensions.Time.Testing;
using Xunit;

namespace AlwaysAwake.App.Tests.Startup;

public sealed class AutostartAndRestoreTests
{
    /// <summary>
    /// Executable path given to the manager; the expected Run value quotes it, and a value naming a
    /// different executable reads as Conflict.
    /// </summary>
    private const string Exe = @"C:\Program Files\Always Awake\AlwaysAwake.exe";
    /// <summary>
    /// Registry coordinates as (subkey, name), the same tuple shape InMemoryRegistry uses as its
    /// dictionary key.
    /// </summary>
    private static readonly (string, string) RunKey = (WindowsAutostartRegistryManager.RunSubkey, "Always Awake");
    private static readonly (string, string) SnapshotKey = (WindowsRestoreSettingsStore.SettingsSubkey, WindowsRestoreSettingsStore.ActiveSnapshotV1ValueName);

    private readonly InMemoryRegistry _registry = new();
    /// <summary>
    /// The clock moves only when a test calls Advance, so deadlines and snapshot expiry can be
    /// compared exactly.
    /// </summary>
    private readonly FakeTimeProvider _time = new(new DateTimeOffset(2026, 12, 1, 9, 0, 0, TimeSpan.Zero));
    private readonly WindowsAutostartRegistryManager _autostart;
    private readonly WindowsRestoreSettingsStore _settings;

    public AutostartAndRestoreTests()
    {
        // xUnit creates a new instance for each test, so every test starts with an empty registry
        // behind these delegates.
        _autostart = new WindowsAutostartRegistryManager(NullLogger.Instance, Exe, _registry.Read, _registry.WriteString, _registry.Delete);
        _settings = new WindowsRestoreSettingsStore(_registry.Read, _registry.WriteDword, _registry.WriteString, _registry.Delete);
    }

    [Fact]
    public void EnableWritesTheCanonicalValue_AndDisableRemovesIt()
    {
        var enabled = _autostart.Enable();

        Assert.Equal(AutostartMutationOutcome.Succeeded, enabled.Outcome);
        // The canonical form is the quoted path followed by --autostart.
        Assert.Equal($"\"{Exe}\" --autostart", _registry.Values[RunKey]);
        Assert.Equal(AutostartActualState.Enabled, enabled.Snapshot.ActualState);

        Assert.Equal(AutostartMutationOutcome.Succeeded, _autostart.Disable().Outcome);
        Assert.False(_registry.Values.ContainsKey(RunKey));
    }

    [Fact]
    public void LegacyValue_IsMigratedToTheCanonicalForm()
    {
        // The legacy form is the quoted path without the argument.
        _registry.Values[RunKey] = $"\"{Exe}\"";

        Assert.True(_autostart.TryMigrateLegacyRunIfNeeded());

        Assert.Equal($"\"{Exe}\" --autostart", _registry.Values[RunKey]);
        // A second call returns false because the value is already canonical.
        Assert.False(_autostart.TryMigrateLegacyRunIfNeeded());
    }

    [Fact]
    public void ValuePointingElsewhere_IsNotOursAndIsNeverChanged()
    {
        const string foreign = @"""C:\Other\Tool.exe"" --autostart";
        _registry.Values[RunKey] = foreign;

        Assert.Equal(AutostartActualState.Conflict, _autostart.ReadSnapshot().ActualState);
        Assert.Equal(AutostartMutationOutcome.Blocked, _autostart.Enable().Outcome);
        Assert.Equal(AutostartMutationOutcome.Blocked, _autostart.Disable().Outcome);
        Assert.Equal(foreign, _registry.Values[RunKey]);

        // A throwing read is reported as the ReadError state instead of escaping from
        // ReadSnapshot.
        _registry.FailReads = true;
        Assert.Equal(AutostartActualState.ReadError, _autostart.ReadSnapshot().ActualState);
    }

    private RestoreStartupCoordinator CreateRestore(RecordingPowerApi kernel, out AppController controller)
    {
        // The controller reaches the recording kernel through the power adapter and uses the same
        // fake clock as the stores.
        controller = new AppController(new WindowsPowerRequestAdapter(kernel), new TimerCoordinator(_time), NullLogger.Instance, _time);
        var persistence = new ActiveSnapshotPersistenceCoordinator(_settings, _autostart, NullLogger.Instance);
        return new RestoreStartupCoordinator(controller, _settings, _autostart, persistence, NullLogger.Instance, _time);
    }

    private void SaveSession(DateTimeOffset deadline)
    {
        // Goes through the serializer so the stored value has the same form the app writes; the
        // failure output is discarded and the non-null result is assumed.
        ActiveSnapshotV1Serializer.TryFromRuntimeState(
            RuntimeState.Active(RuntimeMode.PreventSleep, false, deadline, TimerSelectionKind.Preset1Hour), out var snapshot, out _);
        _settings.TryWriteActiveSnapshot(snapshot!);
    }

    [Fact]
    public void AutostartWithRestoreOn_RestoresTheSavedTimedSession()
    {
        var kernel = new RecordingPowerApi();
        _autostart.Enable();
        _settings.WriteRestoreAfterWindowsStart(true);
        var deadline = _time.GetUtcNow().AddMinutes(40);
        SaveSession(deadline);
        var restore = CreateRestore(kernel, out var controller);

        // A manual launch is skipped with not_windows_autostart even though restore is on and a
        // snapshot is saved.
        Assert.Equal("not_windows_autostart", restore.Prepare(StartupIntent.Manual).SkipReason);
        restore.TryRestore(StartupIntent.WindowsAutostart);

        Assert.Equal(RuntimeMode.PreventSleep, controller.Current.Mode);
        Assert.Equal(deadline, controller.Current.TimerDeadlineUtc);
        // A restored PreventSleep session must hold a SystemRequired request on the kernel double.
        Assert.Contains(PowerRequestType.SystemRequired, kernel.Held);
        controller.Dispose();
    }

    [Fact]
    public void AutostartRestore_SkipsWhenRestoreIsOff_AndClearsAStaleSnapshot()
    {
        _autostart.Enable();
        SaveSession(_time.GetUtcNow().AddMinutes(10));
        var restore = CreateRestore(new RecordingPowerApi(), out var controller);

        Assert.Equal("restore_disabled", restore.Prepare(StartupIntent.WindowsAutostart).SkipReason);
        // Skipping because restore is off leaves the saved snapshot in place.
        Assert.True(_registry.Values.ContainsKey(SnapshotKey));

        _settings.WriteRestoreAfterWindowsStart(true);
        // The snapshot's deadline was now plus 10 minutes, so advancing 10 minutes lands exactly
        // on it, and that already counts as expired.
        _time.Advance(TimeSpan.FromMinutes(10));
        var stale = restore.Prepare(StartupIntent.WindowsAutostart);

        Assert.Equal("snapshot_expired", stale.SkipReason);
        Assert.Null(stale.Snapshot);
        // The expired snapshot is deleted from the registry, and the controller remains Passive.
        Assert.False(_registry.Values.ContainsKey(SnapshotKey));
        Assert.Equal(RuntimeMode.Passive, controller.Current.Mode);
        controller.Dispose();
    }

    [Fact]
    public void ActiveSession_IsSavedOnChange_ClearedWhenSwitchedOff_AndKeptThroughShutdown()
    {
        _autostart.Enable();
        _settings.WriteRestoreAfterWindowsStart(true);
        var persistence = new ActiveSnapshotPersistenceCoordinator(_settings, _autostart, NullLogger.Instance);
        var active = RuntimeState.Active(RuntimeMode.PreventSleep, false, null, TimerSelectionKind.UntilManualOff);

        persistence.OnStateChanged(active);
        Assert.Equal(ActiveSnapshotReadOutcome.Ok, _settings.ReadActiveSnapshot().Outcome);
        // Switching to passive during normal running deletes the snapshot.
        persistence.OnStateChanged(RuntimeState.PassiveOk(false));
        Assert.Equal(ActiveSnapshotReadOutcome.Missing, _settings.ReadActiveSnapshot().Outcome);

        persistence.OnStateChanged(active);
        // After BeginShutdownCleanup, the passive state caused by shutdown no longer clears the
        // snapshot, so the session stays saved for the next start.
        persistence.BeginShutdownCleanup();
        persistence.OnStateChanged(RuntimeState.PassiveOk(false));
        Assert.Equal(ActiveSnapshotReadOutcome.Ok, _settings.ReadActiveSnapshot().Outcome);
    }
}
