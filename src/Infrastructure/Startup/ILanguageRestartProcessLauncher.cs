/*
 * Tries to launch a process for a restart id, reporting success and a possibly null process id.
 */
namespace AlwaysAwake.App.Infrastructure.Startup;

public interface ILanguageRestartProcessLauncher
{
    bool TryLaunch(Guid restartId, out int? processId);
}
