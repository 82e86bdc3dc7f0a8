using AlwaysAwake.App.Domain;

namespace AlwaysAwake.App.Infrastructure.SystemAction;

/// <summary>
/// Named constants for advapi32.dll and kernel32.dll privilege, token, shutdown, and
/// reason-code values used by InitiateShutdownSystemActionAdapter. Source:
/// Windows SDK winbase.h, winnt.h.
/// </summary>
internal static class ShutdownNativeConstants
{
    // Token privilege constants (winnt.h / processthreadsapi.h)
    internal const uint TokenAdjustPrivileges = 0x0000_0020;
    internal const uint TokenQuery = 0x0000_0008;

    // Privilege attributes
    internal const int ErrorNotAllAssigned = 1300;
    internal const uint SePrivilegeEnabled = 0x0000_0002;

    // InitiateShutdown flags
    internal const uint ShutdownForceOthers = 0x0000_0001;
    internal const uint ShutdownForceSelf = 0x0000_0002;
    internal const uint ShutdownHybrid = 0x0000_0200;
    internal const uint ShutdownPoweroff = 0x0000_0008;
    internal const uint ShutdownRestart = 0x0000_0004;

    // Shutdown reason codes
    internal const uint ShtdnReasonMajorOther = 0x00000000;
    internal const uint ShtdnReasonMinorOther = 0x00000000;
    internal const uint ShtdnReasonFlagPlanned = unchecked(0x80000000u);

    // Privilege name
    internal const string SeShutdownPrivilegeName = "SeShutdownPrivilege";

    /// <summary>
    /// Maps a <see cref="ScheduledPcActionType"/> to the correct InitiateShutdownW flag set.
    /// </summary>
    internal static uint ResolveShutdownFlags(ScheduledPcActionType actionType)
    {
        // Every type other than Restart, including values added later, falls through to power-off.
        // ShutdownForceSelf closes this session's apps without waiting for them.
        return actionType switch
        {
            ScheduledPcActionType.Restart =>
                ShutdownForceSelf | ShutdownRestart,
            _ =>
                ShutdownForceSelf | ShutdownHybrid | ShutdownPoweroff
        };
    }

    /// <summary>
    /// The Planned (maintenance planned) shutdown reason: Other | Planned.
    /// </summary>
    internal static uint PlannedShutdownReason =>
        ShtdnReasonFlagPlanned;
}
