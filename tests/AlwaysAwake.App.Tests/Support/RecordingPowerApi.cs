/*
 * Counts created and closed handles, keeps the set of request types currently held, and captures
 * the reason text read from the native string pointer. FailSet makes SetRequest fail for one
 * request type and sets the last P/Invoke error to the chosen Win32 code, so code reading the last
 * error sees it.
 */
using System.Runtime.InteropServices;
using AlwaysAwake.App.Infrastructure.Power;

namespace AlwaysAwake.App.Tests.Support;

/// <summary>Double of the Windows kernel's power requests: records what is held and closed.</summary>
public sealed class RecordingPowerApi : INativePowerApi
{
    public HashSet<PowerRequestType> Held { get; } = [];
    public int Created { get; private set; }
    public int Closed { get; private set; }
    public string? LastReason { get; private set; }
    public (PowerRequestType Type, int Win32Error)? FailSet { get; set; }

    public SafePowerRequestHandle CreatePowerRequest(ref ReasonContext reasonContext)
    {
        Created++;
        LastReason = Marshal.PtrToStringUni(reasonContext.SimpleReasonString);
        // Handle values start at 101 and differ for each request.
        return new SafePowerRequestHandle(100 + Created, this);
    }

    public bool SetRequest(SafePowerRequestHandle handle, PowerRequestType requestType)
    {
        if (FailSet is { } fail && fail.Type == requestType)
        {
            Marshal.SetLastPInvokeError(fail.Win32Error);
            return false;
        }

        // Held is a set, so setting the same type twice holds it once; ClearRequest removes it
        // whatever handle is passed.
        Held.Add(requestType);
        return true;
    }

    public bool ClearRequest(SafePowerRequestHandle handle, PowerRequestType requestType) => Held.Remove(requestType);

    public bool CloseHandle(nint handle)
    {
        Closed++;
        return true;
    }
}
