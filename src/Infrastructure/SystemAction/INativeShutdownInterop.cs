/*
 * Native calls for requesting a shutdown: get the current process token, look up and enable a
 * privilege, restore it, initiate shutdown, and close handles.
 */
namespace AlwaysAwake.App.Infrastructure.SystemAction;

public interface INativeShutdownInterop
{
    nint GetCurrentProcess();

    bool OpenProcessToken(nint processHandle, uint desiredAccess, out nint tokenHandle);

    bool LookupPrivilegeValueW(string? systemName, string privilegeName, ref NativeLuid luid);

    /// <summary>
    /// Returns the previous privilege state and the last error captured right after the call, since
    /// later native calls would overwrite it.
    /// </summary>
    bool AdjustTokenPrivilegesEnable(
        nint tokenHandle,
        ref TokenPrivileges newState,
        uint bufferLength,
        out TokenPrivileges previousState,
        out uint returnLength,
        out int capturedLastError);

    bool AdjustTokenPrivilegesRestore(nint tokenHandle, ref TokenPrivileges restoredState);

    uint InitiateShutdownW(string? machineName, string? message, uint gracePeriod, uint shutdownFlags, uint reason);

    void CloseHandle(nint handle);
}

public struct NativeLuid
{
    public uint LowPart;
    public int HighPart;
}

/// <summary>
/// Holds a single LUID and attributes pair inline, so it describes at most one privilege.
/// </summary>
public struct TokenPrivileges
{
    public uint PrivilegeCount;
    public NativeLuid Luid;
    public uint Attributes;
}
