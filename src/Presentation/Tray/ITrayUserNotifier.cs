/*
 * Shows a user-facing error for a given controller failure kind.
 */
using AlwaysAwake.App.Core;

namespace AlwaysAwake.App.Presentation.Tray;

public interface ITrayUserNotifier
{
    void ShowTimerError(AppControllerFailureKind failureKind);
}
