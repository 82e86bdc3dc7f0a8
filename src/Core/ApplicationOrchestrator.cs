/*
 * Ties the anti-sleep session held by AppController to a single scheduled shutdown or restart held
 * in ScheduledPcActionStore, with every read and change of that shared state made under one lock,
 * _gate. Commands check the current state under the lock and may park their work behind a pending
 * confirmation dialog. They then replace the stored snapshot, bump _mutationSequence and register
 * timers, while system requests, background preference writes and most AppController changes run
 * outside the lock. State changes are followed by PublishLocked, which queues a UI snapshot and a
 * persistence effect on the effect queue instead of running them inline. Timer, resume and
 * pre-expiry callbacks only act when action id, generation and deadline still match. A language
 * restart reserves the orchestrator: timers pause and callbacks become pending flags until the
 * reservation is aborted and re-evaluated, or committed to the child, after which the orchestrator
 * stays inert.
 */
using System;
using System.IO;
using System.Threading;
using AlwaysAwake.App.Domain;
using AlwaysAwake.App.Infrastructure.Logging;
using AlwaysAwake.App.Infrastructure.Settings;
using AlwaysAwake.App.Infrastructure.SystemAction;
using AlwaysAwake.App.Presentation;
using AlwaysAwake.App.Presentation.Settings;
using AlwaysAwake.App.Timing;

namespace AlwaysAwake.App.Core;

/// <summary>
/// Serves as the anti-sleep pre-expiry handler through TryHandlePreExpiry, which lets an action
/// linked to the anti-sleep timer fire at that timer's deadline. Dispose only raises a flag that
/// later calls check under _gate.
/// </summary>
public sealed class ApplicationOrchestrator : IAntiSleepDeadlinePreExpiryHandler, IDisposable
{
    private readonly AppController _appController;
    private readonly ScheduledPcActionStore _scheduledStore;
    private readonly ScheduledPcActionController _scheduledController;
    private readonly ScheduledPcActionTimerCoordinator _scheduledTimerCoordinator;
    private readonly ScheduledPcActionPreferenceService _preferenceService;
    private readonly ApplicationUiStateStore _uiStore;
    private readonly ApplicationEffectQueue _effectQueue;
    private readonly ActiveSnapshotPersistenceCoordinator _persistenceCoordinator;
    private readonly ISystemActionAdapter _systemActionAdapter;
    private readonly FatalShutdownCoordinator _fatalShutdownCoordinator;
    private readonly WindowsRestoreSettingsStore _settingsStore;
    private readonly CommittedSettingsPreferencesCache _committedPreferencesCache;
    private readonly ILocalLogger _logger;
    private readonly TimeProvider _timeProvider;
    private readonly IScheduledPcActionWarningPresenter? _warningPresenter;
    /// <summary>
    /// Incremented after each change to the scheduled store. PublishLocked and the warning effect
    /// copy the current value into ApplicationEffect.MutationSequence.
    /// </summary>
    private long _mutationSequence;
    /// <summary>
    /// True while the thread-pool write started by RequestPreferenceChange is running. While set,
    /// further preference changes and all scheduling commands gated by IsBusyLocked report Busy,
    /// and the preference snapshot shows PendingWrite.
    /// </summary>
    private bool _preferenceWritePending;
    /// <summary>
    /// Set by TryBeginLanguageRestartReservation and cleared only by
    /// AbortLanguageRestartReservation. While set, timer, pre-expiry and resume callbacks record
    /// the pending flags below instead of acting.
    /// </summary>
    private bool _languageRestartReservationActive;
    /// <summary>
    /// Set by CommitLanguageRestartToChild and not cleared anywhere in this class. Once set, timer,
    /// resume and evaluation entry points return without touching the scheduled action.
    /// </summary>
    private bool _languageRestartInert;
    /// <summary>
    /// These three flags hold callbacks that arrived during a reservation.
    /// HandleScheduledReevaluationLocked reads them and resets all three when the reservation is
    /// aborted.
    /// </summary>
    private bool _pendingActionDue;
    private bool _pendingWarningEvaluation;
    private bool _pendingResumeEvaluation;
    /// <summary>
    /// Holds at most one dialog awaiting an answer. Every caller of BeginPendingConfirmationLocked
    /// checks that this is null first, and IsBusyLocked treats a non-null value as busy.
    /// </summary>
    private PendingConfirmation? _pendingConfirmation;
    /// <summary>
    /// Runs when a queued confirm-dialog effect executes; while it is null, that effect does
    /// nothing.
    /// </summary>
    private Action<ApplicationEffect>? _confirmDialogHandler;
    /// <summary>
    /// Records which action caused this class to switch anti-sleep on from Passive mode, together
    /// with AppController.AntiSleepMutationRevision at that moment. A rollback is allowed only
    /// while the revision is unchanged, meaning nothing else has changed anti-sleep since then.
    /// </summary>
    private Guid? _antiSleepAutoEnabledForActionId;
    private long _antiSleepRevisionAtAutoEnable;
    /// <summary>
    /// Stays above zero while the orchestrator itself changes anti-sleep. This keeps
    /// OnAntiSleepStateChanged from treating that change as a manual one and dropping the
    /// auto-enable provenance.
    /// </summary>
    private int _suppressProvenanceTracking;
    private bool _disposed;
    private readonly object _gate = new();

    public ApplicationOrchestrator(
        AppController appController,
        ScheduledPcActionStore scheduledStore,
        ScheduledPcActionController scheduledController,
        ScheduledPcActionTimerCoordinator scheduledTimerCoordinator,
        ScheduledPcActionPreferenceService preferenceService,
        ApplicationUiStateStore uiStore,
        ApplicationEffectQueue effectQueue,
        ActiveSnapshotPersistenceCoordinator persistenceCoordinator,
        ISystemActionAdapter systemActionAdapter,
        FatalShutdownCoordinator fatalShutdownCoordinator,
        WindowsRestoreSettingsStore settingsStore,
        CommittedSettingsPreferencesCache committedPreferencesCache,
        ILocalLogger logger,
        TimeProvider timeProvider,
        IScheduledPcActionWarningPresenter? warningPresenter = null)
    {
        // Only stores the dependencies. warningPresenter may be null, in which case
        // TryShowWarningWindow returns without showing anything.
        _appController = appController;
        _scheduledStore = scheduledStore;
        _scheduledController = scheduledController;
        _scheduledTimerCoordinator = scheduledTimerCoordinator;
        _preferenceService = preferenceService;
        _uiStore = uiStore;
        _effectQueue = effectQueue;
        _persistenceCoordinator = persistenceCoordinator;
        _systemActionAdapter = systemActionAdapter;
        _fatalShutdownCoordinator = fatalShutdownCoordinator;
        _settingsStore = settingsStore;
        _committedPreferencesCache = committedPreferencesCache;
        _logger = logger;
        _timeProvider = timeProvider;
        _warningPresenter = warningPresenter;
    }

    public bool IsLanguageRestartInert => _languageRestartInert;

    public void SetConfirmDialogHandler(Action<ApplicationEffect> handler)
    {
        _confirmDialogHandler = handler;
    }

    internal Guid? AntiSleepAutoEnabledForActionId => _antiSleepAutoEnabledForActionId;

    /// <summary>
    /// An empty restart id is refused as Busy before the lock is even taken. The reservation is
    /// also refused when one is already active or a commit has made the orchestrator inert.
    /// </summary>
    public LanguageRestartReservationOutcome TryBeginLanguageRestartReservation(Guid restartId)
    {
        if (restartId == Guid.Empty)
        {
            return LanguageRestartReservationOutcome.Busy;
        }

        lock (_gate)
        {
            if (_disposed || _languageRestartReservationActive || _languageRestartInert)
            {
                return LanguageRestartReservationOutcome.Busy;
            }

            var nowUtc = _timeProvider.GetUtcNow();
            var scheduled = _scheduledStore.Current;
            // If the armed action is already due, the method reports ActionDue and does not
            // reserve, so the timers keep running and the action can still fire.
            if (scheduled.State == ScheduledPcActionState.Armed && nowUtc >= scheduled.DeadlineUtc)
            {
                return LanguageRestartReservationOutcome.ActionDue;
            }

            // Pausing registrations while the reservation is active means timer callbacks that
            // still arrive are turned into pending flags in HandleScheduledTimerCallback instead
            // of running.
            _languageRestartReservationActive = true;
            _scheduledTimerCoordinator.PauseRegistrations();
            if (scheduled.State == ScheduledPcActionState.Armed)
            {
                _logger.LogLanguageRestartScheduledActionReserved();
            }

            return LanguageRestartReservationOutcome.Reserved;
        }
    }

    /// <summary>
    /// Builds the restart snapshot from the current anti-sleep state and nests the scheduled action
    /// only when it is Armed, so Missed, Error and Triggering rows are not carried over. The
    /// snapshot is assigned to the out parameter before validation, so the caller receives it even
    /// when ValidateSnapshot returns false.
    /// </summary>
    public bool BuildLanguageRestartSnapshot(
        Guid restartId,
        out LanguageRestartSnapshotV1? snapshot)
    {
        snapshot = null;
        lock (_gate)
        {
            if (_disposed || !_languageRestartReservationActive || _languageRestartInert)
            {
                return false;
            }

            var nowUtc = _timeProvider.GetUtcNow();
            if (!LanguageRestartSnapshotV1Serializer.TryFromRuntimeState(
                    _appController.Current,
                    restartId,
                    nowUtc,
                    out var baseSnapshot))
            {
                return false;
            }

            LanguageRestartScheduledActionV1? nested = null;
            var scheduled = _scheduledStore.Current;
            if (scheduled.State == ScheduledPcActionState.Armed)
            {
                nested = new LanguageRestartScheduledActionV1(
                    scheduled.ActionId,
                    scheduled.ActionType,
                    scheduled.TriggerType,
                    scheduled.DeadlineUtc,
                    scheduled.CreatedAtUtc,
                    scheduled.WarningShown);
            }

            // The with-expression keeps every field of the base snapshot and replaces only
            // ScheduledPcAction.
            snapshot = baseSnapshot with { ScheduledPcAction = nested };
            return LanguageRestartSnapshotV1Serializer.ValidateSnapshot(snapshot, nowUtc, out _);
        }
    }

    /// <summary>
    /// Uses two lock sections around the best-effort file delete, so the delete runs without
    /// holding _gate. The reservation is checked again afterwards because a commit or another abort
    /// can run in between.
    /// </summary>
    public void AbortLanguageRestartReservation(Guid restartId)
    {
        lock (_gate)
        {
            if (!_languageRestartReservationActive || _languageRestartInert)
            {
                return;
            }
        }

        _settingsStore.TryDeleteLanguageRestartSnapshotBestEffort(restartId);

        ScheduledPcActionSnapshot? requestToExecute = null;
        ApplicationEffect? warningEffect = null;

        lock (_gate)
        {
            if (!_languageRestartReservationActive || _languageRestartInert)
            {
                return;
            }

            var nowUtc = _timeProvider.GetUtcNow();
            // Consumes the pending flags gathered during the reservation. It can move the action
            // to Missed or Triggering and return the Armed snapshot that now has to be executed.
            requestToExecute = HandleScheduledReevaluationLocked(nowUtc, out warningEffect);

            var scheduled = _scheduledStore.Current;
            // Timers are re-registered only for an action that is still armed and not yet due.
            // When re-evaluation has just moved the action to Triggering or Missed, nothing is
            // re-registered.
            if (scheduled.State == ScheduledPcActionState.Armed && nowUtc < scheduled.DeadlineUtc)
            {
                RestoreArmedRegistrationsLocked(scheduled);
            }

            _languageRestartReservationActive = false;
            // Registrations resume only after RestoreArmedRegistrationsLocked has cancelled the
            // old timers and scheduled new ones.
            _scheduledTimerCoordinator.ResumeRegistrations();
            if (_scheduledStore.Current.State == ScheduledPcActionState.Armed)
            {
                _logger.LogLanguageRestartScheduledActionReleased();
            }

            PublishLocked();
        }

        // The warning effect is queued, and the system request is made, after the lock is
        // released. ExecuteSystemRequest takes _gate itself and calls into AppController and the
        // system adapter.
        if (warningEffect is not null)
        {
            _effectQueue.Enqueue(warningEffect);
        }

        if (requestToExecute is not null)
        {
            ExecuteSystemRequest(requestToExecute);
        }
    }

