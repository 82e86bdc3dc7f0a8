/*
 * Stores the scheduled PC action warning flag as a Volatile-accessed int (1 on, 0 off), starting
 * enabled.
 */
namespace AlwaysAwake.App.Presentation.Settings;

public sealed class CommittedSettingsPreferencesCache
{
    private int _showScheduledPcActionWarning = 1;

    public bool ShowScheduledPcActionWarning => Volatile.Read(ref _showScheduledPcActionWarning) != 0;

    public void UpdateShowScheduledPcActionWarning(bool enabled)
    {
        Volatile.Write(ref _showScheduledPcActionWarning, enabled ? 1 : 0);
    }
}
