using AlwaysAwake.App.Infrastructure.Logging;

namespace AlwaysAwake.App.Infrastructure.Startup;

/// <summary>
/// Limits log noise for the settings window's autostart reads: a read error or a conflict is logged
/// once, and again only after the state has changed in between.
/// </summary>
public sealed class AutostartDiagnosticLogState
{
    private AutostartActualState? _lastState;
    private string? _lastConflictValue;

    internal void Observe(ILocalLogger logger, AutostartSnapshot snapshot)
    {
        var repeated = _lastState == snapshot.ActualState && _lastConflictValue == snapshot.SanitizedConflictValue;
        _lastState = snapshot.ActualState;
        _lastConflictValue = snapshot.SanitizedConflictValue;
        if (repeated)
            return;

        if (snapshot.ActualState == AutostartActualState.ReadError)
            logger.LogAutostartReadFailed();
        else if (snapshot.ActualState == AutostartActualState.Conflict)
            logger.LogAutostartConflictDetected(snapshot.SanitizedConflictValue ?? "<none>");
    }
}
