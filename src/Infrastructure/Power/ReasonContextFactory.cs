using System.Runtime.InteropServices;

namespace AlwaysAwake.App.Infrastructure.Power;

/// <summary>
/// Builds the reason context passed to PowerCreateRequest. The reason string lives in native
/// memory, so every context created here must be released with <see cref="Free"/>.
/// </summary>
public static class ReasonContextFactory
{
    private const uint PowerRequestContextVersion = 0;
    private const uint PowerRequestContextSimpleString = 0x1;

    public static ReasonContext CreateApplicationReason(string reason) => new()
    {
        Version = PowerRequestContextVersion,
        Flags = PowerRequestContextSimpleString,
        SimpleReasonString = Marshal.StringToHGlobalUni(reason),
    };

    /// <summary>Frees the reason string; a second call does nothing.</summary>
    public static void Free(ref ReasonContext context)
    {
        if (context.SimpleReasonString == nint.Zero)
            return;

        Marshal.FreeHGlobal(context.SimpleReasonString);
        context.SimpleReasonString = nint.Zero;
    }
}
