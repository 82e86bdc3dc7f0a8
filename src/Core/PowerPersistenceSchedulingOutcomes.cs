/*
 * Small fixed-numbered outcome enums for system requests, privilege enabling and restoring,
 * preference reads and mutation state, and scheduled PC action transitions.
 */
namespace AlwaysAwake.App.Core;

public enum RequestOutcome
{
    Accepted = 0,
    Rejected = 1,
    NotAttempted = 2,
}

public enum PrivilegeEnableOutcome
{
    Succeeded = 0,
    Failed = 1,
}

public enum PrivilegeRestoreOutcome
{
    Succeeded = 0,
    Failed = 1,
    NotAttempted = 2,
}

public enum PreferenceMutationState
{
    Idle = 0,
    PendingWrite = 1,
}

public enum PreferenceReadOutcome
{
    Ok = 0,
    ReadError = 1,
}

/// <summary>
/// Each value names what caused a scheduled PC action's state to change; UserArm is 0.
/// </summary>
public enum ScheduledPcActionTransitionSource
{
    UserArm = 0,
    UserReplace = 1,
    UserCancel = 2,
    AutomaticDue = 3,
    ManualExecute = 4,
    MissedDismiss = 5,
    ErrorDismiss = 6,
    SystemRequestResult = 7,
    AntiSleepInvalidated = 8,
    LanguageRestartRestore = 9,
    LanguageRestartReservationReleased = 10,
    ResumeEvaluation = 11,
}
