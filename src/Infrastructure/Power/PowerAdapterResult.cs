using AlwaysAwake.App.Domain;

namespace AlwaysAwake.App.Infrastructure.Power;

/// <summary>
/// Outcome of one adapter call. IsStateKnown is false when a failure left the native requests in a
/// state that cannot be trusted.
/// </summary>
public sealed record PowerAdapterResult(
    bool Success,
    RuntimeMode ActualMode,
    int Win32ErrorCode,
    string? FailedOperation,
    bool IsStateKnown)
{
    public static PowerAdapterResult Succeeded(RuntimeMode actualMode) =>
        new(true, actualMode, 0, null, true);

    public static PowerAdapterResult Failed(RuntimeMode actualMode, int win32ErrorCode, string? failedOperation, bool isFallbackAttempt) =>
        new(false, actualMode, win32ErrorCode, failedOperation, isFallbackAttempt);
}
