/*
 * Holds the outcomes of privilege enable, request and privilege restore; the Win32 error code
 * defaults to 0 and the failed operation to null.
 */
namespace AlwaysAwake.App.Core;

public sealed record SystemActionRequestResult(
    PrivilegeEnableOutcome PrivilegeEnable,
    RequestOutcome Request,
    PrivilegeRestoreOutcome PrivilegeRestore,
    int Win32ErrorCode = 0,
    string? FailedOperation = null);
