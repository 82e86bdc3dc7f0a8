namespace AlwaysAwake.App.Infrastructure.Startup;

/// <summary>
/// Lets the installer ask the running instance to exit: the instance listens on a named event,
/// the installer's call sets it and then waits for the instance's guard to be free.
/// </summary>
public static class InstallerExitSignal
{
    internal const string EventName = @"Local\AlwaysAwake.InstallerExit";

    /// <summary>Created by the running (first) instance.</summary>
    public static EventWaitHandle CreateListener() =>
        new(initialState: false, EventResetMode.AutoReset, EventName);

    /// <summary>False when no instance is listening.</summary>
    public static bool TrySignalExitRequest()
    {
        if (!EventWaitHandle.TryOpenExisting(EventName, out var exitEvent))
            return false;

        using (exitEvent)
        {
            return exitEvent.Set();
        }
    }

    /// <summary>
    /// True once the running instance has let go of the single-instance guard within the timeout;
    /// false when it has not, or when no instance was running.
    /// </summary>
    public static bool WaitForInstanceExit(TimeSpan timeout)
    {
        if (!Mutex.TryOpenExisting(SingleInstanceGuard.MutexName, out var mutex))
            return false;

        using (mutex)
        {
            try
            {
                if (!mutex.WaitOne(timeout))
                    return false;
            }
            catch (AbandonedMutexException)
            {
                // The instance ended without releasing the guard; it has exited all the same.
            }

            mutex.ReleaseMutex();
            return true;
        }
    }
}
