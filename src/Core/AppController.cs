/*
 * Owns the anti-sleep runtime state, asks the power adapter for a target mode and turns each
 * adapter result into a replacement RuntimeState. Each public operation locks _gate, keeps the
 * state it started from, and runs a Core helper that may replace _current. After releasing the
 * lock it calls MaybeRaiseStateChanged, which bumps the mutation revision and raises StateChanged
 * only if the state reference changed. A license supervisor that forbids power requests forces
 * passive mode. Timer expiry goes through OnTimerExpired, which checks schedule generation and
 * deadline, offers the expiry to the pre-expiry bridge, then disables. Dispose cancels the timer
 * and cleans up the adapter under the lock.
 */
using AlwaysAwake.App.Application.License;
using AlwaysAwake.App.Domain;
using AlwaysAwake.App.Domain.License;
using AlwaysAwake.App.Infrastructure.Logging;
using AlwaysAwake.App.Infrastructure.Power;
using AlwaysAwake.App.Timing;

namespace AlwaysAwake.App.Core;

public sealed partial class AppController : IDisposable
{
    private readonly IPowerRequestAdapter _power;
    private readonly ITimerCoordinator _timer;
    private readonly ILocalLogger _logger;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Optional. When null, every valid expiry falls through to disabling anti-sleep.
    /// </summary>
    private readonly AntiSleepDeadlinePreExpiryBridge? _preExpiryBridge;
    /// <summary>
    /// Optional. When null, the license checks are skipped and every enable path may proceed.
    /// </summary>
    private readonly LicenseSupervisor? _licenseSupervisor;
    /// <summary>
    /// Guards _current, the counters and _disposed. Events are raised after it is released.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>
    /// Replaced as a whole on each transition. Change detection compares references against a saved
    /// earlier value, not contents.
    /// </summary>
    private RuntimeState _current;
    /// <summary>
    /// Compared with the generation an expiry carries; a mismatch means the expiry belongs to an
    /// older schedule and is ignored.
    /// </summary>
    private long _timerScheduleGeneration;
    /// <summary>
    /// Incremented once per published change in MaybeRaiseStateChanged. Callers read it to make
    /// TryDisableAntiSleepIfMutationRevision conditional.
    /// </summary>
    private long _antiSleepMutationRevision;
    /// <summary>
    /// The state the last revision bump saw. The bump runs after the changing call releases
    /// _gate, so a different _current means a change whose bump is still to come.
    /// </summary>
    private RuntimeState _revisionState;
    private bool _disposed;

    public AppController(
        IPowerRequestAdapter power,
        ITimerCoordinator timer,
        ILocalLogger logger,
        TimeProvider timeProvider,
        AntiSleepDeadlinePreExpiryBridge? preExpiryBridge = null,
        LicenseSupervisor? licenseSupervisor = null)
    {
        _power = power;
        _timer = timer;
        _logger = logger;
        _timeProvider = timeProvider;
        _preExpiryBridge = preExpiryBridge;
        _licenseSupervisor = licenseSupervisor;
        _current = RuntimeState.Initial(preferredKeepDisplayOn: false);
        // Starting equal to _current means no change is counted as pending at construction.
        _revisionState = _current;

        _logger.LogCoreStarted();
        if (_licenseSupervisor is not null)
        {
            // Unsubscribed in Dispose.
            _licenseSupervisor.StateChanged += OnLicenseStateChanged;
        }
    }

    /// <summary>
    /// Wires the Windows power adapter, a timer coordinator, a logger and the system clock, with no
    /// pre-expiry bridge and no license supervisor.
    /// </summary>
    public AppController()
        : this(
            new WindowsPowerRequestAdapter(),
            new TimerCoordinator(),
            new LocalLogger(),
            TimeProvider.System,
            preExpiryBridge: null,
            licenseSupervisor: null)
    {
    }

    public RuntimeState Current
    {
        get
        {
            lock (_gate)
            {
                return _current;
            }
        }
    }

    /// <summary>
    /// Monitor.IsEntered reports only the calling thread, so this tells whether the current thread
    /// holds _gate.
    /// </summary>
    internal bool IsGateHeld => Monitor.IsEntered(_gate);

