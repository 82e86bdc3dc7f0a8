/*
 * Immutable runtime snapshot that can only be built through its static factories, each of which
 * ends in the private constructor, where timer rules are checked before any property is set.
 * Passive and error-stopped snapshots never carry a timer. Active snapshots need a timer
 * selection, and they carry a deadline only when that selection is timed. The With methods do not
 * mutate the snapshot; they rebuild through the same factories, so every derived state is checked
 * again.
 */
namespace AlwaysAwake.App.Domain;

/// <summary>
/// Неизменяемый снимок состояния runtime: режим, здоровье, таймер и последняя ошибка.
/// </summary>
public sealed class RuntimeState
{
    public RuntimeMode Mode { get; }

    public HealthState Health { get; }

    /// <summary>Предпочтение держать дисплей включённым.</summary>
    public bool PreferredKeepDisplayOn { get; }

    public DateTimeOffset? TimerDeadlineUtc { get; }

    public TimerSelectionKind TimerSelection { get; }

    public RuntimeErrorInfo? LastError { get; }

    /// <summary>
    /// Известно ли нативное состояние выполнения в текущей сессии приложения.
    /// Если false — UI-health не считается доказательством достигнутого состояния ОС.
    /// </summary>
    public bool IsNativeStateKnown { get; }

    /// <summary>
    /// Validation runs before any assignment, so an invalid mode, health and timer combination
    /// throws ArgumentException and no half-built snapshot exists.
    /// </summary>
    private RuntimeState(
        RuntimeMode mode,
        HealthState health,
        bool preferredKeepDisplayOn,
        DateTimeOffset? timerDeadlineUtc,
        TimerSelectionKind timerSelection,
        RuntimeErrorInfo? lastError,
        bool isNativeStateKnown)
    {
        ValidateTimerInvariants(mode, health, timerDeadlineUtc, timerSelection);

        Mode = mode;
        Health = health;
        PreferredKeepDisplayOn = preferredKeepDisplayOn;
        TimerDeadlineUtc = timerDeadlineUtc;
        TimerSelection = timerSelection;
        LastError = lastError;
        IsNativeStateKnown = isNativeStateKnown;
    }

    /// <summary>
    /// Delegates to PassiveOk, so the first state is passive and healthy, has no timer or error,
    /// and counts its native state as known.
    /// </summary>
    public static RuntimeState Initial(bool preferredKeepDisplayOn = false) =>
        PassiveOk(preferredKeepDisplayOn);

    public static RuntimeState PassiveOk(bool preferredKeepDisplayOn) =>
        new(
            RuntimeMode.Passive,
            HealthState.Ok,
            preferredKeepDisplayOn,
            timerDeadlineUtc: null,
            TimerSelectionKind.None,
            lastError: null,
            isNativeStateKnown: true);

    /// <summary>
    /// Always yields Health Ok with no LastError. The two guards here cover only the mode and the
    /// display preference; the timer pairing is checked later in the constructor. Example:
    /// PreventSleepAndKeepDisplayOn with preferredKeepDisplayOn false throws before any snapshot is
    /// built.
    /// </summary>
    public static RuntimeState Active(
        RuntimeMode mode,
        bool preferredKeepDisplayOn,
        DateTimeOffset? timerDeadlineUtc,
        TimerSelectionKind timerSelection)
    {
        if (mode == RuntimeMode.Passive)
            throw new ArgumentException("Active snapshot requires a non-passive mode.", nameof(mode));

        if (mode == RuntimeMode.PreventSleepAndKeepDisplayOn && !preferredKeepDisplayOn)
            throw new ArgumentException("Display-on mode requires preferred display on.", nameof(preferredKeepDisplayOn));

        return new RuntimeState(
            mode,
            HealthState.Ok,
            preferredKeepDisplayOn,
            timerDeadlineUtc,
            timerSelection,
            lastError: null,
            isNativeStateKnown: true);
    }

    /// <summary>
    /// This is the only factory that takes isNativeStateKnown from the caller; the others hard-code
    /// true. The timer is always dropped here, as ValidateTimerInvariants requires for
    /// ErrorStopped.
    /// </summary>
    public static RuntimeState PassiveErrorStopped(
        bool preferredKeepDisplayOn,
        RuntimeErrorInfo error,
        bool isNativeStateKnown)
    {
        ArgumentNullException.ThrowIfNull(error);

        return new RuntimeState(
            RuntimeMode.Passive,
            HealthState.ErrorStopped,
            preferredKeepDisplayOn,
            timerDeadlineUtc: null,
            TimerSelectionKind.None,
            error,
            isNativeStateKnown);
    }

    /// <summary>
    /// A passive snapshot goes through PassiveOk, which discards any ErrorStopped health and
    /// LastError and sets the native state to known. An active snapshot goes through Active, so
    /// turning the preference off while in PreventSleepAndKeepDisplayOn throws.
    /// </summary>
    public RuntimeState WithPreferredKeepDisplayOn(bool preferredKeepDisplayOn)
    {
        if (Mode == RuntimeMode.Passive)
            return PassiveOk(preferredKeepDisplayOn);

        return Active(Mode, preferredKeepDisplayOn, TimerDeadlineUtc, TimerSelection);
    }

    /// <summary>
    /// A passive snapshot returns the same instance. An active one keeps its mode and preference
    /// but switches to UntilManualOff, since any other non-None selection would require a deadline.
    /// </summary>
    public RuntimeState WithoutTimerDeadline()
    {
        if (Mode == RuntimeMode.Passive)
            return this;

        return Active(Mode, PreferredKeepDisplayOn, timerDeadlineUtc: null, TimerSelectionKind.UntilManualOff);
    }

    private static void ValidateTimerInvariants(
        RuntimeMode mode,
        HealthState health,
        DateTimeOffset? timerDeadlineUtc,
        TimerSelectionKind timerSelection)
    {
        // Because health is checked as well as mode, any ErrorStopped snapshot must be timer-free,
        // whatever its mode.
        if (mode == RuntimeMode.Passive || health == HealthState.ErrorStopped)
        {
            if (timerSelection != TimerSelectionKind.None)
                throw new ArgumentException("Passive or error-stopped state requires TimerSelectionKind.None.", nameof(timerSelection));
            if (timerDeadlineUtc.HasValue)
                throw new ArgumentException("Passive or error-stopped state requires no timer deadline.", nameof(timerDeadlineUtc));
            return;
        }

        if (timerSelection == TimerSelectionKind.None)
            throw new ArgumentException("Active state requires a timer selection.", nameof(timerSelection));

        // The deadline is only checked for presence, never against the current time, so a past
        // deadline is accepted.
        if (timerSelection == TimerSelectionKind.UntilManualOff)
        {
            if (timerDeadlineUtc.HasValue)
                throw new ArgumentException("UntilManualOff requires no timer deadline.", nameof(timerDeadlineUtc));
            return;
        }

        if (!timerDeadlineUtc.HasValue)
            throw new ArgumentException("Timed selection requires a timer deadline.", nameof(timerDeadlineUtc));
    }
}
