using AlwaysAwake.App.Infrastructure.Startup;
using Xunit;

namespace AlwaysAwake.App.Tests.Startup;

public sealed class InstallerExitSignalTests
{
    // The wait runs on another thread: the mutex is re-entrant for the thread that holds the guard.
    private static bool WaitElsewhere(TimeSpan timeout)
    {
        var exited = false;
        var thread = new Thread(() => exited = InstallerExitSignal.WaitForInstanceExit(timeout));
        thread.Start();
        thread.Join();
        return exited;
    }

    [Fact]
    public void InstallerWait_IsTrueOnlyWhenARunningInstanceLetsGo()
    {
        var noneRunning = WaitElsewhere(TimeSpan.FromMilliseconds(50));
        var guard = SingleInstanceGuard.CreateProduction();
        // The installer opens the guard while the instance still runs; this handle stands for that.
        using var openedWhileRunning = Mutex.OpenExisting(SingleInstanceGuard.MutexName);
        var stillRunning = WaitElsewhere(TimeSpan.FromMilliseconds(50));
        guard.Dispose();
        var exited = WaitElsewhere(TimeSpan.FromSeconds(5));

        Assert.False(noneRunning);
        Assert.True(guard.IsFirstInstance);
        Assert.False(stillRunning);
        Assert.True(exited);
    }
}
