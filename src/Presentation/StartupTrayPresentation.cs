/*
 * Helpers for startup: PublishPostMutationSnapshot publishes the orchestrator's initial snapshot
 * to the UI store, and AttachTrayPresenter initializes the tray presenter before its Render method
 * is registered with the render coordinator.
 */
using AlwaysAwake.App.Core;
using AlwaysAwake.App.Presentation.Tray;

namespace AlwaysAwake.App.Presentation
{
    /// <summary>
    /// Startup presentation choreography: initial snapshot, subscription ordering, and tray UI bootstrap.
    /// </summary>
    internal static class StartupTrayPresentation
    {
        public static void PublishPostMutationSnapshot(
            ApplicationOrchestrator orchestrator,
            ApplicationUiStateStore uiStore)
        {
            uiStore.Publish(orchestrator.BuildInitialSnapshot());
        }

        public static void AttachTrayPresenter(TrayPresenter presenter, TrayRenderCoordinator renderCoordinator)
        {
            // Initialization comes first so the first render reaches a presenter that is ready.
            presenter.Initialize();
            renderCoordinator.AttachRenderer(presenter.Render);
        }
    }
}
