using Microsoft.Win32.SafeHandles;

namespace AlwaysAwake.App.Infrastructure.Power;

/// <summary>
/// Power request handle; zero and INVALID_HANDLE_VALUE are invalid. Releasing it closes the
/// handle through the native API that created it.
/// </summary>
public sealed class SafePowerRequestHandle : SafeHandleZeroOrMinusOneIsInvalid
{
    private readonly INativePowerApi _native;

    public SafePowerRequestHandle(nint handle, INativePowerApi native) : base(ownsHandle: true)
    {
        _native = native;
        SetHandle(handle);
    }

    protected override bool ReleaseHandle() => _native.CloseHandle(handle);
}
