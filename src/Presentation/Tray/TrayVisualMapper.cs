/*
 * Maps runtime health, mode, licensing state and a timestamp to the tray icon kind, status and
 * toggle labels, tooltip and menu countdown text, with strings from AppResources. Icon choice puts
 * error first, then warning, then passive, then the active variants, with licensing severity
 * folded into the first three. The remaining-time formatters round up, so a countdown never shows
 * less than is left.
 */
using System;
using AlwaysAwake.App.Domain;
using AlwaysAwake.App.Domain.License;
using AlwaysAwake.App.Infrastructure.Localization;

namespace AlwaysAwake.App.Presentation.Tray;

public static class TrayVisualMapper
{
    /// <summary>
    /// ResolveTooltip cuts its result to this many characters.
    /// </summary>
    public const int MaxTooltipLength = 127;

    public static TrayIconKind ResolveIconKind(RuntimeState state, DateTimeOffset now)
        => ResolveIconKind(state.Health, state.Mode, state.TimerDeadlineUtc, now);

    /// <summary>
    /// Red licensing forces the error icon and Yellow forces warning, even when the runtime is
    /// fine. Neutral (Checking) shows Passive even while a keep-awake mode is on. Only Normal
    /// defers to the runtime-only mapping. For example, Checking with PreventSleep gives Passive.
    /// </summary>
    public static TrayIconKind ResolveIconKind(RuntimeState runtime, LicenseRuntimeState licensing, DateTimeOffset now)
    {
        var licenseSeverity = ResolveLicensingSeverity(licensing.State);
        if (runtime.Health == HealthState.ErrorStopped || licenseSeverity == LicensingTraySeverity.Red)
        {
            return TrayIconKind.ErrorStopped;
        }

        if (runtime.Health == HealthState.Warning || licenseSeverity == LicensingTraySeverity.Yellow)
        {
            return TrayIconKind.Warning;
        }

        if (licenseSeverity == LicensingTraySeverity.Neutral)
        {
            return TrayIconKind.Passive;
        }

        return ResolveIconKind(runtime, now);
    }

    /// <summary>
    /// Any license state not listed here, including ones added later, maps to Red.
    /// </summary>
    public static LicensingTraySeverity ResolveLicensingSeverity(LicenseState state) => state switch
    {
        LicenseState.Checking => LicensingTraySeverity.Neutral,
        LicenseState.TrialActive or LicenseState.PaidActive => LicensingTraySeverity.Normal,
        LicenseState.ServerTemporarilyUnavailableWithValidLease => LicensingTraySeverity.Yellow,
        LicenseState.StartupGraceWithValidLease => LicensingTraySeverity.Normal,
        _ => LicensingTraySeverity.Red,
    };

    /// <summary>
    /// Once health and Passive are ruled out, each active mode gets its clock variant while a
    /// future deadline exists. An unrecognized mode falls back to Passive.
    /// </summary>
    internal static TrayIconKind ResolveIconKind(HealthState health, RuntimeMode mode, DateTimeOffset? timerDeadlineUtc, DateTimeOffset now)
    {
        if (health == HealthState.ErrorStopped)
        {
            return TrayIconKind.ErrorStopped;
        }

        if (health == HealthState.Warning)
        {
            return TrayIconKind.Warning;
        }

        if (mode == RuntimeMode.Passive)
        {
            return TrayIconKind.Passive;
        }

        var timerActive = IsTimerActive(timerDeadlineUtc, now);
        return mode switch
        {
            RuntimeMode.PreventSleep => timerActive ? TrayIconKind.ActiveClock : TrayIconKind.Active,
            RuntimeMode.PreventSleepAndKeepDisplayOn => timerActive ? TrayIconKind.ActiveDisplayClock : TrayIconKind.ActiveDisplay,
            _ => TrayIconKind.Passive,
        };
    }

    /// <summary>
    /// Only ErrorStopped overrides the mode; Warning health still shows the mode text.
    /// </summary>
    public static string ResolveStatusText(RuntimeState state) =>
        state.Health == HealthState.ErrorStopped
            ? AppResources.Get("Tray.Status.ErrorStopped")
            : state.Mode switch
            {
                RuntimeMode.PreventSleep => AppResources.Get("Tray.Status.Active"),
                RuntimeMode.PreventSleepAndKeepDisplayOn => AppResources.Get("Tray.Status.ActiveDisplay"),
                _ => AppResources.Get("Tray.Status.Passive"),
            };

    public static string ResolveToggleLabel(RuntimeState state) =>
        state.Mode == RuntimeMode.Passive ? AppResources.Get("Tray.Toggle.Enable") : AppResources.Get("Tray.Toggle.Disable");

    public static bool IsKeepDisplayCheckboxEnabled(RuntimeState state) => state.Mode != RuntimeMode.Passive;

