/*
 * Maps each effect kind to the queue rules it follows: replaced by a newer copy, priority that
 * purges cancelable work, ordering by mutation number, or running on the UI thread. Each predicate
 * matches only the kinds it names.
 */
namespace AlwaysAwake.App.Core;

public static class ApplicationEffectPolicy
{
    /// <summary>
    /// Only UI snapshot publishes coalesce, so a newer publish overwrites one that is still waiting
    /// to run.
    /// </summary>
    public static bool IsLatestOnlyCoalesceAllowed(ApplicationEffectKind kind) =>
        kind == ApplicationEffectKind.UiSnapshotPublish;

    public static bool IsAppendOnly(ApplicationEffectKind kind) =>
        kind == ApplicationEffectKind.DiagnosticLog;

    public static bool IsPriority(ApplicationEffectKind kind) =>
        kind == ApplicationEffectKind.FatalExit;

    public static bool IsConditional(ApplicationEffectKind kind) =>
        kind == ApplicationEffectKind.WarningBalloon;

    public static bool IsSequenced(ApplicationEffectKind kind) =>
        kind == ApplicationEffectKind.ActiveSnapshotPersistence;

    public static bool IsUiThreadEffect(ApplicationEffectKind kind) =>
        kind is ApplicationEffectKind.UiSnapshotPublish
            or ApplicationEffectKind.WarningBalloon
            or ApplicationEffectKind.ConfirmDialogRequest;

    /// <summary>
    /// The queue also uses this set, along with append-only logs, to decide what a fatal exit
    /// removes from pending work.
    /// </summary>
    public static bool CanCancelOnDispose(ApplicationEffectKind kind) =>
        kind is ApplicationEffectKind.UiSnapshotPublish
            or ApplicationEffectKind.WarningBalloon
            or ApplicationEffectKind.ConfirmDialogRequest;

    public static bool MustDrainOnShutdown(ApplicationEffectKind kind) =>
        kind is ApplicationEffectKind.DiagnosticLog
            or ApplicationEffectKind.ActiveSnapshotPersistence
            or ApplicationEffectKind.FatalExit;
}