    public long AntiSleepMutationRevision
    {
        get
        {
            lock (_gate)
            {
                return _antiSleepMutationRevision;
            }
        }
    }

    public event EventHandler<RuntimeState>? StateChanged;

    public event EventHandler<TimerExpiredEventArgs>? TimerExpired;

    public void EnableAntiSleep()
    {
        RuntimeState before;
        lock (_gate)
        {
            ThrowIfDisposed();
            before = _current;
            // The result is discarded. Failures show only in the new _current; a license refusal,
            // for example, yields a passive error-stopped state.
            _ = EnableAntiSleepCore(TimerSelectionKind.UntilManualOff);
        }

        MaybeRaiseStateChanged(before);
    }

    /// <summary>
    /// Indefinite anti-sleep (manual off). While already active with a timer, clears the timer first
    /// so mode is preserved without waiting for <see cref="DisableAntiSleep"/> followed by a second reapply.
    /// </summary>
    public AppControllerOperationResult EnableAntiSleepUntilManualOff()
    {
        RuntimeState before;
        AppControllerOperationResult overallResult;
        lock (_gate)
        {
            ThrowIfDisposed();
            before = _current;
            overallResult = EnableAntiSleepUntilManualOffCore();
        }

        MaybeRaiseStateChanged(before);
        return overallResult;
    }

    public AppControllerOperationResult EnableAntiSleepPreventSleepOnly()
    {
        RuntimeState before;
        AppControllerOperationResult overallResult;
        lock (_gate)
        {
            ThrowIfDisposed();
            before = _current;
            overallResult = EnableAntiSleepPreventSleepOnlyCore();
        }

        MaybeRaiseStateChanged(before);
        return overallResult;
    }

    public AppControllerOperationResult EnableAntiSleepFor(
        TimeSpan duration,
        TimerSelectionKind selection)
    {
        RuntimeState before;
        AppControllerOperationResult overallResult;
        lock (_gate)
        {
            ThrowIfDisposed();
            before = _current;
            overallResult = EnableAntiSleepForCore(duration, selection);
        }

        MaybeRaiseStateChanged(before);
        return overallResult;
    }

    public AppControllerOperationResult EnableAntiSleepUntil(
        DateTimeOffset deadlineUtc,
        TimerSelectionKind selection)
    {
        RuntimeState before;
        AppControllerOperationResult overallResult;
        lock (_gate)
        {
            ThrowIfDisposed();
            before = _current;
            overallResult = EnableAntiSleepUntilCore(deadlineUtc, selection);
        }

        MaybeRaiseStateChanged(before);
        return overallResult;
    }

    public void DisableAntiSleep()
    {
        RuntimeState before;
        lock (_gate)
        {
            ThrowIfDisposed();
            before = _current;
            _ = DisableAntiSleepCore();
        }

        MaybeRaiseStateChanged(before);
    }

    /// <summary>
    /// Disables only if nothing changed since the caller read AntiSleepMutationRevision. Example: a
    /// caller reads 5, then a timer cancel publishes and the revision becomes 6, so a call with 5
    /// returns false and leaves the mode alone.
    /// </summary>
    public bool TryDisableAntiSleepIfMutationRevision(long expectedRevision)
    {
        RuntimeState before;
        lock (_gate)
        {
            ThrowIfDisposed();
            // A stale revision, or a change not yet counted in it, means another change happened
            // since the caller looked, so this call does nothing and reports false.
            if (_antiSleepMutationRevision != expectedRevision || !ReferenceEquals(_current, _revisionState))
            {
                return false;
            }

            // Already passive counts as success and makes no adapter call.
            if (_current.Mode == RuntimeMode.Passive)
            {
                return true;
            }

            before = _current;
            _ = DisableAntiSleepCore();
        }

        MaybeRaiseStateChanged(before);
        return true;
    }

    public AppControllerOperationResult RestoreActiveAntiSleep(
        RuntimeMode appliedMode,
        bool rememberedKeepDisplayOn,
        TimerSelectionKind selection,
        DateTimeOffset? deadlineUtc)
    {
        RuntimeState before;
        AppControllerOperationResult overallResult;
        lock (_gate)
        {
            ThrowIfDisposed();
            before = _current;
            overallResult = RestoreActiveAntiSleepCore(
                appliedMode,
                rememberedKeepDisplayOn,
                selection,
                deadlineUtc);
        }

        MaybeRaiseStateChanged(before);
        return overallResult;
    }

