/*
 * Checks WindowsRestoreSettingsStore against an InMemoryRegistry, whose read, DWORD write, string
 * write and delete methods are passed in as delegates. It covers the active-session snapshot, the
 * snapshot kept across a language restart, and the boolean preferences. It also checks how
 * missing, malformed, invalid and unreadable values are reported. WriteRaw puts hand-made JSON
 * straight into the settings subkey to reach the error paths.
 */
using AlwaysAwake.App.Domain;
using AlwaysAwake.App.Infrastructure.Settings;
using AlwaysAwake.App.Tests.Support;
using Xunit;

namespace AlwaysAwake.App.Tests.Settings;

public sealed class SettingsStoreTests
{
    private static readonly DateTimeOffset Now = new(2026, 12, 1, 9, 0, 0, TimeSpan.Zero);
    private readonly InMemoryRegistry _registry = new();
    private readonly WindowsRestoreSettingsStore _store;

    public SettingsStoreTests() =>
        _store = new WindowsRestoreSettingsStore(_registry.Read, _registry.WriteDword, _registry.WriteString, _registry.Delete);

    private void WriteRaw(string valueName, string json) =>
        _registry.WriteString(WindowsRestoreSettingsStore.SettingsSubkey, valueName, json);

    [Fact]
    public void ActiveSessionWithTimer_IsWrittenAndReadBackUnchanged()
    {
        var state = RuntimeState.Active(RuntimeMode.PreventSleepAndKeepDisplayOn, true, Now.AddMinutes(30), TimerSelectionKind.Preset30Minutes);

        // An active state converts to a snapshot, and the snapshot written and read back through
        // the store is equal to it.
        Assert.True(ActiveSnapshotV1Serializer.TryFromRuntimeState(state, out var snapshot, out _));
        Assert.True(_store.TryWriteActiveSnapshot(snapshot!));
        var read = _store.ReadActiveSnapshot();

        Assert.Equal(ActiveSnapshotReadOutcome.Ok, read.Outcome);
        Assert.Equal(snapshot, read.Snapshot);
        // A passive state is not an error: conversion returns false and gives no reason.
        Assert.False(ActiveSnapshotV1Serializer.TryFromRuntimeState(RuntimeState.PassiveOk(true), out _, out var passiveReason));
        Assert.Null(passiveReason);
    }

    [Fact]
    public void StoredActiveSnapshot_MissingMalformedOrInvalidIsReportedAsSuch()
    {
        Assert.Equal(ActiveSnapshotReadOutcome.Missing, _store.ReadActiveSnapshot().Outcome);

        WriteRaw(WindowsRestoreSettingsStore.ActiveSnapshotV1ValueName, "{not json");
        Assert.Equal(ActiveSnapshotReadOutcome.Malformed, _store.ReadActiveSnapshot().Outcome);

        // A timed selection without a deadline is Invalid, with reason deadline_missing, rather
        // than Malformed, because the JSON itself parses.
        WriteRaw(WindowsRestoreSettingsStore.ActiveSnapshotV1ValueName, """{"v":1,"mode":1,"keepDisplay":false,"selection":2,"deadlineUtc":null}""");
        var timedWithoutDeadline = _store.ReadActiveSnapshot();
        Assert.Equal(ActiveSnapshotReadOutcome.Invalid, timedWithoutDeadline.Outcome);
        Assert.Equal("deadline_missing", timedWithoutDeadline.InvalidReason);

        WriteRaw(WindowsRestoreSettingsStore.ActiveSnapshotV1ValueName, """{"v":1,"mode":2,"keepDisplay":false,"selection":1}""");
        Assert.Equal(ActiveSnapshotReadOutcome.Invalid, _store.ReadActiveSnapshot().Outcome);
    }

    /// <summary>
    /// Builds a snapshot with an armed restart action tied to the anti-sleep timer. Its deadline
    /// equals the session deadline, one hour after Now.
    /// </summary>
    private static LanguageRestartSnapshotV1 SnapshotWithArmedAction(Guid restartId) =>
        new(1, restartId, Now, RuntimeMode.PreventSleep, false, TimerSelectionKind.Preset1Hour, Now.AddHours(1),
            new LanguageRestartScheduledActionV1(Guid.NewGuid(), ScheduledPcActionType.Restart, ScheduledPcActionTriggerType.AfterAntiSleepTimer, Now.AddHours(1), Now.AddMinutes(-5), false));

