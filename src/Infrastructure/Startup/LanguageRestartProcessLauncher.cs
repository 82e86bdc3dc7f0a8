using System.Diagnostics;

namespace AlwaysAwake.App.Infrastructure.Startup;

/// <summary>Starts this executable again with the language-restart argument and the restart id.</summary>
public sealed class LanguageRestartProcessLauncher : ILanguageRestartProcessLauncher
{
    public bool TryLaunch(Guid restartId, out int? processId)
    {
        processId = null;
        if (Environment.ProcessPath is not { } executable)
            return false;

        try
        {
            var startInfo = new ProcessStartInfo(executable) { UseShellExecute = false };
            startInfo.ArgumentList.Add(StartupIntentParser.LanguageRestartArgument);
            startInfo.ArgumentList.Add(restartId.ToString("N"));
            using var process = Process.Start(startInfo);
            processId = process?.Id;
            return process is not null;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