    public void SetPreferredKeepDisplayOn(bool preferredKeepDisplayOn)
    {
        RuntimeState before;
        lock (_gate)
        {
            ThrowIfDisposed();
            before = _current;
            // When passive, only the preference is recorded; no power request is made.
            if (_current.Mode == RuntimeMode.Passive)
            {
                _current = RuntimeState.PassiveOk(preferredKeepDisplayOn);
            }
            else
            {
                var targetMode = preferredKeepDisplayOn
                    ? RuntimeMode.PreventSleepAndKeepDisplayOn
                    : RuntimeMode.PreventSleep;
                _logger.LogTransitionRequested("SetPreferredKeepDisplayOn", $"target={targetMode} preferred={preferredKeepDisplayOn}");
                // When active, the mode matching the new preference is applied while the current
                // deadline and selection are kept. An adapter failure turns this into a passive
                // error-stopped state.
                ApplyAdapterResult(_power.ApplyTargetMode(targetMode), preferredKeepDisplayOn, _current.TimerDeadlineUtc, _current.TimerSelection);
            }
        }

        MaybeRaiseStateChanged(before);
    }

    public void ReapplyActivePowerRequestsAfterResume()
    {
        RuntimeState before;
        lock (_gate)
        {
            ThrowIfDisposed();
            before = _current;
            // There is nothing to reapply when passive or not healthy.
            if (_current.Mode == RuntimeMode.Passive || _current.Health != HealthState.Ok)
            {
                return;
            }

            // A license that no longer allows power requests turns the resume path into a full
            // disable.
            if (_licenseSupervisor is not null && !_licenseSupervisor.Current.IsPowerRequestAllowed)
            {
                _ = DisableAntiSleepCore();
            }
            else
            {
                var targetMode = _current.Mode;
                var preferred = _current.PreferredKeepDisplayOn;
                var deadline = _current.TimerDeadlineUtc;
                var selection = _current.TimerSelection;
                _logger.LogTransitionRequested("ReapplyAfterResume", $"target={targetMode}");
                // Reapplies the same mode through ForceReapply, keeping preference, deadline and
                // selection.
                ApplyAdapterResult(_power.ForceReapply(targetMode), preferred, deadline, selection);
            }
        }

        MaybeRaiseStateChanged(before);
    }

    public AppControllerOperationResult CancelTimer()
    {
        RuntimeState before;
        AppControllerOperationResult overallResult;
        lock (_gate)
        {
            ThrowIfDisposed();
            before = _current;
            overallResult = CancelTimerCore();
        }

        MaybeRaiseStateChanged(before);
        return overallResult;
    }

    /// <summary>
    /// Holds the lock for the whole cleanup so no operation runs halfway through it; a second call
    /// returns early. The adapter cleanup result is only logged, and no StateChanged event is
    /// raised.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            _logger.LogCleanupStarted();
            _timer.Cancel();
            _timer.Dispose();
            PowerAdapterResult cleanup = _power.Cleanup();
            _logger.LogCleanupResult(
                cleanup.Success,
                cleanup.Win32ErrorCode,
                cleanup.FailedOperation,
                cleanup.IsStateKnown);
            _power.Dispose();
            _disposed = true;
            if (_licenseSupervisor is not null)
            {
                _licenseSupervisor.StateChanged -= OnLicenseStateChanged;
            }

