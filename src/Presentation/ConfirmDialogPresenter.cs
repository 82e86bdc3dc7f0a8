/*
 * Shows the confirmation dialog for a confirm-dialog effect and reports the user's answer back to
 * the orchestrator. Linked timer-shift requests open a LinkedTimerShiftDialog, whose Yes and No
 * are both passed on. All other kinds use a yes/no/cancel message box where only Yes confirms. Any
 * other outcome clears the orchestrator's pending confirmation.
 */
using System.Windows;
using AlwaysAwake.App.Core;
using AlwaysAwake.App.Domain;
using AlwaysAwake.App.Infrastructure.Localization;

namespace AlwaysAwake.App.Presentation;

public sealed class ConfirmDialogPresenter
{
    private readonly ApplicationOrchestrator _orchestrator;
    /// <summary>
    /// Static, so the one-linked-dialog-at-a-time rule holds across every presenter instance.
    /// </summary>
    private static readonly object LinkedDialogGate = new();
    private static bool LinkedDialogOpen;

    public ConfirmDialogPresenter(ApplicationOrchestrator orchestrator)
    {
        _orchestrator = orchestrator;
    }

    public void Handle(ApplicationEffect effect)
    {
        if (effect.Kind != ApplicationEffectKind.ConfirmDialogRequest ||
            effect.ConfirmRequest is not { } request)
        {
            return;
        }

        if (request.Kind == ConfirmDialogKind.LinkedTimerShift)
        {
            HandleLinkedTimerShift(request);
            return;
        }

        // No, Cancel and closing the box all fall through to ClearPendingConfirmation; only Yes
        // confirms, keyed by the request's ConfirmationId.
        var result = MessageBox.Show(
            ConfirmDialogMessageFormatter.Format(request),
            AppResources.Get("Product.Name"),
            MessageBoxButton.YesNoCancel,
            MessageBoxImage.Question);

        if (result == MessageBoxResult.Yes)
        {
            _orchestrator.ConfirmPendingCommand(true, request.ConfirmationId);
            return;
        }

        _orchestrator.ClearPendingConfirmation();
    }

    private void HandleLinkedTimerShift(ConfirmDialogRequest request)
    {
        // A linked request that arrives while a linked dialog is open is dropped without any call
        // to the orchestrator.
        lock (LinkedDialogGate)
        {
            if (LinkedDialogOpen)
            {
                return;
            }

            LinkedDialogOpen = true;
        }

        try
        {
            var message = ConfirmDialogMessageFormatter.Format(request);
            // A null ActionType becomes the enum's default value.
            var linked = new LinkedTimerShiftDialog(message, request.ActionType.GetValueOrDefault())
            {
                Owner = ResolveOwner()
            };

            linked.ShowDialog();

            switch (linked.Result)
            {
                case LinkedTimerShiftDialogResult.Yes:
                    _orchestrator.ConfirmLinkedTimerShift(true, request.ConfirmationId);
                    break;
                case LinkedTimerShiftDialogResult.No:
                    _orchestrator.ConfirmLinkedTimerShift(false, request.ConfirmationId);
                    break;
                default:
                    _orchestrator.ClearPendingConfirmation();
                    break;
            }
        }
        finally
        {
            // Runs even if formatting or the dialog throws, so the gate reopens for later
            // requests.
            lock (LinkedDialogGate)
            {
                LinkedDialogOpen = false;
            }
        }
    }

    private static Window? ResolveOwner()
    {
        var owner = System.Windows.Application.Current?.MainWindow;
        // A main window that is not loaded is not used as owner; the dialog is then shown without
        // one.
        return owner is { IsLoaded: true } ? owner : null;
    }
}
