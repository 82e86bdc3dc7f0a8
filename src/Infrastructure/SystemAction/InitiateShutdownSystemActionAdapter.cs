/*
 * Requests a restart or power-off by enabling the shutdown privilege on the process token, calling
 * InitiateShutdownW once with no grace period, then returning the privilege to its previous state.
 * Each failing step maps to a SystemActionRequestResult naming the operation and its error code,
 * and enable failures return before any shutdown is attempted. Nested finally blocks fix the
 * order: the privilege restore runs after the shutdown request whatever it returns, and the token
 * handle is closed last on every path that opened it.
 */
using System.Runtime.InteropServices;
using AlwaysAwake.App.Core;
using AlwaysAwake.App.Domain;
using AlwaysAwake.App.Infrastructure.Logging;

namespace AlwaysAwake.App.Infrastructure.SystemAction;

/// <summary>
/// Immediate SYSTEM action adapter using InitiateShutdownW with the Planned (maintenance planned)
/// reason. Temporarily enables SeShutdownPrivilege on the current process token, invokes
/// InitiateShutdownW once, then restores the original privilege state via finally so the
/// steady-state process does not retain enabled shutdown privileges.
/// </summary>
public sealed class InitiateShutdownSystemActionAdapter : ISystemActionAdapter
{
    private readonly INativeShutdownInterop _interop;
    private readonly ILocalLogger? _logger;

    public InitiateShutdownSystemActionAdapter(INativeShutdownInterop? interop = null,
        ILocalLogger? logger = null)
    {
        // A null interop selects the P/Invoke singleton; a substitute can be passed in its place.
        _interop = interop ?? InitiateShutdownNativeInterop.Instance;
        _logger = logger;
    }

    /// <inheritdoc />
    public SystemActionRequestResult Request(ScheduledPcActionType actionType)
    {
        // Resolve the current process handle; guard against native binding failures.
        nint processHandle;
        try
        {
            processHandle = _interop.GetCurrentProcess();
        }
        catch (Exception ex) when (ex is EntryPointNotFoundException or DllNotFoundException
                                       or BadImageFormatException)
        {
            // Only binding exceptions become a failed result here; any other exception propagates
            // to the caller.
            return FailedNativeBinding(ex, "GetCurrentProcess");
        }

        // TOKEN_ADJUST_PRIVILEGES allows the privilege change, and TOKEN_QUERY allows the previous
        // state to be returned for the later restore.
        if (!_interop.OpenProcessToken(processHandle,
                desiredAccess: ShutdownNativeConstants.TokenAdjustPrivileges |
                               ShutdownNativeConstants.TokenQuery,
                out var tokenHandle))
        {
            var error = Marshal.GetLastWin32Error();
            // This returns before the outer try, so CloseHandle is never reached with a token that
            // was not opened.
            return FailedEnable(error, "OpenProcessToken");
        }

        try
        {
            // 1. Look up SeShutdownPrivilege LUID.
            var luid = new NativeLuid();
            if (!_interop.LookupPrivilegeValueW(
                    systemName: null,
                    ShutdownNativeConstants.SeShutdownPrivilegeName,
                    ref luid))
            {
                var error = Marshal.GetLastWin32Error();
                return FailedEnable(error, "LookupPrivilegeValueW");
            }

            // 2. Build the new token privileges state.
            var tokenPrivileges = new TokenPrivileges
            {
                PrivilegeCount = 1,
                Luid = luid,
                Attributes = ShutdownNativeConstants.SePrivilegeEnabled
            };

            // Tells AdjustTokenPrivileges how many bytes previousState can hold, which is one
            // TokenPrivileges struct.
            var bufferLength = (uint)Marshal.SizeOf<TokenPrivileges>();

            // 3. Enable the privilege.
            if (!_interop.AdjustTokenPrivilegesEnable(
                    tokenHandle,
                    ref tokenPrivileges,
                    bufferLength,
                    out var previousState,
                    out _,
                    out var adjustError))
            {
                var error = Marshal.GetLastWin32Error();
                return FailedEnable(error, "AdjustTokenPrivileges");
            }

            // ERROR_NOT_ALL_ASSIGNED = 1300: privilege absent from token.
            if (adjustError == ShutdownNativeConstants.ErrorNotAllAssigned)
            {
                // The native call reported success here, but nothing changed, so the result
                // records the restore as NotAttempted.
                return FailedEnable(ShutdownNativeConstants.ErrorNotAllAssigned, "AdjustTokenPrivileges");
            }

            // 4. Invoke InitiateShutdownW and always restore afterwards.
            var outcome = new SystemActionRequestResult(
                PrivilegeEnableOutcome.Succeeded,
                RequestOutcome.NotAttempted,
                PrivilegeRestoreOutcome.NotAttempted);

            // The outcome starts as NotAttempted so the finally block has a value to fold into; if
            // flag resolution or the request throws, the restore still runs before the exception
            // propagates.
            try
            {
                // Restart maps to force-self plus restart; every other action type maps to
                // force-self, hybrid and power-off.
                var shutdownFlags =
                    ShutdownNativeConstants.ResolveShutdownFlags(actionType);
                var reason = ShutdownNativeConstants.PlannedShutdownReason;

                // A null machine name targets the local computer; a null message with a zero grace
                // period starts the shutdown at once.
                var requestResult = _interop.InitiateShutdownW(
                    machineName: null,
                    message: null,
                    gracePeriod: 0,
                    shutdownFlags,
                    reason);

                // Zero means accepted; any other value is kept as the error code, together with
                // the operation name.
                outcome = requestResult == 0
                    ? new SystemActionRequestResult(
                        PrivilegeEnableOutcome.Succeeded,
                        RequestOutcome.Accepted,
                        PrivilegeRestoreOutcome.NotAttempted)
                    : new SystemActionRequestResult(
                        PrivilegeEnableOutcome.Succeeded,
                        RequestOutcome.Rejected,
                        PrivilegeRestoreOutcome.NotAttempted,
                        (int)requestResult,
                        nameof(INativeShutdownInterop.InitiateShutdownW));
            }
            finally
            {
                // Writes the captured previous state back to the token. A restore failure is
                // recorded in the result and is not thrown.
                var restoreOutcome = RestorePrivilege(tokenHandle, previousState);

                // Fold the restore outcome into the returned result.
                outcome = outcome with { PrivilegeRestore = restoreOutcome };
            }

            return outcome;
        }
        finally
        {
            _interop.CloseHandle(tokenHandle);
        }
    }

    private PrivilegeRestoreOutcome RestorePrivilege(
        nint tokenHandle,
        TokenPrivileges previousState)
    {
        if (!_interop.AdjustTokenPrivilegesRestore(tokenHandle, ref previousState))
        {
            // Restore failure does not replace the request outcome.
            return PrivilegeRestoreOutcome.Failed;
        }

        return PrivilegeRestoreOutcome.Succeeded;
    }

    private SystemActionRequestResult FailedNativeBinding(Exception exception, string operation)
    {
        _logger?.LogSystemActionNativeBindingFailed(
            exception.GetType().Name,
            operation,
            exception.ToString());

        // Uses the exception's HResult as the error code, because a binding failure has no Win32
        // error.
        return FailedEnable(exception.HResult, operation);
    }

    private static SystemActionRequestResult FailedEnable(int error, string operation)
    {
        // The restore is NotAttempted because every caller reaches this before the privilege is
        // enabled or after it was not assigned.
        return new SystemActionRequestResult(
            PrivilegeEnableOutcome.Failed,
            RequestOutcome.NotAttempted,
            PrivilegeRestoreOutcome.NotAttempted,
            error,
            operation);
    }
}
