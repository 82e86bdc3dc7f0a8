/*
 * Appends each token and shutdown call to Calls, so tests can assert which calls happened and in
 * what order. The privilege LUID low part is fixed at 19 and the token at 77, so entries read as
 * Enable:19:<attributes> and CloseHandle:77. Setting OpenTokenError makes OpenProcessToken fail
 * with that last error and a zero handle. InitiateShutdownW returns ShutdownResult unchanged and
 * keeps the flags it was given.
 */
using System.Runtime.InteropServices;
using AlwaysAwake.App.Infrastructure.SystemAction;

namespace AlwaysAwake.App.Tests.Support;

/// <summary>Double of the Windows token and shutdown calls: records them in order.</summary>
public sealed class RecordingShutdownInterop : INativeShutdownInterop
{
    public List<string> Calls { get; } = [];
    public uint? ShutdownFlags { get; private set; }
    public uint ShutdownResult { get; set; }
    public int? OpenTokenError { get; set; }

    /// <summary>
    /// -1 is the pseudo-handle Windows uses for the current process.
    /// </summary>
    public nint GetCurrentProcess() => -1;

    public bool OpenProcessToken(nint processHandle, uint desiredAccess, out nint tokenHandle)
    {
        Calls.Add("OpenProcessToken");
        tokenHandle = OpenTokenError is null ? 77 : 0;
        if (OpenTokenError is { } error)
            Marshal.SetLastPInvokeError(error);
        return OpenTokenError is null;
    }

    public bool LookupPrivilegeValueW(string? systemName, string privilegeName, ref NativeLuid luid)
    {
        Calls.Add("Lookup:" + privilegeName);
        luid.LowPart = 19;
        return true;
    }

    public bool AdjustTokenPrivilegesEnable(nint tokenHandle, ref TokenPrivileges newState, uint bufferLength,
        out TokenPrivileges previousState, out uint returnLength, out int capturedLastError)
    {
        Calls.Add($"Enable:{newState.Luid.LowPart}:{newState.Attributes}");
        // Reports the privilege's previous state as the requested one with Attributes 0, that is,
        // not enabled before the adjustment.
        previousState = newState with { Attributes = 0 };
        returnLength = bufferLength;
        capturedLastError = 0;
        return true;
    }

    public bool AdjustTokenPrivilegesRestore(nint tokenHandle, ref TokenPrivileges restoredState)
    {
        Calls.Add($"Restore:{restoredState.Attributes}");
        return true;
    }

    public uint InitiateShutdownW(string? machineName, string? message, uint gracePeriod, uint shutdownFlags, uint reason)
    {
        Calls.Add("InitiateShutdownW");
        ShutdownFlags = shutdownFlags;
        return ShutdownResult;
    }

    public void CloseHandle(nint handle) => Calls.Add($"CloseHandle:{handle}");
}