    [Fact]
    public void LanguageRestartSnapshot_WithArmedActionRoundTripsForItsRestart()
    {
        var restartId = Guid.NewGuid();
        var snapshot = SnapshotWithArmedAction(restartId);

        Assert.True(_store.TryWriteLanguageRestartSnapshot(snapshot, Now));
        // Reads 5 seconds after writing, which is within the age the store accepts.
        var read = _store.ReadLanguageRestartSnapshot(restartId, Now.AddSeconds(5));

        Assert.Equal(LanguageRestartSnapshotReadOutcome.Ok, read.Outcome);
        Assert.True(LanguageRestartSnapshotV1Serializer.AreEquivalent(snapshot, read.Snapshot!));
        // Expiry is inclusive: at 59 minutes the one-hour deadline is still ahead, and at the
        // deadline instant itself it counts as expired.
        Assert.False(LanguageRestartSnapshotV1Serializer.IsDeadlineExpired(read.Snapshot!, Now.AddMinutes(59)));
        Assert.True(LanguageRestartSnapshotV1Serializer.IsDeadlineExpired(read.Snapshot!, Now.AddHours(1)));
    }

    [Fact]
    public void LanguageRestartSnapshot_OfAnotherRestartOrTooOldIsRefused()
    {
        var restartId = Guid.NewGuid();
        _store.TryWriteLanguageRestartSnapshot(SnapshotWithArmedAction(restartId), Now);

        Assert.Equal(LanguageRestartSnapshotReadOutcome.RestartIdMismatch, _store.ReadLanguageRestartSnapshot(Guid.NewGuid(), Now).Outcome);
        // Read 10 minutes after writing, the snapshot is too old and reported as Expired.
        Assert.Equal(LanguageRestartSnapshotReadOutcome.Expired, _store.ReadLanguageRestartSnapshot(restartId, Now.AddMinutes(10)).Outcome);
        // The best-effort delete leaves a snapshot of another restart in place and reports
        // SkippedMismatch. The exact delete removes it, so the next read is Missing.
        Assert.Equal(LanguageRestartSnapshotDeleteOutcome.SkippedMismatch, _store.TryDeleteLanguageRestartSnapshotBestEffort(Guid.NewGuid()));
        Assert.True(_store.TryDeleteLanguageRestartSnapshot(restartId));
        Assert.Equal(LanguageRestartSnapshotReadOutcome.Missing, _store.ReadLanguageRestartSnapshot(restartId, Now).Outcome);
    }

    [Fact]
    public void LanguageRestartSnapshot_BreakingTheSessionRulesIsNotWritten()
    {
        // Display mode with keepDisplay false breaks the session rules.
        var displayWithoutPreference = new LanguageRestartSnapshotV1(1, Guid.NewGuid(), Now, RuntimeMode.PreventSleepAndKeepDisplayOn, false, TimerSelectionKind.UntilManualOff, null);

        Assert.False(_store.TryWriteLanguageRestartSnapshot(displayWithoutPreference, Now));
        // The snapshot is checked before any registry write, so the registry stays empty.
        Assert.Empty(_registry.Values);
    }

    [Fact]
    public void Preferences_AreWrittenAndReadBack_AndDefaultAsDocumented()
    {
        // With nothing stored, restore after Windows start defaults to off and the timer-expired
        // notification defaults to on.
        Assert.False(_store.ReadRestoreAfterWindowsStart().Enabled);
        Assert.True(_store.ReadNotifyOnTimerExpired().Enabled);

        _store.WriteRestoreAfterWindowsStart(true);
        _store.WriteNotifyOnTimerExpired(false);
        _store.WriteShowScheduledPcActionWarning(false);

        Assert.Equal(new RestorePreferenceReadResult(RestorePreferenceReadOutcome.Ok, true), _store.ReadRestoreAfterWindowsStart());
        Assert.Equal(new RestorePreferenceReadResult(RestorePreferenceReadOutcome.Ok, false), _store.ReadNotifyOnTimerExpired());
        Assert.Equal(new RestorePreferenceReadResult(RestorePreferenceReadOutcome.Ok, false), _store.ReadShowScheduledPcActionWarning());
    }

    [Fact]
    public void Preferences_UnreadableOrForeignValuesAreReadErrors()
    {
        // A DWORD of 7 is not a value the store accepts for this preference, so the read is a
        // ReadError.
        _registry.WriteDword(WindowsRestoreSettingsStore.SettingsSubkey, WindowsRestoreSettingsStore.NotifyOnTimerExpiredValueName, 7);
        Assert.Equal(RestorePreferenceReadOutcome.ReadError, _store.ReadNotifyOnTimerExpired().Outcome);

        // With every read failing, a preference read returns ReadError, while the active snapshot
        // read reports Malformed.
        _registry.FailReads = true;
        Assert.Equal(RestorePreferenceReadOutcome.ReadError, _store.ReadRestoreAfterWindowsStart().Outcome);
        Assert.Equal(ActiveSnapshotReadOutcome.Malformed, _store.ReadActiveSnapshot().Outcome);
    }
}
