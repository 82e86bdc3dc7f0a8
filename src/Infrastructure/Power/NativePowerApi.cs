using System.Runtime.InteropServices;

namespace AlwaysAwake.App.Infrastructure.Power;

/// <summary>
/// Production native implementation over the kernel32 power request API. Every import sets
/// SetLastError, so <see cref="GetLastError"/> reads the failing call's code.
/// </summary>
public sealed class NativePowerApi : INativePowerApi
{
    /// <summary>
    /// Shared stateless instance; the adapter uses it when no native API is injected.
    /// </summary>
    public static NativePowerApi Instance { get; } = new();

    /// <summary>Win32 error code of the last failed native call on this thread.</summary>
    public static int GetLastError() => Marshal.GetLastPInvokeError();

    /// <inheritdoc />
    public SafePowerRequestHandle CreatePowerRequest(ref ReasonContext reasonContext)
    {
        // PowerCreateRequest returns INVALID_HANDLE_VALUE on failure, which the safe handle
        // reports as invalid.
        return new SafePowerRequestHandle(PowerCreateRequestNative(ref reasonContext), this);
    }

    /// <inheritdoc />
    public bool SetRequest(SafePowerRequestHandle handle, PowerRequestType requestType) =>
        PowerSetRequestNative(handle, requestType);

    /// <inheritdoc />
    public bool ClearRequest(SafePowerRequestHandle handle, PowerRequestType requestType) =>
        PowerClearRequestNative(handle, requestType);

    /// <inheritdoc />
    public bool CloseHandle(nint handle) => CloseHandleNative(handle);

    [DllImport("kernel32.dll", EntryPoint = "PowerCreateRequest", SetLastError = true)]
    private static extern nint PowerCreateRequestNative(ref ReasonContext context);

    [DllImport("kernel32.dll", EntryPoint = "PowerSetRequest", SetLastError = true)]
    private static extern bool PowerSetRequestNative(SafePowerRequestHandle powerRequest, PowerRequestType requestType);

    [DllImport("kernel32.dll", EntryPoint = "PowerClearRequest", SetLastError = true)]
    private static extern bool PowerClearRequestNative(SafePowerRequestHandle powerRequest, PowerRequestType requestType);

    [DllImport("kernel32.dll", EntryPoint = "CloseHandle", SetLastError = true)]
    private static extern bool CloseHandleNative(nint handle);
}
