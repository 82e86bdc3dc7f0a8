using System.Diagnostics;
using AlwaysAwake.App.Domain;
using AlwaysAwake.App.Infrastructure.Power;

namespace AlwaysAwake.App.Core;

/// <summary>
/// Timed anti-sleep: the power mode and the deadline timer are applied together, and a timer that
/// cannot be armed rolls the change back.
/// </summary>
public sealed partial class AppController
{
    private AppControllerOperationResult TryApplyTimedAntiSleepCore(DateTimeOffset deadlineUtc, TimerSelectionKind selection)
    {
        if (_licenseSupervisor is not null && !_licenseSupervisor.Current.IsPowerRequestAllowed)
        {
            return AppControllerOperationResult.Fail(AppControllerFailureKind.LicenseInvalid);
        }

        // An active session keeps its mode and only gets the new deadline; otherwise the mode
        // follows the display preference.
        var preferred = _current.PreferredKeepDisplayOn;
        var appliedMode = _current.Mode != RuntimeMode.Passive && _current.Health == HealthState.Ok
            ? _current.Mode
            : ResolveTargetMode(preferred);
        return TryApplyTimedAntiSleepWithAppliedMode(appliedMode, preferred, deadlineUtc, selection);
    }

    private AppControllerOperationResult TryApplyTimedAntiSleepWithAppliedMode(
        RuntimeMode appliedMode,
        bool rememberedKeepDisplayOn,
        DateTimeOffset deadlineUtc,
        TimerSelectionKind selection)
    {
        Debug.Assert(IsGateHeld, "Timed anti-sleep must run under the controller lock.");
        var previous = _current;
        var wasActive = previous.Mode != RuntimeMode.Passive && previous.Health == HealthState.Ok;
        var hadDeadline = previous.TimerDeadlineUtc is not null;

        _logger.LogTransitionRequested("EnableAntiSleepTimed", $"target={appliedMode} selection={selection}");
        PowerAdapterResult adapterResult = _power.ApplyTargetMode(appliedMode);
        if (!ShouldPublishActiveResult(adapterResult))
        {
            ApplyAdapterResult(adapterResult, rememberedKeepDisplayOn, deadlineUtc: null, selection: TimerSelectionKind.None);
            return AppControllerOperationResult.Fail(AppControllerFailureKind.PowerFailed);
        }

        // The generation is taken only once the timer is armed: a failed schedule leaves the
        // previous timer, and its generation, in force.
        var generation = _timerScheduleGeneration + 1;
        if (!_timer.TrySchedule(deadlineUtc, () => OnTimerExpired(deadlineUtc, generation)))
        {
            _logger.LogTimerScheduleFailed(deadlineUtc, hadDeadline, wasActive);
            if (!wasActive)
            {
                _ = DisableAntiSleepCore();
                return AppControllerOperationResult.Fail(AppControllerFailureKind.TimerScheduleFailedOnActivate);
            }

            // Already active: the session goes on as it was, in its previous mode.
            if (adapterResult.ActualMode != previous.Mode)
            {
                ApplyAdapterResult(_power.ApplyTargetMode(previous.Mode), previous.PreferredKeepDisplayOn, previous.TimerDeadlineUtc, previous.TimerSelection);
            }

            return AppControllerOperationResult.Fail(AppControllerFailureKind.TimerScheduleFailedWhileActive);
        }

        _timerScheduleGeneration = generation;
        LogTimerStartedOrReplaced(deadlineUtc, hadDeadline);
        ApplyAdapterResult(adapterResult, rememberedKeepDisplayOn, deadlineUtc, selection);
        return AppControllerOperationResult.Ok();
    }

    /// <summary>
    /// Stops the deadline timer of the current state, if it has one, and retires its generation so
    /// a callback already on its way is ignored.
    /// </summary>
    private void CancelRuntimeTimerIfAny()
    {
        if (_current.TimerDeadlineUtc is null)
        {
            return;
        }

        _timer.Cancel();
        _timerScheduleGeneration++;
        _logger.LogTimerCancelled();
    }
}
