/*
 * Wraps the native power-request calls: create a request from a reason context passed by ref, set
 * or clear a request type on its handle, and close a raw handle.
 */
namespace AlwaysAwake.App.Infrastructure.Power;

public interface INativePowerApi
{
    SafePowerRequestHandle CreatePowerRequest(ref ReasonContext reasonContext);
    bool SetRequest(SafePowerRequestHandle handle, PowerRequestType requestType);
    bool ClearRequest(SafePowerRequestHandle handle, PowerRequestType requestType);
    bool CloseHandle(nint handle);
}

public enum PowerRequestType : uint
{
    DisplayRequired = 0,
    SystemRequired = 1,
    AwayModeRequired = 2,
    ExecutionRequired = 3
}

/// <summary>
/// A struct's default sequential layout keeps these fields in declared order.
/// </summary>
public struct ReasonContext
{
    public uint Version;
    public uint Flags;
    public nint SimpleReasonString;
}