    /// <summary>
    /// Leaves _languageRestartReservationActive set, so IsBusyLocked keeps refusing commands and
    /// the timers stay paused. From now on the child process owns the scheduled action.
    /// </summary>
    public void CommitLanguageRestartToChild()
    {
        lock (_gate)
        {
            if (_disposed || !_languageRestartReservationActive)
            {
                return;
            }

            _languageRestartInert = true;
            _logger.LogLanguageRestartScheduledActionCommittedToChild();
        }
    }

    /// <summary>
    /// The imported action gets a fresh generation from the store, so any timer callback still
    /// carrying an older generation fails the match in HandleScheduledTimerCallback. WarningShown
    /// is kept, which stops TryClaimOneMinuteWarningLocked from showing a warning a second time. No
    /// timers are registered here; RegisterImportedScheduledActionTimersIfNeeded does that.
    /// </summary>
    public void ImportLanguageRestartScheduledAction(LanguageRestartScheduledActionV1 nested)
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            var generation = _scheduledStore.AllocateGeneration();
            _scheduledStore.Set(ScheduledPcActionSnapshot.Armed(
                nested.ActionId,
                generation,
                nested.ActionType,
                nested.TriggerType,
                nested.DeadlineUtc,
                nested.CreatedAtUtc,
                nested.WarningShown));
            _mutationSequence++;
            PublishLocked();
        }
    }

    public void RegisterImportedScheduledActionTimersIfNeeded()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            var nowUtc = _timeProvider.GetUtcNow();
            var scheduled = _scheduledStore.Current;
            // An imported action whose deadline has already passed gets no timers here.
            if (scheduled.State != ScheduledPcActionState.Armed || nowUtc >= scheduled.DeadlineUtc)
            {
                return;
            }

            // An Independent action gets both the due timer and the warning timer. A linked action
            // gets only the warning timer, because its due moment arrives through
            // TryHandlePreExpiry when the anti-sleep timer expires.
            if (scheduled.TriggerType == ScheduledPcActionTriggerType.Independent)
            {
                RegisterTimersLocked(scheduled);
            }
            else
            {
                RegisterWarningTimerOnlyLocked(scheduled);
            }

            PublishLocked();
        }
    }

    /// <summary>
    /// Reads the state without taking _gate and reads the preference afresh on each call.
    /// </summary>
    public ApplicationUiSnapshot BuildInitialSnapshot()
    {
        var preference = ReadPreferenceSnapshot();
        return new ApplicationUiSnapshot(
            _appController.Current,
            _scheduledStore.Current,
            preference);
    }

    /// <summary>
    /// The duration is validated before the lock is taken. When an action is already armed, a
    /// replace dialog is raised instead of arming. The deadline in that dialog is computed now,
    /// while the confirmed lambda computes its own deadline from the duration when it runs.
    /// </summary>
    public OrchestratorCommandResult RequestArmIndependent(
        ScheduledPcActionType actionType,
        TimeSpan requestedDuration)
    {
        if (!TimerDurationValidator.TryValidate(requestedDuration, out _))
        {
            return OrchestratorCommandResult.Fail(OrchestratorFailureKind.ValidationFailed);
        }

        lock (_gate)
        {
            if (_disposed || IsBusyLocked() || _pendingConfirmation is not null)
            {
                return OrchestratorCommandResult.Fail(OrchestratorFailureKind.Busy);
            }

            var scheduled = _scheduledStore.Current;
            if (scheduled.State == ScheduledPcActionState.Armed)
            {
                // Example: at 10:00 with a 30-minute duration, the dialog shows 10:30.
                var deadlineUtc = _timeProvider.GetUtcNow().Add(requestedDuration);
                BeginPendingConfirmationLocked(
                    scheduled.ActionId,
                    ConfirmDialogKind.ReplaceArmed,
                    expectedTriggerType: null,
                    requiresArmedScheduled: true,
                    requiresActiveAntiSleep: false,
                    ConfirmDialogMessageFormatter.ResolveReplaceArmedTextKey(scheduled.ActionType),
                    ConfirmDialogMessageFormatter.BuildReplaceFormatArguments(
                        scheduled,
                        actionType,
                        deadlineUtc),
                    () => ArmIndependent(actionType, requestedDuration));
                return OrchestratorCommandResult.Ok();
            }

            // A normal arm requires an active anti-sleep session.
            if (_appController.Current.Mode == RuntimeMode.Passive)
            {
                return OrchestratorCommandResult.Fail(OrchestratorFailureKind.InvalidRequest);
            }
        }

        // The lock is released before arming. ArmIndependentAtDeadline checks busy state and the
        // deadline again under _gate.
        return ArmIndependent(actionType, requestedDuration);
    }

    /// <summary>
    /// No validation happens here; ArmIndependentAtDeadline validates the absolute deadline under
    /// the lock against the time read on entry.
    /// </summary>
    public OrchestratorCommandResult RequestArmIndependent(
        ScheduledPcActionType actionType,
        DateTimeOffset deadlineUtc)
    {
        lock (_gate)
        {
            if (_disposed || IsBusyLocked() || _pendingConfirmation is not null)
            {
                return OrchestratorCommandResult.Fail(OrchestratorFailureKind.Busy);
            }

            var scheduled = _scheduledStore.Current;
            if (scheduled.State == ScheduledPcActionState.Armed)
            {
                BeginPendingConfirmationLocked(
                    scheduled.ActionId,
                    ConfirmDialogKind.ReplaceArmed,
                    expectedTriggerType: null,
                    requiresArmedScheduled: true,
                    requiresActiveAntiSleep: false,
                    ConfirmDialogMessageFormatter.ResolveReplaceArmedTextKey(scheduled.ActionType),
                    ConfirmDialogMessageFormatter.BuildReplaceFormatArguments(scheduled, actionType, deadlineUtc),
                    () => ArmIndependent(actionType, deadlineUtc));
                return OrchestratorCommandResult.Ok();
            }

            if (_appController.Current.Mode == RuntimeMode.Passive)
            {
                return OrchestratorCommandResult.Fail(OrchestratorFailureKind.InvalidRequest);
            }
        }

        return ArmIndependent(actionType, deadlineUtc);
    }

    /// <summary>
    /// This is the path for Passive mode, where RequestArmIndependent refuses with InvalidRequest.
    /// It reports StaleState once anti-sleep has become active or an action has been armed since
    /// the caller looked. autoEnableAntiSleep is passed explicitly and so overrides the stored
    /// preference.
    /// </summary>
    public OrchestratorCommandResult ConfirmArmIndependent(
        ScheduledPcActionType actionType,
        TimeSpan requestedDuration,
        bool autoEnableAntiSleep)
    {
        if (!TimerDurationValidator.TryValidate(requestedDuration, out _))
        {
            return OrchestratorCommandResult.Fail(OrchestratorFailureKind.ValidationFailed);
        }

        lock (_gate)
        {
            if (_disposed || IsBusyLocked() || _pendingConfirmation is not null)
            {
                return OrchestratorCommandResult.Fail(OrchestratorFailureKind.Busy);
            }

            if (_appController.Current.Mode != RuntimeMode.Passive)
            {
                return OrchestratorCommandResult.Fail(OrchestratorFailureKind.StaleState);
            }

            if (_scheduledStore.Current.State == ScheduledPcActionState.Armed)
            {
                return OrchestratorCommandResult.Fail(OrchestratorFailureKind.StaleState);
            }
        }

        // The clock is read outside the lock, and the resulting deadline is checked twice: once
        // here and once inside ArmIndependentAtDeadline.
        var nowUtc = _timeProvider.GetUtcNow();
        var deadlineUtc = nowUtc.Add(requestedDuration);

        if (!ScheduledPcActionDeadlineValidator.TryValidate(deadlineUtc, nowUtc, out _))
        {
            return OrchestratorCommandResult.Fail(OrchestratorFailureKind.ValidationFailed);
        }

        return ArmIndependentAtDeadline(actionType, deadlineUtc, nowUtc, autoEnableAntiSleep);
    }

    /// <summary>
    /// Works like the duration overload, except that the deadline is fixed and only
    /// ArmIndependentAtDeadline validates it.
    /// </summary>
    public OrchestratorCommandResult ConfirmArmIndependent(
        ScheduledPcActionType actionType,
        DateTimeOffset deadlineUtc,
        bool autoEnableAntiSleep)
    {
        lock (_gate)
        {
            if (_disposed || IsBusyLocked() || _pendingConfirmation is not null)
            {
                return OrchestratorCommandResult.Fail(OrchestratorFailureKind.Busy);
            }

            if (_appController.Current.Mode != RuntimeMode.Passive)
            {
                return OrchestratorCommandResult.Fail(OrchestratorFailureKind.StaleState);
            }

            if (_scheduledStore.Current.State == ScheduledPcActionState.Armed)
            {
                return OrchestratorCommandResult.Fail(OrchestratorFailureKind.StaleState);
            }
        }

        return ArmIndependentAtDeadline(
            actionType,
            deadlineUtc,
            _timeProvider.GetUtcNow(),
            autoEnableAntiSleep);
    }

    /// <summary>
    /// Does no Passive check of its own. ArmLinked rejects the call when anti-sleep has no timer
    /// deadline.
    /// </summary>
    public OrchestratorCommandResult RequestArmLinked(
        ScheduledPcActionType actionType,
        DateTimeOffset deadlineUtc)
    {
        lock (_gate)
        {
            if (_disposed || IsBusyLocked() || _pendingConfirmation is not null)
            {
                return OrchestratorCommandResult.Fail(OrchestratorFailureKind.Busy);
            }

            var scheduled = _scheduledStore.Current;
            if (scheduled.State == ScheduledPcActionState.Armed)
            {
                BeginPendingConfirmationLocked(
                    scheduled.ActionId,
                    ConfirmDialogKind.ReplaceArmed,
                    expectedTriggerType: null,
                    requiresArmedScheduled: true,
                    requiresActiveAntiSleep: false,
                    ConfirmDialogMessageFormatter.ResolveReplaceArmedTextKey(scheduled.ActionType),
                    ConfirmDialogMessageFormatter.BuildReplaceFormatArguments(scheduled, actionType, deadlineUtc),
                    () => ArmLinked(actionType, deadlineUtc));
                return OrchestratorCommandResult.Ok();
            }
        }

        return ArmLinked(actionType, deadlineUtc);
    }

    /// <summary>
    /// Also serves as the confirmed callback of a replace dialog. ConfirmPendingCommand clears
    /// _pendingConfirmation before calling it, so the IsBusyLocked check further down passes. A
    /// null autoEnableAntiSleep defers to the stored preference.
    /// </summary>
    public OrchestratorCommandResult ArmIndependent(
        ScheduledPcActionType actionType,
        TimeSpan requestedDuration,
        bool? autoEnableAntiSleep = null)
    {
        if (!TimerDurationValidator.TryValidate(requestedDuration, out _))
        {
            return OrchestratorCommandResult.Fail(OrchestratorFailureKind.ValidationFailed);
        }

        var nowUtc = _timeProvider.GetUtcNow();
        var deadlineUtc = nowUtc.Add(requestedDuration);
        if (!ScheduledPcActionDeadlineValidator.TryValidate(deadlineUtc, nowUtc, out _))
        {
            return OrchestratorCommandResult.Fail(OrchestratorFailureKind.ValidationFailed);
        }

        return ArmIndependentAtDeadline(actionType, deadlineUtc, nowUtc, autoEnableAntiSleep);
    }

    public OrchestratorCommandResult ArmIndependent(
        ScheduledPcActionType actionType,
        DateTimeOffset deadlineUtc,
        bool? autoEnableAntiSleep = null)
    {
        var nowUtc = _timeProvider.GetUtcNow();
        return ArmIndependentAtDeadline(actionType, deadlineUtc, nowUtc, autoEnableAntiSleep);
    }

    /// <summary>
    /// nowUtc is read by the caller before the lock is taken. The deadline is validated against
    /// that value, and the same value is passed to the controller as the creation time.
    /// </summary>
    private OrchestratorCommandResult ArmIndependentAtDeadline(
        ScheduledPcActionType actionType,
        DateTimeOffset deadlineUtc,
        DateTimeOffset nowUtc,
        bool? autoEnableAntiSleep = null)
    {
        lock (_gate)
        {
            if (_disposed || IsBusyLocked())
            {
                return OrchestratorCommandResult.Fail(OrchestratorFailureKind.Busy);
            }

            if (!ScheduledPcActionDeadlineValidator.TryValidate(deadlineUtc, nowUtc, out _))
            {
                return OrchestratorCommandResult.Fail(OrchestratorFailureKind.ValidationFailed);
            }

            var isPassive = _appController.Current.Mode == RuntimeMode.Passive;
            var autoEnabledThisArm = false;

            // In Passive mode the action can still be armed without anti-sleep; anti-sleep is
            // switched on first only when the explicit flag or the preference resolves to true. A
            // preference read error aborts the arm.
            if (isPassive)
            {
                var resolvedAutoEnable = ResolveAutoEnableForArmLocked(autoEnableAntiSleep);
                if (resolvedAutoEnable is null)
                {
                    return OrchestratorCommandResult.Fail(OrchestratorFailureKind.PreferenceReadError);
                }

                if (resolvedAutoEnable.Value)
                {
                    _logger.LogAutoEnableAntiSleepRequested();

                    // Raising the counter tells OnAntiSleepStateChanged, if AppController reports
                    // this change while it runs, that the change is the orchestrator's own.
                    _suppressProvenanceTracking++;
                    try
                    {
                        var enableResult = _appController.EnableAntiSleepPreventSleepOnly();
                        if (!enableResult.Succeeded)
                        {
                            _logger.LogAutoEnableAntiSleepFailed();
                            return OrchestratorCommandResult.Fail(OrchestratorFailureKind.InvalidRequest);
                        }
                    }
                    finally
                    {
                        _suppressProvenanceTracking--;
                    }

                    // Provenance is recorded only if the enable call actually moved the mode away
                    // from Passive.
                    if (_appController.Current.Mode != RuntimeMode.Passive)
                    {
                        autoEnabledThisArm = true;
                    }
                }
            }

            var previous = _scheduledStore.Current;
            var generation = _scheduledStore.AllocateGeneration();
            var isReplace = previous.State == ScheduledPcActionState.Armed;
            var replacedActionId = isReplace ? previous.ActionId : Guid.Empty;

            var nextSnapshot = isReplace
                ? _scheduledController.Replace(
                    previous,
                    actionType,
                    ScheduledPcActionTriggerType.Independent,
                    deadlineUtc,
                    nowUtc,
                    generation)
                : _scheduledController.Arm(
                    actionType,
                    ScheduledPcActionTriggerType.Independent,
                    deadlineUtc,
                    nowUtc,
                    generation);

            CommitScheduledLocked(nextSnapshot);
            RegisterTimersLocked(nextSnapshot);
            // A fresh auto-enable binds the provenance to the new action. On a replace without a
            // fresh auto-enable, the provenance moves from the replaced action to the new one if
            // the replaced action held it.
            if (autoEnabledThisArm)
            {
                RecordAutoEnableProvenanceLocked(nextSnapshot.ActionId);
            }
            else if (isReplace)
            {
                TransferAutoEnableProvenanceLocked(replacedActionId, nextSnapshot.ActionId);
            }

            PublishLocked();

            if (isReplace)
            {
                _logger.LogScheduledPcActionReplaced(actionType.ToString(), deadlineUtc);
            }
            else
            {
                _logger.LogScheduledPcActionCreated(actionType.ToString(), deadlineUtc);
            }

            return OrchestratorCommandResult.Ok();
        }
    }

    /// <summary>
    /// A linked action must have exactly the anti-sleep timer's deadline; any difference is
    /// reported as ValidationFailed. Only the warning timer is registered, because the due moment
    /// comes through TryHandlePreExpiry.
    /// </summary>
    public OrchestratorCommandResult ArmLinked(
        ScheduledPcActionType actionType,
        DateTimeOffset deadlineUtc)
    {
        lock (_gate)
        {
            if (_disposed || IsBusyLocked())
            {
                return OrchestratorCommandResult.Fail(OrchestratorFailureKind.Busy);
            }

            var antiSleep = _appController.Current;
            if (antiSleep.Mode == RuntimeMode.Passive || antiSleep.TimerDeadlineUtc is null)
            {
                return OrchestratorCommandResult.Fail(OrchestratorFailureKind.InvalidRequest);
            }

            if (deadlineUtc != antiSleep.TimerDeadlineUtc.Value)
            {
                return OrchestratorCommandResult.Fail(OrchestratorFailureKind.ValidationFailed);
            }

            var nowUtc = _timeProvider.GetUtcNow();
            var previous = _scheduledStore.Current;
            var generation = _scheduledStore.AllocateGeneration();
            var nextSnapshot = previous.State == ScheduledPcActionState.Armed
                ? _scheduledController.Replace(
                    previous,
                    actionType,
                    ScheduledPcActionTriggerType.AfterAntiSleepTimer,
                    deadlineUtc,
                    nowUtc,
                    generation)
                : _scheduledController.Arm(
                    actionType,
                    ScheduledPcActionTriggerType.AfterAntiSleepTimer,
                    deadlineUtc,
                    nowUtc,
                    generation);

            CommitScheduledLocked(nextSnapshot);
            RegisterWarningTimerOnlyLocked(nextSnapshot);
            PublishLocked();

            if (previous.State == ScheduledPcActionState.Armed)
            {
                _logger.LogScheduledPcActionReplaced(actionType.ToString(), deadlineUtc);
            }
            else
            {
                _logger.LogScheduledPcActionCreated(actionType.ToString(), deadlineUtc);
            }

            return OrchestratorCommandResult.Ok();
        }
    }

    /// <summary>
    /// Runs in three steps: the store changes under the lock, the rollback of auto-enabled
    /// anti-sleep calls AppController outside the lock, and the publish takes the lock again. The
    /// publish runs last so that it reflects the state after the rollback.
    /// </summary>
    public OrchestratorCommandResult CancelScheduled(
        Guid expectedActionId,
        long expectedGeneration,
        ScheduledPcActionState expectedState)
    {
        var shouldRollback = false;
        long rollbackRevision = 0;

        lock (_gate)
        {
            if (_disposed || IsBusyLocked())
            {
                return OrchestratorCommandResult.Fail(OrchestratorFailureKind.Busy);
            }

            if (!MatchesScheduledCommandTarget(_scheduledStore.Current, expectedActionId, expectedGeneration, expectedState))
            {
                return OrchestratorCommandResult.Fail(OrchestratorFailureKind.StaleState);
            }

            // Cancel is only allowed for Armed rows; Missed/Error are dismissed via the dedicated commands.
            if (expectedState != ScheduledPcActionState.Armed)
            {
                return OrchestratorCommandResult.Fail(OrchestratorFailureKind.StaleState);
            }

            // The revision is copied before ClearAutoEnableProvenanceLocked sets it back to 0,
            // because the rollback needs the value that was recorded at auto-enable.
            shouldRollback = ShouldRollbackAutoEnabledAntiSleepLocked(expectedActionId);
            rollbackRevision = _antiSleepRevisionAtAutoEnable;
            _scheduledTimerCoordinator.CancelAll();
            _scheduledStore.Set(_scheduledController.TransitionToNone());
            _mutationSequence++;
            _logger.LogScheduledPcActionCancelled(expectedActionId);
            if (shouldRollback)
            {
                ClearAutoEnableProvenanceLocked();
            }
        }

        if (shouldRollback)
        {
            TryRollbackAutoEnabledAntiSleep(rollbackRevision);
        }

        lock (_gate)
        {
            if (!_disposed)
            {
                PublishLocked();
            }
        }

        return OrchestratorCommandResult.Ok();
    }

    /// <summary>
    /// The checks here run under one lock, and ExecuteTriggeringFromMissed takes the lock again and
    /// checks state and id once more before triggering.
    /// </summary>
    public OrchestratorCommandResult ConfirmMissedExecute(
        Guid expectedActionId,
        long expectedGeneration,
        ScheduledPcActionState expectedState)
    {
        lock (_gate)
        {
            if (_disposed || IsBusyLocked())
            {
                return OrchestratorCommandResult.Fail(OrchestratorFailureKind.Busy);
            }

            if (!MatchesScheduledCommandTarget(_scheduledStore.Current, expectedActionId, expectedGeneration, expectedState))
            {
                return OrchestratorCommandResult.Fail(OrchestratorFailureKind.StaleState);
            }

            if (expectedState != ScheduledPcActionState.Missed)
            {
                return OrchestratorCommandResult.Fail(OrchestratorFailureKind.StaleState);
            }
        }

        return ExecuteTriggeringFromMissed(expectedActionId);
    }

    /// <summary>
    /// Only disposal blocks a dismissal; busy states such as a pending dialog or a reservation do
    /// not. The action id, generation and state must all match what the caller last saw.
    /// </summary>
    public OrchestratorCommandResult DismissMissed(
        Guid expectedActionId,
        long expectedGeneration,
        ScheduledPcActionState expectedState)
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return OrchestratorCommandResult.Fail(OrchestratorFailureKind.Busy);
            }

            if (!MatchesScheduledCommandTarget(_scheduledStore.Current, expectedActionId, expectedGeneration, expectedState))
            {
                return OrchestratorCommandResult.Fail(OrchestratorFailureKind.StaleState);
            }

            if (expectedState != ScheduledPcActionState.Missed)
            {
                return OrchestratorCommandResult.Fail(OrchestratorFailureKind.StaleState);
            }

            _scheduledStore.Set(_scheduledController.TransitionToNone());
            _mutationSequence++;
            PublishLocked();
            return OrchestratorCommandResult.Ok();
        }
    }

    public OrchestratorCommandResult DismissError(
        Guid expectedActionId,
        long expectedGeneration,
        ScheduledPcActionState expectedState)
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return OrchestratorCommandResult.Fail(OrchestratorFailureKind.Busy);
            }

            if (!MatchesScheduledCommandTarget(_scheduledStore.Current, expectedActionId, expectedGeneration, expectedState))
            {
                return OrchestratorCommandResult.Fail(OrchestratorFailureKind.StaleState);
            }

            if (expectedState != ScheduledPcActionState.Error)
            {
                return OrchestratorCommandResult.Fail(OrchestratorFailureKind.StaleState);
            }

            _scheduledStore.Set(_scheduledController.TransitionToNone());
            _mutationSequence++;
            PublishLocked();
            return OrchestratorCommandResult.Ok();
        }
    }

    /// <summary>
    /// A decline clears whatever dialog is pending without comparing ids. A confirmation with an
    /// unknown or outdated id returns Ok and changes nothing. Otherwise the world is checked again,
    /// the pending entry is cleared, and the callback runs outside the lock.
    /// </summary>
    public OrchestratorCommandResult ConfirmPendingCommand(bool confirmed, Guid confirmationId)
    {
        PendingConfirmation? pending;
        lock (_gate)
        {
            if (_disposed)
            {
                return OrchestratorCommandResult.Fail(OrchestratorFailureKind.Busy);
            }

            if (!confirmed)
            {
                _pendingConfirmation = null;
                PublishLocked();
                return OrchestratorCommandResult.Ok();
            }

            pending = _pendingConfirmation;
            if (pending is null || pending.ConfirmationId != confirmationId)
            {
                return OrchestratorCommandResult.Ok();
            }

            if (!TryValidatePendingConfirmationLocked(pending))
            {
                _pendingConfirmation = null;
                PublishLocked();
                return OrchestratorCommandResult.Fail(OrchestratorFailureKind.StaleState);
            }

            // The entry is cleared before the callback runs, because callbacks such as
            // ArmIndependent refuse with Busy while a confirmation is pending.
            _pendingConfirmation = null;
        }

        return pending.ExecuteConfirmed();
    }

    /// <summary>
    /// Acts only on a LinkedTimerShift dialog. Choosing not to shift runs the declined callback,
    /// which detaches the action before the timer changes. Choosing to shift applies the change,
    /// and SyncLinkedDeadlineLocked then moves the linked deadline when OnAntiSleepStateChanged
    /// sees the new timer deadline.
    /// </summary>
    public OrchestratorCommandResult ConfirmLinkedTimerShift(
        bool shiftScheduledAction,
        Guid confirmationId)
    {
        PendingConfirmation? pending;
        lock (_gate)
        {
            if (_disposed)
            {
                return OrchestratorCommandResult.Fail(OrchestratorFailureKind.Busy);
            }

            pending = _pendingConfirmation;
            if (pending is null || pending.ConfirmationId != confirmationId)
            {
                return OrchestratorCommandResult.Ok();
            }

            if (pending.Kind != ConfirmDialogKind.LinkedTimerShift)
            {
                return OrchestratorCommandResult.Ok();
            }

            if (!TryValidatePendingConfirmationLocked(pending))
            {
                _pendingConfirmation = null;
                PublishLocked();
                return OrchestratorCommandResult.Fail(OrchestratorFailureKind.StaleState);
            }

            _pendingConfirmation = null;
        }

        if (!shiftScheduledAction)
        {
            return pending.ExecuteDeclined?.Invoke() ?? OrchestratorCommandResult.Ok();
        }

        return pending.ExecuteConfirmed();
    }

    /// <summary>
    /// Grey-path clear without applying mutations (e.g. ExitWithArmed declined).
    /// </summary>
    public void ClearPendingConfirmation()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            _pendingConfirmation = null;
            PublishLocked();
        }
    }

    /// <summary>
    /// For an armed Independent action, switching anti-sleep off needs a confirmation, and nothing
    /// changes until it is given. A linked action is first detached to Independent so that it
    /// survives the switch-off and fires on its own timers. The method reports nothing, including
    /// when it refuses.
    /// </summary>
    public void RequestDisableAntiSleep()
    {
        lock (_gate)
        {
            if (_disposed || _pendingConfirmation is not null)
            {
                return;
            }

            if (_appController.Current.Mode == RuntimeMode.Passive)
            {
                return;
            }

            var scheduled = _scheduledStore.Current;
            if (scheduled.State == ScheduledPcActionState.Armed && scheduled.TriggerType == ScheduledPcActionTriggerType.Independent)
            {
                BeginPendingConfirmationLocked(
                    scheduled.ActionId,
                    ConfirmDialogKind.IndependentAntiSleepOff,
                    ScheduledPcActionTriggerType.Independent,
                    requiresArmedScheduled: true,
                    requiresActiveAntiSleep: true,
                    ResolveIndependentAntiSleepOffConfirmKey(scheduled.ActionType),
                    formatArguments: null,
                    () =>
                    {
                        _appController.DisableAntiSleep();
                        Publish();
                        return OrchestratorCommandResult.Ok();
                    });
                return;
            }

            if (scheduled.State == ScheduledPcActionState.Armed &&
                scheduled.TriggerType == ScheduledPcActionTriggerType.AfterAntiSleepTimer)
            {
                DetachLinkedScheduledActionLocked(scheduled.ActionId);
                PublishLocked();
            }
        }

        // Disabling happens outside the lock; any state notification that follows arrives through
        // OnAntiSleepStateChanged.
        _appController.DisableAntiSleep();
    }

    /// <summary>
    /// A linked action is detached before the anti-sleep timer is cancelled. This keeps its current
    /// deadline as an Independent action with its own due timer.
    /// </summary>
    public OrchestratorCommandResult RequestCancelTimer()
    {
        lock (_gate)
        {
            if (_disposed || _pendingConfirmation is not null)
            {
                return OrchestratorCommandResult.Fail(OrchestratorFailureKind.Busy);
            }

            var scheduled = _scheduledStore.Current;
            if (scheduled.State == ScheduledPcActionState.Armed &&
                scheduled.TriggerType == ScheduledPcActionTriggerType.AfterAntiSleepTimer)
            {
                DetachLinkedScheduledActionLocked(scheduled.ActionId);
                PublishLocked();
            }
        }

        var result = _appController.CancelTimer();
        if (!result.Succeeded)
        {
            return OrchestratorCommandResult.Fail(OrchestratorFailureKind.InvalidRequest);
        }

        return OrchestratorCommandResult.Ok();
    }

    /// <summary>
    /// Switching to until-manual-off removes the timer deadline that a linked action follows, so
    /// the action is detached first in the same way as RequestCancelTimer does.
    /// </summary>
    public OrchestratorCommandResult RequestEnableUntilManualOff()
    {
        lock (_gate)
        {
            if (_disposed || _pendingConfirmation is not null)
            {
                return OrchestratorCommandResult.Fail(OrchestratorFailureKind.Busy);
            }

            var scheduled = _scheduledStore.Current;
            if (scheduled.State == ScheduledPcActionState.Armed &&
                scheduled.TriggerType == ScheduledPcActionTriggerType.AfterAntiSleepTimer)
            {
                DetachLinkedScheduledActionLocked(scheduled.ActionId);
                PublishLocked();
            }
        }

        var result = _appController.EnableAntiSleepUntilManualOff();
        if (!result.Succeeded)
        {
            return OrchestratorCommandResult.Fail(OrchestratorFailureKind.InvalidRequest);
        }

        return OrchestratorCommandResult.Ok();
    }

    /// <summary>
    /// An invalid duration is reported as InvalidRequest here, not as ValidationFailed. The
    /// deadline computed from the clock is used only to decide whether a linked action needs a
    /// shift confirmation.
    /// </summary>
    public OrchestratorCommandResult RequestEnableAntiSleepFor(
        TimeSpan duration,
        TimerSelectionKind selection)
    {
        if (!TimerDurationValidator.TryValidate(duration, out _))
        {
            return OrchestratorCommandResult.Fail(OrchestratorFailureKind.InvalidRequest);
        }

        var nowUtc = _timeProvider.GetUtcNow();
        var newDeadlineUtc = nowUtc.Add(duration);
        return RequestAntiSleepTimerChange(
            () => _appController.EnableAntiSleepFor(duration, selection),
            newDeadlineUtc);
    }

    /// <summary>
    /// The deadline is validated against the current clock before the shared timer-change path
    /// runs.
    /// </summary>
    public OrchestratorCommandResult RequestEnableAntiSleepUntil(
        DateTimeOffset deadlineUtc,
        TimerSelectionKind selection)
    {
        if (!TimerDeadlineValidator.TryValidateUtcDeadline(deadlineUtc, _timeProvider.GetUtcNow(), out _))
        {
            return OrchestratorCommandResult.Fail(OrchestratorFailureKind.InvalidRequest);
        }

        return RequestAntiSleepTimerChange(
            () => _appController.EnableAntiSleepUntil(deadlineUtc, selection),
            deadlineUtc);
    }

    /// <summary>
    /// Returns true when a dialog was raised; proceedExit then runs only after that dialog is
    /// confirmed. Returns false when no dialog was raised, which happens in Passive mode, after
    /// disposal, or while another confirmation is pending.
    /// </summary>
    public bool TryRequestExplicitExit(Action proceedExit)
    {
        lock (_gate)
        {
            if (_disposed || _pendingConfirmation is not null)
            {
                return false;
            }

            var antiSleep = _appController.Current;
            var scheduled = _scheduledStore.Current;

            if (antiSleep.Mode != RuntimeMode.Passive &&
                scheduled.State == ScheduledPcActionState.Armed)
            {
                var confirmationId = scheduled.ActionId;
                BeginPendingConfirmationLocked(
                    confirmationId,
                    ConfirmDialogKind.ExitWithArmed,
                    expectedTriggerType: null,
                    requiresArmedScheduled: true,
                    requiresActiveAntiSleep: true,
                    "Confirm.Exit.WithArmed",
                    ConfirmDialogMessageFormatter.BuildExitWithScheduledFormatArguments(scheduled),
                    () =>
                    {
                        proceedExit();
                        return OrchestratorCommandResult.Ok();
                    });
                return true;
            }

            // With anti-sleep active and no armed action, the dialog uses Guid.Empty and does not
            // require an armed action. TryValidatePendingConfirmationLocked treats it as stale if
            // an action is armed before the answer arrives.
            if (antiSleep.Mode != RuntimeMode.Passive)
            {
                BeginPendingConfirmationLocked(
                    Guid.Empty,
                    ConfirmDialogKind.ExitWithArmed,
                    expectedTriggerType: null,
                    requiresArmedScheduled: false,
                    requiresActiveAntiSleep: true,
                    "Exit.ConfirmActive",
                    formatArguments: null,
                    () =>
                    {
                        proceedExit();
                        return OrchestratorCommandResult.Ok();
                    });
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The flag is published before the write starts, so the UI can show the pending state. The
    /// write runs on the thread pool without _gate, and the flag is cleared and published again
    /// when it finishes.
    /// </summary>
    public OrchestratorCommandResult RequestPreferenceChange(bool enabled)
    {
        lock (_gate)
        {
            if (_disposed || _preferenceWritePending)
            {
                return OrchestratorCommandResult.Fail(OrchestratorFailureKind.Busy);
            }

            _preferenceWritePending = true;
            PublishLocked();
        }

        ThreadPool.QueueUserWorkItem(_ =>
        {
            _preferenceService.Write(enabled);
            lock (_gate)
            {
                _preferenceWritePending = false;
                PublishLocked();
            }
        });

        return OrchestratorCommandResult.Ok();
    }

    /// <summary>
    /// While a reservation is active, the callback only marks what kind of timer fired. Otherwise
    /// it acts only if the armed snapshot still has this action id and generation, and if the
    /// expected instant is still the action's deadline or warning instant. That filters out timers
    /// left over from earlier snapshots.
    /// </summary>
    public void HandleScheduledTimerCallback(
        Guid actionId,
        long generation,
        ScheduledPcActionTimerCallbackKind kind,
        DateTimeOffset expectedDeadlineUtc)
    {
        lock (_gate)
        {
            if (_disposed || _languageRestartInert)
            {
                return;
            }

            if (_languageRestartReservationActive)
            {
                if (kind == ScheduledPcActionTimerCallbackKind.ActionDue)
                {
                    _pendingActionDue = true;
                }
                else
                {
                    _pendingWarningEvaluation = true;
                }

                return;
            }

            var scheduled = _scheduledStore.Current;
            // The warning instant is the deadline minus WarningLeadTime, clamped to
            // DateTimeOffset.MinValue because subtracting below MinValue throws
            // ArgumentOutOfRangeException. A due callback must carry exactly the current deadline;
            // a deadline moved by SyncLinkedDeadlineLocked makes an old callback mismatch.
            var expectedKind = kind == ScheduledPcActionTimerCallbackKind.WarningDue
                ? (scheduled.DeadlineUtc > DateTimeOffset.MinValue + ScheduledPcActionConstants.WarningLeadTime
                    ? scheduled.DeadlineUtc - ScheduledPcActionConstants.WarningLeadTime
                    : DateTimeOffset.MinValue) == expectedDeadlineUtc
                : scheduled.DeadlineUtc == expectedDeadlineUtc;

            if (scheduled.State != ScheduledPcActionState.Armed ||
                scheduled.ActionId != actionId ||
                scheduled.Generation != generation ||
                !expectedKind)
            {
                return;
            }
        }

        // The evaluation runs outside the lock; EvaluateOneMinuteWarning and EvaluateDueAction
        // re-read the state under the lock and re-check it.
        // A timer can fire a little before the instant it was armed for, so its own callback
        // evaluates at the later of now and that instant.
        var nowUtc = _timeProvider.GetUtcNow();
        // Example: a due timer firing at 10:29:59.990 for a 10:30:00 deadline evaluates at
        // 10:30:00, so the check nowUtc >= DeadlineUtc in EvaluateDueAction passes.
        var evaluateAtUtc = nowUtc > expectedDeadlineUtc ? nowUtc : expectedDeadlineUtc;
        if (kind == ScheduledPcActionTimerCallbackKind.WarningDue)
        {
            EvaluateOneMinuteWarning(evaluateAtUtc);
        }
        else
        {
            EvaluateDueAction(evaluateAtUtc, ScheduledPcActionTransitionSource.AutomaticDue);
        }
    }

    /// <summary>
    /// Power requests are applied again before the schedule is looked at. The store is read without
    /// the lock; EvaluateDueAction and EvaluateOneMinuteWarning read it again under _gate. A due
    /// action goes through ResumeEvaluation, the source that may turn a long-overdue action into
    /// Missed instead of triggering it.
    /// </summary>
    public void HandleResume()
    {
        lock (_gate)
        {
            if (_disposed || _languageRestartInert)
            {
                return;
            }

            if (_languageRestartReservationActive)
            {
                _pendingResumeEvaluation = true;
                return;
            }
        }

        _appController.ReapplyActivePowerRequestsAfterResume();

        var nowUtc = _timeProvider.GetUtcNow();
        var scheduled = _scheduledStore.Current;
        if (scheduled.State == ScheduledPcActionState.Armed && nowUtc >= scheduled.DeadlineUtc)
        {
            EvaluateDueAction(nowUtc, ScheduledPcActionTransitionSource.ResumeEvaluation);
            return;
        }

        EvaluateOneMinuteWarning(nowUtc);
    }

    /// <summary>
    /// During a reservation the expiry is recorded as a pending due and claimed, so the linked
    /// action is decided when the reservation is aborted. NotClaimed is returned when there is no
    /// armed linked action at exactly this deadline.
    /// </summary>
    public AntiSleepDeadlinePreExpiryResult TryHandlePreExpiry(DateTimeOffset expectedDeadlineUtc, long expectedGeneration)
    {
        lock (_gate)
        {
            if (_disposed || _languageRestartInert)
            {
                return AntiSleepDeadlinePreExpiryResult.NotClaimed;
            }

            if (_languageRestartReservationActive)
            {
                _pendingActionDue = true;
                return AntiSleepDeadlinePreExpiryResult.ClaimedAndHandled;
            }

            var scheduled = _scheduledStore.Current;
            if (scheduled.State != ScheduledPcActionState.Armed ||
                scheduled.TriggerType != ScheduledPcActionTriggerType.AfterAntiSleepTimer ||
                scheduled.DeadlineUtc != expectedDeadlineUtc)
            {
                return AntiSleepDeadlinePreExpiryResult.NotClaimed;
            }
        }

        // The anti-sleep timer can fire a little early; the linked action is due at its deadline.
        var nowUtc = _timeProvider.GetUtcNow();
        EvaluateDueAction(nowUtc > expectedDeadlineUtc ? nowUtc : expectedDeadlineUtc, ScheduledPcActionTransitionSource.AutomaticDue);
        return AntiSleepDeadlinePreExpiryResult.ClaimedAndHandled;
    }

    /// <summary>
    /// The source decides how lateness is handled. AutomaticDue triggers whenever the deadline has
    /// been reached, however late. LanguageRestartRestore and ResumeEvaluation first check the
    /// grace period, and any other source is ignored. The system request runs after the lock is
    /// released.
    /// </summary>
    public void EvaluateDueAction(DateTimeOffset nowUtc, ScheduledPcActionTransitionSource source)
    {
        ScheduledPcActionSnapshot? requestToExecute = null;

        lock (_gate)
        {
            if (_disposed || _languageRestartInert)
            {
                return;
            }

            var scheduled = _scheduledStore.Current;
            if (source == ScheduledPcActionTransitionSource.AutomaticDue)
            {
                if (scheduled.State != ScheduledPcActionState.Armed || nowUtc < scheduled.DeadlineUtc)
                {
                    return;
                }
            }
            else if (source == ScheduledPcActionTransitionSource.LanguageRestartRestore ||
                     source == ScheduledPcActionTransitionSource.ResumeEvaluation)
            {
                if (scheduled.State != ScheduledPcActionState.Armed)
                {
                    return;
                }

                // Example: for a 10:00 deadline, resuming later than 10:00 plus MissedGracePeriod
                // marks the action Missed. Resuming exactly at 10:00 plus the grace period still
                // triggers it, because the comparison is strict.
                if (nowUtc - scheduled.DeadlineUtc > ScheduledPcActionConstants.MissedGracePeriod)
                {
                    _scheduledTimerCoordinator.CancelAll();
                    _scheduledStore.Set(_scheduledController.TransitionToMissed(scheduled));
                    _mutationSequence++;
                    _logger.LogScheduledPcActionMissed(scheduled.ActionType.ToString());
                    PublishLocked();
                    return;
                }

                if (nowUtc < scheduled.DeadlineUtc)
                {
                    return;
                }
            }
            else
            {
                return;
            }

            _scheduledTimerCoordinator.CancelAll();
            _scheduledStore.Set(_scheduledController.TransitionToTriggering(scheduled));
            _mutationSequence++;
            PublishLocked();
            // The pre-transition Armed snapshot is returned, because ExecuteSystemRequest needs
            // its ActionType and TriggerType and MatchesTriggeringSourceLocked compares against
            // its id and generation.
            requestToExecute = scheduled;
        }

        ExecuteSystemRequest(requestToExecute);
    }

    /// <summary>
    /// The on/off setting comes from the committed-preferences cache, not from the preference
    /// service. The claimed effect is queued after the lock is released.
    /// </summary>
    public void EvaluateOneMinuteWarning(DateTimeOffset nowUtc)
    {
        ApplicationEffect? warningEffect = null;

        lock (_gate)
        {
            if (_disposed || _languageRestartInert)
            {
                return;
            }

            var warningEnabled = _committedPreferencesCache.ShowScheduledPcActionWarning;

            warningEffect = TryClaimOneMinuteWarningLocked(nowUtc, warningEnabled);
        }

        if (warningEffect is not null)
        {
            _effectQueue.Enqueue(warningEffect);
        }
    }

    public void PublishPreferenceCommitted()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            PublishLocked();
        }
    }

    /// <summary>
    /// The provenance check runs first and is skipped while the orchestrator is changing anti-sleep
    /// itself. After that, a linked deadline follows the timer, and a failed or stopped session
    /// detaches the linked action, before everything is published.
    /// </summary>
    public void OnAntiSleepStateChanged(RuntimeState state)
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            if (_suppressProvenanceTracking == 0)
            {
                InvalidateAutoEnableProvenanceOnManualMutationLocked();
            }

            SyncLinkedDeadlineLocked(state);
            InvalidateLinkedOnAntiSleepFailureLocked(state);
            PublishLocked();
        }
    }

    /// <summary>
    /// Only marks the orchestrator as disposed, and does so under the lock so that calls already
    /// inside _gate finish first. Timers are not cancelled here.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            _disposed = true;
        }
    }

    /// <summary>
    /// The Triggering row gets a new generation, which is why MatchesTriggeringSourceLocked
    /// compares only the action id when the source was Missed.
    /// </summary>
    private OrchestratorCommandResult ExecuteTriggeringFromMissed(Guid expectedActionId)
    {
        ScheduledPcActionSnapshot source;
        lock (_gate)
        {
            if (_disposed)
            {
                return OrchestratorCommandResult.Fail(OrchestratorFailureKind.Busy);
            }

            var scheduled = _scheduledStore.Current;
            if (scheduled.State != ScheduledPcActionState.Missed || scheduled.ActionId != expectedActionId)
            {
                return OrchestratorCommandResult.Fail(OrchestratorFailureKind.StaleState);
            }

            source = scheduled;
            var triggeringGeneration = _scheduledStore.AllocateGeneration();
            _scheduledStore.Set(ScheduledPcActionSnapshot.Triggering(source.ActionId, triggeringGeneration));
            _mutationSequence++;
            PublishLocked();
        }

        ExecuteSystemRequest(source);
        return OrchestratorCommandResult.Ok();
    }

    /// <summary>
    /// Makes the system request for the snapshot that was Triggering, with the adapter call outside
    /// _gate. Afterwards the method moves the store to None on acceptance or to Error on a
    /// privilege or request failure. Each of these moves is made only if the store still holds this
    /// triggering action.
    /// </summary>
    private void ExecuteSystemRequest(ScheduledPcActionSnapshot source)
    {
        _logger.LogScheduledPcActionTriggered(source.ActionType.ToString());
        if (source.TriggerType == ScheduledPcActionTriggerType.AfterAntiSleepTimer)
        {
            // Cleanup before the system request: a teardown failure must not block the scheduled request.
            try
            {
                _appController.DisableAntiSleep();
            }
            catch
            {
                _logger.LogScheduledPcActionLinkedCleanupFailed();
            }
        }

        // An IOException or UnauthorizedAccessException thrown while logging is swallowed so that
        // the system request is still made.
        try
        {
            _logger.LogScheduledPcActionRequestStarted(source.ActionType.ToString(), source.ActionId, source.Generation);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }

        var requestResult = _systemActionAdapter.Request(source.ActionType);

        var shouldRollbackAutoEnable = false;
        long rollbackRevision = 0;
        RuntimeErrorInfo? errorInfo = null;
        var hasError = false;

        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            // A failed privilege restore starts the fatal shutdown cleanup and leaves the store in
            // Triggering.
            if (requestResult.PrivilegeRestore == PrivilegeRestoreOutcome.Failed)
            {
                _logger.LogSystemActionPrivilegeRestoreFailed(requestResult.Win32ErrorCode);
                _fatalShutdownCoordinator.BeginFatalShutdownCleanup();
                return;
            }

            if (requestResult.Request == RequestOutcome.Accepted)
            {
                if (!MatchesTriggeringSourceLocked(source))
                {
                    return;
                }

                _logger.LogScheduledPcActionRequestAccepted(source.ActionType.ToString());
                _scheduledStore.Set(_scheduledController.TransitionToNone());
                _mutationSequence++;
                PublishLocked();
                return;
            }

            // Outcomes that are neither an enable failure nor a rejection return here with the
            // store left as it is.
            if (requestResult.PrivilegeEnable != PrivilegeEnableOutcome.Failed &&
                requestResult.Request != RequestOutcome.Rejected)
            {
                return;
            }

            if (!MatchesTriggeringSourceLocked(source))
            {
                return;
            }

            if (requestResult.PrivilegeEnable == PrivilegeEnableOutcome.Failed)
            {
                _logger.LogSystemActionPrivilegeEnableFailed(requestResult.Win32ErrorCode);
                errorInfo = new RuntimeErrorInfo(
                    requestResult.Win32ErrorCode,
                    requestResult.FailedOperation ?? "PrivilegeEnable");
            }
            else
            {
                _logger.LogScheduledPcActionRequestRejected(
                    requestResult.Win32ErrorCode,
                    requestResult.FailedOperation ?? "InitiateShutdownW");
                errorInfo = new RuntimeErrorInfo(
                    requestResult.Win32ErrorCode,
                    requestResult.FailedOperation ?? "InitiateShutdownW");
            }

            hasError = true;
            // The rollback revision is copied before the provenance is cleared. The rollback
            // itself runs outside the lock, and the Error transition then takes the lock a third
            // time.
            shouldRollbackAutoEnable = ShouldRollbackAutoEnabledAntiSleepLocked(source.ActionId);
            rollbackRevision = _antiSleepRevisionAtAutoEnable;
            if (shouldRollbackAutoEnable)
            {
                ClearAutoEnableProvenanceLocked();
            }
        }

        if (shouldRollbackAutoEnable)
        {
            TryRollbackAutoEnabledAntiSleep(rollbackRevision);
        }

        if (!hasError || errorInfo is null)
        {
            return;
        }

        lock (_gate)
        {
            if (_disposed || !MatchesTriggeringSourceLocked(source))
            {
                return;
            }

            // Failure moves to Error and retains the triggering ActionId.
            _scheduledStore.Set(_scheduledController.TransitionToError(source, errorInfo));
            _mutationSequence++;
            PublishLocked();
        }
    }

    /// <summary>
    /// Runs when the queued warning effect executes. It shows the window only if the same armed
    /// snapshot, matched by id and generation, still has its warning claimed. The presenter is
    /// called outside the lock.
    /// </summary>
    private void TryShowWarningWindow(
        Guid actionId,
        long generation,
        ScheduledPcActionType actionType,
        DateTimeOffset deadlineUtc)
    {
        if (_effectQueue.IsDisposed || _warningPresenter is null)
        {
            return;
        }

        lock (_gate)
        {
            var scheduled = _scheduledStore.Current;
            if (scheduled.State != ScheduledPcActionState.Armed ||
                scheduled.ActionId != actionId ||
                scheduled.Generation != generation ||
                !scheduled.WarningShown)
            {
                return;
            }
        }

        switch (_warningPresenter.TryShow(actionId, generation, actionType, deadlineUtc))
        {
            case WarningShowResult.Opened:
                _logger.LogScheduledPcActionWarningShown(actionId);
                break;
            case WarningShowResult.Failed:
                _logger.LogNotificationShowFailed("scheduled_pc_action_warning");
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// Every store write that goes through here increments the sequence, so the next published
    /// effects carry the new value.
    /// </summary>
    private void CommitScheduledLocked(ScheduledPcActionSnapshot snapshot)
    {
        _scheduledStore.Set(snapshot);
        _mutationSequence++;
    }

    /// <summary>
    /// Cancelling first leaves only this snapshot's timers registered. When the warning instant is
    /// already past, the warning is evaluated at once; the caller already holds _gate, and C# lock
    /// is reentrant on the same thread. Example: arming with less than WarningLeadTime left
    /// registers only the due timer and claims the warning immediately.
    /// </summary>
    private void RegisterTimersLocked(ScheduledPcActionSnapshot snapshot)
    {
        _scheduledTimerCoordinator.CancelAll();
        _scheduledTimerCoordinator.TryScheduleActionDue(
            snapshot.DeadlineUtc,
            (actionId, generation, deadline) => HandleScheduledTimerCallback(
                actionId,
                generation,
                ScheduledPcActionTimerCallbackKind.ActionDue,
                deadline),
            snapshot.ActionId,
            snapshot.Generation);

        var warningAt = snapshot.DeadlineUtc > DateTimeOffset.MinValue + ScheduledPcActionConstants.WarningLeadTime
            ? snapshot.DeadlineUtc - ScheduledPcActionConstants.WarningLeadTime
            : DateTimeOffset.MinValue;
        if (warningAt > _timeProvider.GetUtcNow())
        {
            _scheduledTimerCoordinator.TryScheduleWarningDue(
                warningAt,
                (actionId, generation, deadline) => HandleScheduledTimerCallback(
                    actionId,
                    generation,
                    ScheduledPcActionTimerCallbackKind.WarningDue,
                    deadline),
                snapshot.ActionId,
                snapshot.Generation);
        }
        else
        {
            EvaluateOneMinuteWarning(_timeProvider.GetUtcNow());
        }
    }

    /// <summary>
    /// Used for linked actions, whose due moment comes from the anti-sleep timer's pre-expiry.
    /// CancelAll also removes any due timer left over from an earlier Independent registration.
    /// </summary>
    private void RegisterWarningTimerOnlyLocked(ScheduledPcActionSnapshot snapshot)
    {
        _scheduledTimerCoordinator.CancelAll();
        var warningAt = snapshot.DeadlineUtc > DateTimeOffset.MinValue + ScheduledPcActionConstants.WarningLeadTime
            ? snapshot.DeadlineUtc - ScheduledPcActionConstants.WarningLeadTime
            : DateTimeOffset.MinValue;
        if (warningAt > _timeProvider.GetUtcNow())
        {
            _scheduledTimerCoordinator.TryScheduleWarningDue(
                warningAt,
                (actionId, generation, deadline) => HandleScheduledTimerCallback(
                    actionId,
                    generation,
                    ScheduledPcActionTimerCallbackKind.WarningDue,
                    deadline),
                snapshot.ActionId,
                snapshot.Generation);
        }
        else
        {
            EvaluateOneMinuteWarning(_timeProvider.GetUtcNow());
        }
    }

    /// <summary>
    /// Keeps an armed linked action on the anti-sleep timer's deadline. Example: the timer moves
    /// from 11:00 to 11:30, so the action's deadline becomes 11:30 and its warning timer is
    /// registered again for 11:30 minus WarningLeadTime.
    /// </summary>
    private void SyncLinkedDeadlineLocked(RuntimeState antiSleep)
    {
        var scheduled = _scheduledStore.Current;
        if (scheduled.State != ScheduledPcActionState.Armed ||
            scheduled.TriggerType != ScheduledPcActionTriggerType.AfterAntiSleepTimer)
        {
            return;
        }

        if (antiSleep.Mode == RuntimeMode.Passive || antiSleep.TimerDeadlineUtc is null)
        {
            return;
        }

        if (scheduled.DeadlineUtc == antiSleep.TimerDeadlineUtc.Value)
        {
            return;
        }

        var updated = scheduled.WithDeadlineUtc(antiSleep.TimerDeadlineUtc.Value);
        _scheduledStore.Set(updated);
        RegisterWarningTimerOnlyLocked(updated);
        _mutationSequence++;
    }

    /// <summary>
    /// When the session stops with an error, or becomes Passive without a timer deadline, the
    /// linked action is turned into an Independent one that keeps its deadline and fires on its own
    /// timers.
    /// </summary>
    private void InvalidateLinkedOnAntiSleepFailureLocked(RuntimeState antiSleep)
    {
        var scheduled = _scheduledStore.Current;
        if (scheduled.State != ScheduledPcActionState.Armed ||
            scheduled.TriggerType != ScheduledPcActionTriggerType.AfterAntiSleepTimer)
        {
            return;
        }

        if (antiSleep.Health == HealthState.ErrorStopped ||
            (antiSleep.Mode == RuntimeMode.Passive && antiSleep.TimerDeadlineUtc is null))
        {
            DetachLinkedScheduledActionLocked(scheduled.ActionId);
        }
    }

    /// <summary>
    /// The flags are read and reset before anything else, so they do not carry over into a later
    /// reservation even when nothing is armed. Due handling depends only on whether the deadline
    /// has passed: a pending due flag alone does not trigger an action whose deadline has not
    /// arrived. The returned Armed snapshot is for the caller to execute, and the caller also
    /// publishes.
    /// </summary>
    private ScheduledPcActionSnapshot? HandleScheduledReevaluationLocked(
        DateTimeOffset nowUtc,
        out ApplicationEffect? warningEffect)
    {
        warningEffect = null;
        var pendingAction = _pendingActionDue;
        var pendingWarning = _pendingWarningEvaluation;
        var pendingResume = _pendingResumeEvaluation;
        _pendingActionDue = false;
        _pendingWarningEvaluation = false;
        _pendingResumeEvaluation = false;

        var scheduled = _scheduledStore.Current;
        if (scheduled.State != ScheduledPcActionState.Armed)
        {
            return null;
        }

        if (pendingAction || pendingResume || nowUtc >= scheduled.DeadlineUtc)
        {
            if (nowUtc >= scheduled.DeadlineUtc)
            {
                if (nowUtc - scheduled.DeadlineUtc > ScheduledPcActionConstants.MissedGracePeriod)
                {
                    _scheduledTimerCoordinator.CancelAll();
                    _scheduledStore.Set(_scheduledController.TransitionToMissed(scheduled));
                    _mutationSequence++;
                    _logger.LogScheduledPcActionMissed(scheduled.ActionType.ToString());
                    return null;
                }

                _scheduledTimerCoordinator.CancelAll();
                _scheduledStore.Set(_scheduledController.TransitionToTriggering(scheduled));
                _mutationSequence++;
                return scheduled;
            }
        }
        else if (pendingWarning)
        {
            var warningEnabled = _committedPreferencesCache.ShowScheduledPcActionWarning;
            warningEffect = TryBuildClaimedWarningEffectLocked(nowUtc, warningEnabled);
        }

        return null;
    }

    /// <summary>
    /// The warning is claimed by setting WarningShown before any effect is built, so a later
    /// evaluation of the same snapshot returns null. When the user setting is off, the claim still
    /// happens and is logged as suppressed, and no effect is returned. Nothing happens before the
    /// warning instant or after the deadline.
    /// </summary>
    private ApplicationEffect? TryClaimOneMinuteWarningLocked(DateTimeOffset nowUtc, bool warningEnabled)
    {
        var scheduled = _scheduledStore.Current;
        if (scheduled.State != ScheduledPcActionState.Armed ||
            scheduled.WarningShown ||
            nowUtc >= scheduled.DeadlineUtc)
        {
            return null;
        }

        var warningAt = scheduled.DeadlineUtc > DateTimeOffset.MinValue + ScheduledPcActionConstants.WarningLeadTime
            ? scheduled.DeadlineUtc - ScheduledPcActionConstants.WarningLeadTime
            : DateTimeOffset.MinValue;
        if (nowUtc < warningAt)
        {
            return null;
        }

        var claimed = scheduled.WithWarningShown(true);
        _scheduledStore.Set(claimed);
        _mutationSequence++;

        if (!warningEnabled)
        {
            _logger.LogScheduledPcActionWarningSuppressed("user_setting_disabled", claimed.ActionId, claimed.Generation);
            PublishLocked();
            return null;
        }

        ApplicationEffect warningEffect = BuildWarningPresenterEffectLocked(claimed);

        PublishLocked();
        return warningEffect;
    }

    /// <summary>
    /// Differs from TryClaimOneMinuteWarningLocked in one case: when the warning has already been
    /// claimed and warnings are enabled, it still builds a presenter effect for the current
    /// snapshot.
    /// </summary>
    private ApplicationEffect? TryBuildClaimedWarningEffectLocked(DateTimeOffset nowUtc, bool warningEnabled)
    {
        var scheduled = _scheduledStore.Current;
        if (scheduled.State != ScheduledPcActionState.Armed || nowUtc >= scheduled.DeadlineUtc)
        {
            return null;
        }

        var warningAt = scheduled.DeadlineUtc > DateTimeOffset.MinValue + ScheduledPcActionConstants.WarningLeadTime
            ? scheduled.DeadlineUtc - ScheduledPcActionConstants.WarningLeadTime
            : DateTimeOffset.MinValue;
        if (nowUtc < warningAt)
        {
            return null;
        }

        if (!scheduled.WarningShown)
        {
            return TryClaimOneMinuteWarningLocked(nowUtc, warningEnabled);
        }

        if (!warningEnabled)
        {
            return null;
        }

        return BuildWarningPresenterEffectLocked(scheduled);
    }

    /// <summary>
    /// Id, generation, type and deadline are copied into locals, so the effect acts on the snapshot
    /// as it was at claim time. TryShowWarningWindow checks against the store again when the effect
    /// runs.
    /// </summary>
    private ApplicationEffect BuildWarningPresenterEffectLocked(ScheduledPcActionSnapshot snapshot)
    {
        var capturedActionId = snapshot.ActionId;
        var capturedGeneration = snapshot.Generation;
        var capturedType = snapshot.ActionType;
        var capturedDeadline = snapshot.DeadlineUtc;
        return new ApplicationEffect
        {
            Kind = ApplicationEffectKind.WarningBalloon,
            ActionId = capturedActionId,
            MutationSequence = _mutationSequence,
            BalloonTitleKey = "Balloon.ScheduledPcAction.Warning.Title",
            BalloonBodyKey = ScheduledPcActionWarningBalloonPresenter.ResolveBodyKey(capturedType),
            Execute = () => TryShowWarningWindow(
                capturedActionId,
                capturedGeneration,
                capturedType,
                capturedDeadline)
        };
    }

    /// <summary>
    /// Chooses the same timer set that arming uses: both timers for Independent actions, and only
    /// the warning timer for linked ones.
    /// </summary>
    private void RestoreArmedRegistrationsLocked(ScheduledPcActionSnapshot snapshot)
    {
        if (snapshot.TriggerType == ScheduledPcActionTriggerType.Independent)
        {
            RegisterTimersLocked(snapshot);
            return;
        }

        RegisterWarningTimerOnlyLocked(snapshot);
    }

    /// <summary>
    /// A command from the UI applies only if id, generation and state all equal what the UI last
    /// saw; otherwise the caller reports StaleState.
    /// </summary>
    private static bool MatchesScheduledCommandTarget(
        ScheduledPcActionSnapshot current,
        Guid expectedActionId,
        long expectedGeneration,
        ScheduledPcActionState expectedState)
    {
        return current.ActionId == expectedActionId &&
               current.Generation == expectedGeneration &&
               current.State == expectedState;
    }

    /// <summary>
    /// For a Missed source, only the action id is compared, because ExecuteTriggeringFromMissed
    /// gave the Triggering row a new generation. Any other source must also match on generation.
    /// </summary>
    private bool MatchesTriggeringSourceLocked(ScheduledPcActionSnapshot source)
    {
        var current = _scheduledStore.Current;
        if (current.State != ScheduledPcActionState.Triggering ||
            current.ActionId != source.ActionId)
        {
            return false;
        }

        if (source.State == ScheduledPcActionState.Missed)
        {
            return true;
        }

        return current.Generation == source.Generation;
    }

    /// <summary>
    /// This single check gates arming and cancelling. It stays true after a commit to the child,
    /// because the reservation flag remains set along with the inert flag.
    /// </summary>
    private bool IsBusyLocked()
    {
        return _languageRestartReservationActive ||
               _languageRestartInert ||
               _preferenceWritePending ||
               _pendingConfirmation is not null ||
               _scheduledStore.Current.State == ScheduledPcActionState.Triggering;
    }

    /// <summary>
    /// An explicit flag wins. Otherwise a missing preference counts as true (see
    /// ReadPreferenceSnapshot), a confirmed null or false counts as false, and a read error returns
    /// null so that arming fails.
    /// </summary>
    private bool? ResolveAutoEnableForArmLocked(bool? autoEnableAntiSleep)
    {
        if (autoEnableAntiSleep is not null)
        {
            return autoEnableAntiSleep.Value;
        }

        var prefSnapshot = ReadPreferenceSnapshot();
        if (prefSnapshot.ReadOutcome == PreferenceReadOutcome.ReadError)
        {
            return null;
        }

        return prefSnapshot.ConfirmedValue == true;
    }

    /// <summary>
    /// Every action type other than Shutdown gets the Restart text key.
    /// </summary>
    private static string ResolveIndependentAntiSleepOffConfirmKey(ScheduledPcActionType actionType)
    {
        return actionType == ScheduledPcActionType.Shutdown
            ? "Confirm.ScheduledPcAction.IndependentAntiSleepOff.Shutdown"
            : "Confirm.ScheduledPcAction.IndependentAntiSleepOff.Restart";
    }

    /// <summary>
    /// A new confirmation id per dialog means an answer to an earlier dialog fails the id check in
    /// ConfirmPendingCommand. The stored expectations are checked again by
    /// TryValidatePendingConfirmationLocked when the answer arrives.
    /// </summary>
    private void BeginPendingConfirmationLocked(
        Guid expectedActionId,
        ConfirmDialogKind kind,
        ScheduledPcActionTriggerType? expectedTriggerType,
        bool requiresArmedScheduled,
        bool requiresActiveAntiSleep,
        string textKey,
        string[]? formatArguments,
        Func<OrchestratorCommandResult> executeConfirmed,
        Func<OrchestratorCommandResult>? executeDeclined = null,
        DateTimeOffset? expectedDeadlineUtc = null,
        ScheduledPcActionType? actionType = null)
    {
        var confirmationId = Guid.NewGuid();
        _pendingConfirmation = new PendingConfirmation(
            confirmationId,
            expectedActionId,
            kind,
            expectedTriggerType,
            requiresArmedScheduled,
            requiresActiveAntiSleep,
            expectedDeadlineUtc,
            executeConfirmed,
            executeDeclined);

        EnqueueConfirmDialogLocked(
            confirmationId,
            expectedActionId,
            kind,
            textKey,
            formatArguments,
            actionType);
    }

    /// <summary>
    /// Checks the current state again against what the dialog assumed when it was raised. Any
    /// mismatch makes the confirmation stale.
    /// </summary>
    private bool TryValidatePendingConfirmationLocked(PendingConfirmation pending)
    {
        var scheduled = _scheduledStore.Current;
        var antiSleep = _appController.Current;

        if (pending.RequiresActiveAntiSleep && antiSleep.Mode == RuntimeMode.Passive)
        {
            return false;
        }

        if (pending.RequiresArmedScheduled)
        {
            if (scheduled.State != ScheduledPcActionState.Armed)
            {
                return false;
            }

            // Guid.Empty as the expected id skips the action-id comparison.
            if (pending.ExpectedActionId != Guid.Empty && scheduled.ActionId != pending.ExpectedActionId)
            {
                return false;
            }

            if (pending.ExpectedTriggerType is not null && scheduled.TriggerType != pending.ExpectedTriggerType.Value)
            {
                return false;
            }
        }

        // A timer-shift dialog is valid only while both the anti-sleep timer and the linked action
        // still have the deadline the dialog showed. Example: the dialog was raised at 11:00; if
        // either side has since moved to 11:15, the answer is stale.
        if (pending.Kind == ConfirmDialogKind.LinkedTimerShift)
        {
            if (pending.ExpectedDeadlineUtc is not { } expectedDeadline)
            {
                return false;
            }

            if (antiSleep.TimerDeadlineUtc != expectedDeadline)
            {
                return false;
            }

            if (scheduled.DeadlineUtc != expectedDeadline)
            {
                return false;
            }
        }
        else if (pending.Kind == ConfirmDialogKind.ExitWithArmed)
        {
            if (antiSleep.Mode == RuntimeMode.Passive)
            {
                return false;
            }

            if (scheduled.State == ScheduledPcActionState.Armed)
            {
                // An exit prompt raised without an armed action is stale once an action is armed.
                if (pending.ExpectedActionId == Guid.Empty)
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// A confirmation is required only when an armed linked action would be moved, that is, when
    /// the new timer deadline differs from the current one. Otherwise the change is applied
    /// directly after the lock is released.
    /// </summary>
    private OrchestratorCommandResult RequestAntiSleepTimerChange(
        Func<AppControllerOperationResult> applyChange,
        DateTimeOffset newDeadlineUtc)
    {
        lock (_gate)
        {
            if (_disposed || _pendingConfirmation is not null)
            {
                return OrchestratorCommandResult.Fail(OrchestratorFailureKind.Busy);
            }

            var scheduled = _scheduledStore.Current;
            var antiSleep = _appController.Current;
            if (scheduled.State == ScheduledPcActionState.Armed &&
                scheduled.TriggerType == ScheduledPcActionTriggerType.AfterAntiSleepTimer &&
                antiSleep.TimerDeadlineUtc is { } currentDeadline &&
                newDeadlineUtc != currentDeadline)
            {
                var confirmationId = scheduled.ActionId;
                BeginPendingConfirmationLocked(
                    confirmationId,
                    ConfirmDialogKind.LinkedTimerShift,
                    ScheduledPcActionTriggerType.AfterAntiSleepTimer,
                    requiresArmedScheduled: true,
                    requiresActiveAntiSleep: true,
                    ConfirmDialogMessageFormatter.ResolveLinkedTimerShiftTextKey(scheduled.ActionType),
                    ConfirmDialogMessageFormatter.BuildLinkedTimerShiftFormatArguments(
                        currentDeadline,
                        newDeadlineUtc),
                    () => ExecuteLinkedTimerShiftConfirmed(applyChange),
                    () => ExecuteLinkedTimerShiftDeclined(applyChange, confirmationId),
                    expectedDeadlineUtc: currentDeadline,
                    actionType: scheduled.ActionType);
                return OrchestratorCommandResult.Ok();
            }
        }

        var result = applyChange();
        if (!result.Succeeded)
        {
            return OrchestratorCommandResult.Fail(OrchestratorFailureKind.InvalidRequest);
        }

        return OrchestratorCommandResult.Ok();
    }

    /// <summary>
    /// The linked deadline is not moved here. When AppController reports the new timer deadline,
    /// SyncLinkedDeadlineLocked moves it.
    /// </summary>
    private static OrchestratorCommandResult ExecuteLinkedTimerShiftConfirmed(
        Func<AppControllerOperationResult> applyChange)
    {
        var result = applyChange();
        if (!result.Succeeded)
        {
            return OrchestratorCommandResult.Fail(OrchestratorFailureKind.InvalidRequest);
        }

        return OrchestratorCommandResult.Ok();
    }

    /// <summary>
    /// The action is detached before the timer changes, so it keeps its old deadline as an
    /// Independent action and SyncLinkedDeadlineLocked leaves it alone. The publish comes after
    /// applyChange so that it includes the new timer.
    /// </summary>
    private OrchestratorCommandResult ExecuteLinkedTimerShiftDeclined(
        Func<AppControllerOperationResult> applyChange,
        Guid expectedActionId)
    {
        lock (_gate)
        {
            DetachLinkedScheduledActionLocked(expectedActionId);
        }

        var result = applyChange();
        Publish();
        if (!result.Succeeded)
        {
            return OrchestratorCommandResult.Fail(OrchestratorFailureKind.InvalidRequest);
        }

        return OrchestratorCommandResult.Ok();
    }

    /// <summary>
    /// Detaching allocates a new generation, so warning callbacks registered under the old
    /// generation no longer match. Both timers are registered for the unchanged deadline. Example:
    /// a linked 11:00 action becomes an Independent 11:00 action with its own due timer.
    /// </summary>
    private void DetachLinkedScheduledActionLocked(Guid expectedActionId)
    {
        var scheduled = _scheduledStore.Current;
        if (scheduled.State != ScheduledPcActionState.Armed ||
            scheduled.ActionId != expectedActionId ||
            scheduled.TriggerType != ScheduledPcActionTriggerType.AfterAntiSleepTimer)
        {
            return;
        }

        var generation = _scheduledStore.AllocateGeneration();
        var detached = scheduled.WithTriggerType(ScheduledPcActionTriggerType.Independent, generation);
        _scheduledStore.Set(detached);
        RegisterTimersLocked(detached);
        _mutationSequence++;
    }

    private void Publish()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            PublishLocked();
        }
    }

    private void CancelScheduledCoreLocked(Guid expectedActionId)
    {
        var scheduled = _scheduledStore.Current;
        if (scheduled.State != ScheduledPcActionState.Armed || scheduled.ActionId != expectedActionId)
        {
            return;
        }

        _scheduledTimerCoordinator.CancelAll();
        _scheduledStore.Set(_scheduledController.TransitionToNone());
        _mutationSequence++;
        _logger.LogScheduledPcActionCancelled(expectedActionId);
    }

    /// <summary>
    /// The revision is recorded after the enable has finished, so the auto-enable itself is not
    /// counted as a later change.
    /// </summary>
    private void RecordAutoEnableProvenanceLocked(Guid actionId)
    {
        _antiSleepAutoEnabledForActionId = actionId;
        _antiSleepRevisionAtAutoEnable = _appController.AntiSleepMutationRevision;
    }

    /// <summary>
    /// Example: anti-sleep was auto-enabled for action A at revision 7. Replacing A with B while
    /// the revision is still 7 moves the provenance to B; if the revision is now 8, the provenance
    /// is dropped instead.
    /// </summary>
    private void TransferAutoEnableProvenanceLocked(Guid previousActionId, Guid newActionId)
    {
        if (_antiSleepAutoEnabledForActionId != previousActionId)
        {
            return;
        }

        if (_appController.AntiSleepMutationRevision != _antiSleepRevisionAtAutoEnable)
        {
            ClearAutoEnableProvenanceLocked();
            return;
        }

        _antiSleepAutoEnabledForActionId = newActionId;
    }

    /// <summary>
    /// A rollback is due only for the action that caused the auto-enable, and only while no other
    /// anti-sleep change has happened since.
    /// </summary>
    private bool ShouldRollbackAutoEnabledAntiSleepLocked(Guid actionId)
    {
        return _antiSleepAutoEnabledForActionId == actionId &&
               _appController.AntiSleepMutationRevision == _antiSleepRevisionAtAutoEnable;
    }

    private void ClearAutoEnableProvenanceLocked()
    {
        _antiSleepAutoEnabledForActionId = null;
        _antiSleepRevisionAtAutoEnable = 0;
    }

    /// <summary>
    /// Called for anti-sleep changes not made by the orchestrator. Any change of revision since the
    /// auto-enable drops the provenance.
    /// </summary>
    private void InvalidateAutoEnableProvenanceOnManualMutationLocked()
    {
        if (_antiSleepAutoEnabledForActionId is null)
        {
            return;
        }

        if (_appController.AntiSleepMutationRevision != _antiSleepRevisionAtAutoEnable)
        {
            ClearAutoEnableProvenanceLocked();
        }
    }

    /// <summary>
    /// Called outside _gate. AppController switches anti-sleep off only if its revision still
    /// equals the recorded one, so a manual change made after the decision stops the rollback. If
    /// the rollback ran but the session is still active or has stopped with an error, the failure
    /// is logged.
    /// </summary>
    private void TryRollbackAutoEnabledAntiSleep(long expectedRevisionAtAutoEnable)
    {
        if (_appController.Current.Mode == RuntimeMode.Passive)
        {
            return;
        }

        // The counter is shared with the arm path, which changes it under _gate; this runs outside
        // the lock, so each change takes the lock too.
        lock (_gate)
        {
            _suppressProvenanceTracking++;
        }

        try
        {
            var rollback = _appController.TryDisableAntiSleepIfMutationRevision(expectedRevisionAtAutoEnable);
            if (!rollback)
            {
                return;
            }
        }
        finally
        {
            lock (_gate)
            {
                _suppressProvenanceTracking--;
            }
        }

        var after = _appController.Current;
        if (after.Mode != RuntimeMode.Passive || after.Health == HealthState.ErrorStopped)
        {
            _logger.LogAutoEnableAntiSleepRollbackFailed();
        }
    }

    /// <summary>
    /// The effect refers to itself through the captured variable, so the dialog handler receives
    /// the same effect object, including its ConfirmRequest. An expected id of Guid.Empty becomes a
    /// null ActionId.
    /// </summary>
    private void EnqueueConfirmDialogLocked(
        Guid confirmationId,
        Guid expectedActionId,
        ConfirmDialogKind kind,
        string textKey,
        string[]? formatArguments = null,
        ScheduledPcActionType? actionType = null)
    {
        var request = new ConfirmDialogRequest(
            confirmationId,
            expectedActionId,
            kind,
            textKey,
            actionType,
            formatArguments);
        ApplicationEffect captured = null!;
        captured = new ApplicationEffect
        {
            Kind = ApplicationEffectKind.ConfirmDialogRequest,
            ActionId = expectedActionId == Guid.Empty ? null : expectedActionId,
            ConfirmRequest = request,
            Execute = () =>
            {
                if (captured is not null)
                {
                    _confirmDialogHandler?.Invoke(captured);
                }
            }
        };
        _effectQueue.Enqueue(captured);
    }

    /// <summary>
    /// A missing stored preference is reported as enabled (true) with an Ok outcome. Any outcome
    /// other than Absent or Confirmed becomes a ReadError with no value and an error text key. The
    /// pending-write flag is read without taking the lock.
    /// </summary>
    private ScheduledPcActionPreferenceSnapshot ReadPreferenceSnapshot()
    {
        var readResult = _preferenceService.Read();
        var preferenceState = _preferenceWritePending
            ? PreferenceMutationState.PendingWrite
            : PreferenceMutationState.Idle;

        return readResult.Outcome switch
        {
            ScheduledPcActionPreferenceReadOutcome.Absent => new ScheduledPcActionPreferenceSnapshot(
                true,
                PreferenceReadOutcome.Ok,
                preferenceState),
            ScheduledPcActionPreferenceReadOutcome.Confirmed => new ScheduledPcActionPreferenceSnapshot(
                readResult.ConfirmedValue,
                PreferenceReadOutcome.Ok,
                preferenceState),
            _ => new ScheduledPcActionPreferenceSnapshot(
                null,
                PreferenceReadOutcome.ReadError,
                preferenceState,
                "Settings.ScheduledPcAction.Preference.ReadError")
        };
    }

    /// <summary>
    /// The snapshot is built under the lock but published later, when the queued effect runs, and
    /// it is skipped if the queue has been disposed by then. Both effects carry the same sequence
    /// value.
    /// </summary>
    private void PublishLocked()
    {
        var antiSleep = _appController.Current;
        var scheduled = _scheduledStore.Current;
        var preference = ReadPreferenceSnapshot();
        var snapshot = new ApplicationUiSnapshot(antiSleep, scheduled, preference);
        var capturedSequence = _mutationSequence;

        _effectQueue.Enqueue(new ApplicationEffect
        {
            Kind = ApplicationEffectKind.UiSnapshotPublish,
            MutationSequence = capturedSequence,
            UiSnapshot = snapshot,
            Execute = () =>
            {
                if (!_effectQueue.IsDisposed)
                {
                    _uiStore.Publish(snapshot);
                }
            }
        });

        // The snapshot is persisted only for a running active session; any other state clears it,
        // unless shutdown has begun.
        if (antiSleep.Mode != RuntimeMode.Passive && antiSleep.Health == HealthState.Ok)
        {
            _effectQueue.Enqueue(new ApplicationEffect
            {
                Kind = ApplicationEffectKind.ActiveSnapshotPersistence,
                MutationSequence = capturedSequence,
                AntiSleepState = antiSleep,
                Execute = () =>
                {
                    if (!_effectQueue.IsDisposed)
                    {
                        _persistenceCoordinator.TrySaveSnapshot(antiSleep);
                    }
                }
            });
        }
        else
        {
            // The queue is told about the clear straight away, under the lock, before the clearing
            // effect itself runs.
            _effectQueue.NotifyPersistenceCleared(capturedSequence);
            _effectQueue.Enqueue(new ApplicationEffect
            {
                Kind = ApplicationEffectKind.ActiveSnapshotPersistence,
                MutationSequence = capturedSequence,
                Execute = () =>
                {
                    if (!_effectQueue.IsDisposed)
                    {
                        // The coordinator clears it, except while shutdown keeps the session for
                        // the next autostart.
                        _persistenceCoordinator.OnStateChanged(antiSleep);
                    }
                }
            });
        }
    }
}
