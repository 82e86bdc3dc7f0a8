/*
 * Forwards each shutdown-related operation to its Win32 export through P/Invoke, so the adapter
 * can run against this class or any other INativeShutdownInterop. Enable and restore bind the same
 * AdjustTokenPrivileges export under two signatures: one receives the previous privilege state,
 * the other passes null pointers so nothing is written back. The enable path captures the last
 * Win32 error right after the call, because AdjustTokenPrivileges can return success yet report
 * that the privilege was not assigned.
 */
using System.Runtime.InteropServices;
using AlwaysAwake.App.Core;

namespace AlwaysAwake.App.Infrastructure.SystemAction;

/// <summary>
/// Production native implementation using P/Invoke to advapi32.dll and kernel32.dll.
/// All DllImports keep safe SetLastError where applicable and declare CharSet.Unicode
/// for string parameters.
/// </summary>
internal sealed class InitiateShutdownNativeInterop : INativeShutdownInterop
{
    /// <summary>
    /// Single shared instance, used by the adapter whenever no interop is injected.
    /// </summary>
    public static InitiateShutdownNativeInterop Instance { get; } = new();

    /// <inheritdoc />
    public nint GetCurrentProcess()
    {
        // Returns a pseudo-handle for the calling process, which does not need to be closed.
        return GetCurrentProcessNative();
    }

    /// <inheritdoc />
    public bool OpenProcessToken(nint processHandle, uint desiredAccess, out nint tokenHandle)
    {
        var result = OpenProcessTokenNative(processHandle, desiredAccess, out var handle);
        tokenHandle = handle;
        return result;
    }

    /// <inheritdoc />
    public bool LookupPrivilegeValueW(string systemName, string privilegeName, ref NativeLuid luid)
    {
        return LookupPrivilegeValueWNative(systemName, privilegeName, ref luid);
    }

    /// <inheritdoc />
    public bool AdjustTokenPrivilegesEnable(
        nint tokenHandle,
        ref TokenPrivileges newState,
        uint bufferLength,
        out TokenPrivileges previousState,
        out uint returnLength,
        out int capturedLastError)
    {
        var success = AdjustTokenPrivilegesEnableNative(
            tokenHandle,
            disableAllPrivileges: false,
            ref newState,
            bufferLength,
            out previousState,
            out returnLength);

        // Read immediately after the native call, before other interop can overwrite the thread's
        // last error; the adapter checks it for 1300 even when the call returned true.
        capturedLastError = Marshal.GetLastWin32Error();

        return success;
    }

    /// <inheritdoc />
    public bool AdjustTokenPrivilegesRestore(nint tokenHandle, ref TokenPrivileges restoredState)
    {
        // Pass no previous-state buffer when restoring.
        return AdjustTokenPrivilegesRestoreNative(
            tokenHandle,
            disableAllPrivileges: false,
            ref restoredState,
            bufferLength: 0,
            nint.Zero,
            nint.Zero);
    }

    /// <inheritdoc />
    public uint InitiateShutdownW(string machineName, string message, uint gracePeriod, uint shutdownFlags,
        uint reason)
    {
        return InitiateShutdownWNative(machineName, message, gracePeriod, shutdownFlags, reason);
    }

    /// <inheritdoc />
    public void CloseHandle(nint handle)
    {
        // Zero is skipped, so an unset handle is never passed to CloseHandle; the native Boolean
        // result is discarded.
        if (handle != nint.Zero) CloseHandleNative(handle);
    }

    /// <summary>
    /// No SetLastError, because GetCurrentProcess does not report errors.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "GetCurrentProcess")]
    private static extern nint GetCurrentProcessNative();

    [DllImport("advapi32.dll", EntryPoint = "OpenProcessToken", SetLastError = true)]
    private static extern bool OpenProcessTokenNative(nint processHandle, uint desiredAccess,
        out nint tokenHandle);

    /// <summary>
    /// CharSet.Unicode marshals both strings as UTF-16 for the W export; a null system name looks
    /// up the privilege on the local system.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "LookupPrivilegeValueW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool LookupPrivilegeValueWNative(string? lpSystemName, string? lpName,
        ref NativeLuid lpLuid);

    /// <summary>
    /// The bool return and the disableAllPrivileges parameter marshal as the 4-byte Win32 BOOL by
    /// default.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "AdjustTokenPrivileges", SetLastError = true)]
    private static extern bool AdjustTokenPrivilegesEnableNative(
        nint tokenHandle,
        bool disableAllPrivileges,
        ref TokenPrivileges newState,
        uint bufferLength,
        out TokenPrivileges previousState,
        out uint returnLength);

    /// <summary>
    /// Same export, declared with pointer-sized previous-state and return-length parameters so that
    /// nint.Zero can be passed for both.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "AdjustTokenPrivileges", SetLastError = true)]
    private static extern bool AdjustTokenPrivilegesRestoreNative(
        nint tokenHandle,
        bool disableAllPrivileges,
        ref TokenPrivileges newState,
        uint bufferLength,
        nint previousState,
        nint returnLength);

    /// <summary>
    /// Returns a Win32 error code directly rather than through last error; zero means the request
    /// was accepted.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "InitiateShutdownW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern uint InitiateShutdownWNative(string? lpMachineName, string? lpMessage,
        uint dwGracePeriod, uint dwShutdownFlags, uint dwReason);

    [DllImport("kernel32.dll", EntryPoint = "CloseHandle", SetLastError = true)]
    private static extern bool CloseHandleNative(nint hObject);
}