            _logger.LogCoreDisposed();
        }
    }

    /// <summary>
    /// Each guard drops an expiry that no longer applies: the controller is disposed, the
    /// generation is older, the mode is already passive, there is no deadline, or the deadline was
    /// replaced by a different one.
    /// </summary>
    private void OnTimerExpired(DateTimeOffset expectedDeadlineUtc, long expectedGeneration)
    {
        RuntimeState? after = null;
        var modePassiveOk = false;
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            if (expectedGeneration != _timerScheduleGeneration)
            {
                return;
            }

            if (_current.Mode == RuntimeMode.Passive)
            {
                return;
            }

            if (_current.TimerDeadlineUtc is not { } currentDeadline)
            {
                return;
            }

            if (currentDeadline != expectedDeadlineUtc)
            {
                return;
            }

            _logger.LogTimerExpired();
            // The bridge is called while _gate is held and gets the first chance.
            // ClaimedAndHandled leaves the state untouched and raises no events.
            var handled = _preExpiryBridge?.TryHandlePreExpiry(expectedDeadlineUtc, expectedGeneration)
                ?? AntiSleepDeadlinePreExpiryResult.NotClaimed;
            if (handled == AntiSleepDeadlinePreExpiryResult.ClaimedAndHandled)
            {
                return;
            }

            after = DisableAntiSleepCore();
            modePassiveOk = after.Mode == RuntimeMode.Passive && after.Health == HealthState.Ok;
        }

        if (after is null)
        {
            return;
        }

        // Raised directly rather than through MaybeRaiseStateChanged, so neither the revision nor
        // _revisionState is updated here. Until a later publish,
        // TryDisableAntiSleepIfMutationRevision therefore returns false.
        RaiseStateChanged(after);
        // TimerExpired fires only when the disable ended passive and healthy.
        if (!modePassiveOk)
        {
            return;
        }

        // Disposal is checked again because Dispose may have run between the two lock scopes.
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }
        }

        TimerExpired?.Invoke(
            this,
            new TimerExpiredEventArgs(expectedGeneration, expectedDeadlineUtc));
    }

    /// <summary>
    /// Restores only from a passive, healthy state. _current is reset to PassiveOk with the
    /// remembered preference before the selection and deadline are checked. A later validation
    /// failure therefore still leaves the new preference in place, and callers see a state change.
    /// </summary>
    private AppControllerOperationResult RestoreActiveAntiSleepCore(
        RuntimeMode appliedMode,
        bool rememberedKeepDisplayOn,
        TimerSelectionKind selection,
        DateTimeOffset? deadlineUtc)
    {
        if (_licenseSupervisor is not null && !_licenseSupervisor.Current.IsPowerRequestAllowed)
        {
            return AppControllerOperationResult.Fail(AppControllerFailureKind.LicenseInvalid);
        }

        if (_current.Mode != RuntimeMode.Passive || _current.Health != HealthState.Ok)
        {
            return AppControllerOperationResult.Fail(AppControllerFailureKind.InvalidTimerRequest);
        }

        if (appliedMode == RuntimeMode.Passive)
        {
            return AppControllerOperationResult.Fail(AppControllerFailureKind.InvalidTimerRequest);
        }

        _current = RuntimeState.PassiveOk(rememberedKeepDisplayOn);

        // A manual-off restore must carry no deadline; a timed one must carry a deadline that
        // passes validation against the current time.
        if (selection == TimerSelectionKind.UntilManualOff)
        {
            if (deadlineUtc is not null)
            {
                return AppControllerOperationResult.Fail(AppControllerFailureKind.InvalidTimerRequest);
            }

            return EnableAntiSleepIndefiniteWithAppliedMode(appliedMode, rememberedKeepDisplayOn);
        }

        if (!IsTimedSelection(selection) || deadlineUtc is null)
        {
            return AppControllerOperationResult.Fail(AppControllerFailureKind.InvalidTimerRequest);
        }

        var now = _timeProvider.GetUtcNow();
        if (!TimerDeadlineValidator.TryValidateUtcDeadline(deadlineUtc.Value, now, out _))
        {
            return AppControllerOperationResult.Fail(AppControllerFailureKind.InvalidTimerRequest);
        }

        return TryApplyTimedAntiSleepWithAppliedMode(
            appliedMode,
            rememberedKeepDisplayOn,
            deadlineUtc.Value,
            selection);
    }

    /// <summary>
    /// Applies the stored mode as given rather than deriving it from the preference, so the
    /// restored mode can differ from what ResolveTargetMode would choose.
    /// </summary>
    private AppControllerOperationResult EnableAntiSleepIndefiniteWithAppliedMode(
        RuntimeMode appliedMode,
        bool rememberedKeepDisplayOn)
    {
        _logger.LogTransitionRequested("RestoreActiveAntiSleep", $"target={appliedMode}");
        var adapterResult = _power.ApplyTargetMode(appliedMode);
        RuntimeState state = ApplyAdapterResult(
            adapterResult,
            rememberedKeepDisplayOn,
            deadlineUtc: null,
            selection: TimerSelectionKind.UntilManualOff);
        if (state.Health == HealthState.ErrorStopped)
        {
            return AppControllerOperationResult.Fail(AppControllerFailureKind.PowerFailed);
        }

        return AppControllerOperationResult.Ok();
    }

    /// <summary>
    /// Only timed selections and validated durations pass. The deadline is the current time plus
    /// the duration; for example, 30 minutes requested at 10:00 UTC gives 10:30 UTC.
    /// </summary>
    private AppControllerOperationResult EnableAntiSleepForCore(TimeSpan duration, TimerSelectionKind selection)
    {
        if (!IsTimedSelection(selection))
        {
            return AppControllerOperationResult.Fail(AppControllerFailureKind.InvalidTimerRequest);
        }

        if (!TimerDurationValidator.TryValidate(duration, out _))
        {
            return AppControllerOperationResult.Fail(AppControllerFailureKind.InvalidTimerRequest);
        }

        DateTimeOffset deadlineUtc = _timeProvider.GetUtcNow().Add(duration);
        return TryApplyTimedAntiSleepCore(deadlineUtc, selection);
    }

    private AppControllerOperationResult EnableAntiSleepUntilCore(
        DateTimeOffset deadlineUtc,
        TimerSelectionKind selection)
    {
        // An absolute deadline is accepted only with the UntilLocalDateTime selection.
        if (selection != TimerSelectionKind.UntilLocalDateTime)
        {
            return AppControllerOperationResult.Fail(AppControllerFailureKind.InvalidTimerRequest);
        }

        DateTimeOffset now = _timeProvider.GetUtcNow();
        if (!TimerDeadlineValidator.TryValidateUtcDeadline(deadlineUtc, now, out _))
        {
            return AppControllerOperationResult.Fail(AppControllerFailureKind.InvalidTimerRequest);
        }

        return TryApplyTimedAntiSleepCore(deadlineUtc, selection);
    }

    /// <summary>
    /// The license check runs first, so an invalid license reports LicenseInvalid even when already
    /// active. An already active or unhealthy state otherwise returns Ok unchanged, even if the
    /// current mode keeps the display on.
    /// </summary>
    private AppControllerOperationResult EnableAntiSleepPreventSleepOnlyCore()
    {
        if (_licenseSupervisor is not null && !_licenseSupervisor.Current.IsPowerRequestAllowed)
        {
            return AppControllerOperationResult.Fail(AppControllerFailureKind.LicenseInvalid);
        }

        if (_current.Mode != RuntimeMode.Passive || _current.Health != HealthState.Ok)
        {
            return AppControllerOperationResult.Ok();
        }

        var preferred = _current.PreferredKeepDisplayOn;
        // PreventSleep is used whatever the preference is; the preference is still kept in the new
        // state.
        const RuntimeMode targetMode = RuntimeMode.PreventSleep;
        _logger.LogTransitionRequested(nameof(EnableAntiSleepPreventSleepOnly), $"target={targetMode}");
        PowerAdapterResult adapterResult = _power.ApplyTargetMode(targetMode);
        RuntimeState state = ApplyAdapterResult(
            adapterResult,
            preferred,
            deadlineUtc: null,
            selection: TimerSelectionKind.UntilManualOff);
        if (state.Health == HealthState.ErrorStopped)
        {
            return AppControllerOperationResult.Fail(AppControllerFailureKind.PowerFailed);
        }

        return AppControllerOperationResult.Ok();
    }

    /// <summary>
    /// From passive or error-stopped, this starts indefinite anti-sleep. When active with a timer,
    /// only the timer is cancelled and the mode is left as is. When active without a timer, nothing
    /// changes.
    /// </summary>
    private AppControllerOperationResult EnableAntiSleepUntilManualOffCore()
    {
        if (_current.Mode == RuntimeMode.Passive || _current.Health == HealthState.ErrorStopped)
        {
            return EnableAntiSleepIndefiniteCore();
        }

        if (_current.TimerDeadlineUtc is not null)
        {
            return CancelTimerCore();
        }

        return AppControllerOperationResult.Ok();
    }

    private AppControllerOperationResult EnableAntiSleepIndefiniteCore()
    {
        if (_licenseSupervisor is not null && !_licenseSupervisor.Current.IsPowerRequestAllowed)
        {
            return AppControllerOperationResult.Fail(AppControllerFailureKind.LicenseInvalid);
        }

        bool preferred = _current.PreferredKeepDisplayOn;
        var targetMode = ResolveTargetMode(preferred);
        _logger.LogTransitionRequested("EnableAntiSleepUntilManualOff", $"target={targetMode}");
        PowerAdapterResult adapterResult = _power.ApplyTargetMode(targetMode);
        RuntimeState state = ApplyAdapterResult(
            adapterResult,
            preferred,
            deadlineUtc: null,
            selection: TimerSelectionKind.UntilManualOff);
        if (state.Health == HealthState.ErrorStopped)
        {
            return AppControllerOperationResult.Fail(AppControllerFailureKind.PowerFailed);
        }

        return AppControllerOperationResult.Ok();
    }

    /// <summary>
    /// Makes no adapter call. It only cancels the timer and drops the deadline, keeping the mode;
    /// passive or timerless states return Ok unchanged.
    /// </summary>
    private AppControllerOperationResult CancelTimerCore()
    {
        if (_current.Mode == RuntimeMode.Passive || _current.TimerDeadlineUtc is null)
        {
            return AppControllerOperationResult.Ok();
        }

        _timer.Cancel();
        _logger.LogTimerCancelled();
        _current = _current.WithoutTimerDeadline();
        return AppControllerOperationResult.Ok();
    }

    /// <summary>
    /// A refused license is turned into a failed adapter result built here, without calling the
    /// adapter. ApplyAdapterResult then logs it and stores a passive error-stopped state, just as a
    /// real power failure would.
    /// </summary>
    private RuntimeState EnableAntiSleepCore(TimerSelectionKind selection)
    {
        if (_licenseSupervisor is not null && !_licenseSupervisor.Current.IsPowerRequestAllowed)
        {
            PowerAdapterResult licenseFail = PowerAdapterResult.Failed(
                RuntimeMode.Passive,
                -1,
                "LicenseInvalid",
                isFallbackAttempt: true);
            return ApplyAdapterResult(
                licenseFail,
                _current.PreferredKeepDisplayOn,
                null,
                TimerSelectionKind.None);
        }

        var preferred = _current.PreferredKeepDisplayOn;
        var targetMode = ResolveTargetMode(preferred);
        _logger.LogTransitionRequested("EnableAntiSleep", $"target={targetMode}");
        var result = _power.ApplyTargetMode(targetMode);
        return ApplyAdapterResult(result, preferred, null, selection);
    }

    /// <summary>
    /// Always cancels the timer and requests passive, even when already passive. An adapter failure
    /// yields an error-stopped state instead of PassiveOk.
    /// </summary>
    private RuntimeState DisableAntiSleepCore()
    {
        _timer.Cancel();
        _logger.LogTimerCancelled();
        _logger.LogTransitionRequested("DisableAntiSleep", "target=Passive");
        var result = _power.ApplyTargetMode(RuntimeMode.Passive);
        return ApplyAdapterResult(
            result,
            _current.PreferredKeepDisplayOn,
            deadlineUtc: null,
            selection: TimerSelectionKind.None);
    }

    /// <summary>
    /// The one place that maps an adapter result onto _current, returning the stored state. Unknown
    /// state is checked before success, so a result that is both successful and unknown still ends
    /// in an error stop.
    /// </summary>
    private RuntimeState ApplyAdapterResult(
        PowerAdapterResult result,
        bool preferredKeepDisplayOn,
        DateTimeOffset? deadlineUtc,
        TimerSelectionKind selection)
    {
        // An unknown adapter state and a known failure both stop in a passive error state.
        // isNativeStateKnown records whether the OS state can be trusted.
        if (!result.IsStateKnown)
        {
            _logger.LogWindowsApiFailure(result.FailedOperation ?? "Unknown", result.Win32ErrorCode);
            CancelRuntimeTimerIfAny();
            _current = RuntimeState.PassiveErrorStopped(
                preferredKeepDisplayOn,
                new RuntimeErrorInfo(result.Win32ErrorCode, result.FailedOperation ?? "Unknown"),
                isNativeStateKnown: false);
            return _current;
        }

        if (!result.Success)
        {
            _logger.LogWindowsApiFailure(result.FailedOperation ?? "Unknown", result.Win32ErrorCode);
            CancelRuntimeTimerIfAny();
            _current = RuntimeState.PassiveErrorStopped(
                preferredKeepDisplayOn,
                new RuntimeErrorInfo(result.Win32ErrorCode, result.FailedOperation ?? "Unknown"),
                isNativeStateKnown: true);
            return _current;
        }

        if (result.ActualMode == RuntimeMode.Passive)
        {
            _current = RuntimeState.PassiveOk(preferredKeepDisplayOn);
            _logger.LogTransitionSucceeded("ApplyAdapterResult", "mode=Passive");
            return _current;
        }

        // Only a successful active result records the deadline and selection.
        _current = RuntimeState.Active(result.ActualMode, preferredKeepDisplayOn, deadlineUtc, selection);
        _logger.LogTransitionSucceeded("ApplyAdapterResult", $"mode={result.ActualMode}");
        return _current;
    }

    private void LogTimerStartedOrReplaced(DateTimeOffset deadlineUtc, bool replacingTimer)
    {
        if (replacingTimer)
        {
            _logger.LogTimerReplaced(deadlineUtc);
            return;
        }

        _logger.LogTimerStarted(deadlineUtc);
    }

    private static bool ShouldPublishActiveResult(PowerAdapterResult result)
    {
        return result.IsStateKnown && result.Success && result.ActualMode != RuntimeMode.Passive;
    }

    /// <summary>
    /// For example, true gives PreventSleepAndKeepDisplayOn and false gives PreventSleep.
    /// </summary>
    private static RuntimeMode ResolveTargetMode(bool preferredKeepDisplayOn)
    {
        return preferredKeepDisplayOn
            ? RuntimeMode.PreventSleepAndKeepDisplayOn
            : RuntimeMode.PreventSleep;
    }

    /// <summary>
    /// None and UntilManualOff are not timed selections and fail these checks.
    /// </summary>
    private static bool IsTimedSelection(TimerSelectionKind selection)
    {
        return selection is TimerSelectionKind.Preset30Minutes
            or TimerSelectionKind.Preset1Hour
            or TimerSelectionKind.CustomDuration
            or TimerSelectionKind.UntilLocalDateTime;
    }

    /// <summary>
    /// Uses two separate lock scopes, so another thread may change _current in between. The event
    /// carries the state read first, while _revisionState takes the value present at the bump.
    /// </summary>
    private void MaybeRaiseStateChanged(RuntimeState before)
    {
        RuntimeState snapshot;
        lock (_gate)
        {
            snapshot = _current;
        }

        // An operation that left _current alone, such as CancelTimer with no timer, raises nothing
        // and does not bump the revision.
        if (ReferenceEquals(before, snapshot))
        {
            return;
        }

        lock (_gate)
        {
            _antiSleepMutationRevision++;
            _revisionState = _current;
        }

        RaiseStateChanged(snapshot);
    }

    private void RaiseStateChanged(RuntimeState snapshot)
    {
        StateChanged?.Invoke(this, snapshot);
    }

    private void ThrowIfDisposed()
    {
        // Throws ObjectDisposedException once Dispose has run.
        ObjectDisposedException.ThrowIf(_disposed, this);
    }

    /// <summary>
    /// Acts only when permission is lost; regaining permission does not re-enable anti-sleep. It
    /// runs on whichever thread raises the license event and takes the same lock.
    /// </summary>
    private void OnLicenseStateChanged(object? sender, LicenseRuntimeState e)
    {
        if (!e.IsPowerRequestAllowed)
        {
            RuntimeState before;
            lock (_gate)
            {
                if (_disposed)
                {
                    return;
                }

                before = _current;
                _ = DisableAntiSleepCore();
            }

            MaybeRaiseStateChanged(before);
        }
    }
}