    public static bool IsTimerActive(RuntimeState state, DateTimeOffset now) => IsTimerActive(state.TimerDeadlineUtc, now);

    /// <summary>
    /// A deadline equal to now counts as inactive.
    /// </summary>
    private static bool IsTimerActive(DateTimeOffset? timerDeadlineUtc, DateTimeOffset now) =>
        timerDeadlineUtc.HasValue && timerDeadlineUtc.Value > now;

    /// <summary>
    /// Returns the base tooltip text for the given state, no countdown.
    ///   Error: Tooltip.ErrorStopped
    ///   Active suspend: Tooltip.Active
    ///   Active suspend and display on: Tooltip.ActiveDisplay
    ///   Passive: Tooltip.Passive
    /// </summary>
    public static string ResolveBaseTooltip(RuntimeState state) =>
        state.Health == HealthState.ErrorStopped
            ? AppResources.Get("Tooltip.ErrorStopped")
            : state.Mode switch
            {
                RuntimeMode.PreventSleep => AppResources.Get("Tooltip.Active"),
                RuntimeMode.PreventSleepAndKeepDisplayOn => AppResources.Get("Tooltip.ActiveDisplay"),
                _ => AppResources.Get("Tooltip.Passive"),
            };

    /// <summary>
    /// Formats a positive remaining duration as <c>HH:mm:ss</c>, rounding up to the
    /// whole second so the displayed value never under-counts the actual timer.
    /// </summary>
    public static string FormatRemainingCeiling(TimeSpan remaining)
    {
        if (remaining <= TimeSpan.Zero)
        {
            return "00:00:00";
        }

        // Example: 90.2 s rounds up to 91, giving "00:01:31". Hours are not wrapped at 24, and D2
        // is only a minimum width, so 100 hours shows as "100:00:00".
        var totalSeconds = (long)Math.Ceiling(remaining.TotalSeconds);
        var hours = totalSeconds / 3600;
        var minutes = (totalSeconds % 3600) / 60;
        var seconds = totalSeconds % 60;
        return $"{hours:D2}:{minutes:D2}:{seconds:D2}";
    }

    /// <summary>
    /// Formats a positive remaining duration as <c>HH:mm</c>.
    /// Ceilings to the next minute so the displayed value never under-counts.
    /// </summary>
    public static string FormatRemainingMinutesCeiling(TimeSpan remaining)
    {
        if (remaining <= TimeSpan.Zero)
        {
            return "00:00";
        }

        // Example: 61 s rounds up to 2 minutes, giving "00:02"; 59 min 30 s rounds up to 60
        // minutes, giving "01:00".
        var totalMinutes = (long)Math.Ceiling(remaining.TotalSeconds / 60.0);
        var hours = totalMinutes / 60;
        var minutes = totalMinutes % 60;
        return $"{hours:D2}:{minutes:D2}";
    }

    /// <summary>
    /// Returns the live remaining row text (<c>Tray.Countdown</c>) when an
    /// active timer is present, otherwise <c>null</c>.
    /// </summary>
    public static string ResolveMenuCountdownText(RuntimeState state, DateTimeOffset now)
    {
        // Returns null both with no deadline and with an elapsed deadline, so callers can't tell
        // the two cases apart.
        if (state.TimerDeadlineUtc is not { } deadline)
        {
            return null;
        }

        var remaining = deadline - now;
        if (remaining <= TimeSpan.Zero)
        {
            return null;
        }

        return string.Format(AppResources.Get("Tray.Countdown"), FormatRemainingCeiling(remaining));
    }

    /// <summary>
    /// Returns the tooltip text for the given state at the supplied
    /// <paramref name="now"/> timestamp, truncated to <see cref="MaxTooltipLength"/>.
    /// </summary>
    /// <remarks>
    /// Tooltip text uses an HH:mm display (not HH:mm:ss).
    /// </remarks>
    public static string ResolveTooltip(RuntimeState state, DateTimeOffset now)
    {
        string tooltip;
        if (state.TimerDeadlineUtc is { } deadline)
        {
            var remaining = deadline - now;
            // A future deadline replaces the base text whatever the health is, so an error state
            // with a running timer shows the countdown. An elapsed deadline falls back to the base
            // text.
            tooltip = remaining > TimeSpan.Zero
                ? string.Format(AppResources.Get("Tooltip.Countdown"), FormatRemainingMinutesCeiling(remaining))
                : ResolveBaseTooltip(state);
        }
        else
        {
            tooltip = ResolveBaseTooltip(state);
        }

        if (tooltip.Length > MaxTooltipLength)
        {
            // The cut counts UTF-16 code units, so it can split a surrogate pair.
            tooltip = tooltip[..MaxTooltipLength];
        }

        return tooltip;
    }
}
