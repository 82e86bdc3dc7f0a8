/*
 * Carries the outcome of a controller operation: Ok has Succeeded true and FailureKind None, while
 * Fail has Succeeded false and the given kind. A default struct has Succeeded false.
 */
namespace AlwaysAwake.App.Core;

public readonly struct AppControllerOperationResult
{
    /// <summary>
    /// Private, so only Ok and Fail build values.
    /// </summary>
    private AppControllerOperationResult(bool succeeded, AppControllerFailureKind failureKind)
    {
        Succeeded = succeeded;
        FailureKind = failureKind;
    }

    public bool Succeeded { get; }

    public AppControllerFailureKind FailureKind { get; }

    public static AppControllerOperationResult Ok()
    {
        return new AppControllerOperationResult(true, AppControllerFailureKind.None);
    }

    public static AppControllerOperationResult Fail(AppControllerFailureKind failureKind)
    {
        return new AppControllerOperationResult(false, failureKind);
    }
}
