/*
 * Fixed-numbered enums naming application side-effect kinds and confirmation-dialog kinds; the
 * explicit numbers keep each value stable if members are reordered.
 */
namespace AlwaysAwake.App.Core;

public enum ApplicationEffectKind
{
    UiSnapshotPublish = 0,
    ActiveSnapshotPersistence = 1,
    DiagnosticLog = 2,
    WarningBalloon = 3,
    FatalExit = 4,
    ConfirmDialogRequest = 5,
}

public enum ConfirmDialogKind
{
    ReplaceArmed = 0,
    IndependentAntiSleepOff = 1,
    LinkedDisableAntiSleep = 2,
    LinkedCancelTimer = 3,
    LinkedUntilManualOff = 4,
    LinkedTimerShift = 5,
    ExitWithArmed = 6,
    MissedExecute = 7,
    MissedDismiss = 8,
    ErrorDismiss = 9,
}
