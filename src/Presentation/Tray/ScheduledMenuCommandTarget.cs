/*
 * Freezes the action id, generation and expected state from a scheduled-action snapshot so that a
 * later command can be matched to the snapshot it was built from. FromSnapshot returns a target
 * only when the snapshot is in the expected state; FreezeFromScheduled builds the three tray menu
 * targets from one snapshot.
 */
using AlwaysAwake.App.Domain;

namespace AlwaysAwake.App.Presentation.Tray
{
    /// <summary>
    /// Correlation identity for Stretch 2.1 scheduled tray menu command snapshots.
    /// Frozen from <see cref="ScheduledPcActionSnapshot"/> when the context menu opens.
    /// </summary>
    public readonly record struct ScheduledMenuCommandTarget(
        Guid ActionId,
        long Generation,
        ScheduledPcActionState ExpectedState)
    {
        public static ScheduledMenuCommandTarget? FromSnapshot(
            ScheduledPcActionSnapshot snapshot,
            ScheduledPcActionState expectedState)
        {
            // A state mismatch gives null, so a caller cannot build a target for a state the
            // action is not in.
            if (snapshot.State != expectedState)
            {
                return null;
            }

            return new ScheduledMenuCommandTarget(
                snapshot.ActionId,
                snapshot.Generation,
                expectedState);
        }

        public static (
            ScheduledMenuCommandTarget? Arm,
            ScheduledMenuCommandTarget? Dismiss,
            ScheduledMenuCommandTarget? Cancel) FreezeFromScheduled(ScheduledPcActionSnapshot scheduled)
        {
            // Arm is set only for an Armed snapshot and Dismiss only for a Missed one.
            var arm = FromSnapshot(scheduled, ScheduledPcActionState.Armed);
            var dismiss = FromSnapshot(scheduled, ScheduledPcActionState.Missed);
            // Cancel is set for Missed or Error and carries the snapshot's actual state; for
            // example, a Missed snapshot yields Dismiss and Cancel both with ExpectedState Missed,
            // an Error snapshot yields only Cancel, and None yields all three null.
            var cancel = scheduled.State switch
            {
                ScheduledPcActionState.Missed or
                ScheduledPcActionState.Error =>
                    new ScheduledMenuCommandTarget(
                        scheduled.ActionId,
                        scheduled.Generation,
                        scheduled.State),
                _ => (ScheduledMenuCommandTarget?)null,
            };

            return (arm, dismiss, cancel);
        }
    }
}
