namespace AlwaysAwake.App.Infrastructure.Startup;

/// <summary>
/// One running instance per user session, held through a named mutex in the session's namespace.
/// Created and disposed on the UI thread, which owns the mutex.
/// </summary>
public sealed class SingleInstanceGuard : IDisposable
{
    internal const string MutexName = @"Local\AlwaysAwake.SingleInstance";

    private readonly Mutex _mutex;
    private bool _disposed;

    private SingleInstanceGuard(Mutex mutex, bool isFirstInstance)
    {
        _mutex = mutex;
        IsFirstInstance = isFirstInstance;
    }

    public bool IsFirstInstance { get; }

    /// <summary>Checks once, without waiting.</summary>
    public static SingleInstanceGuard CreateProduction() => Create(TimeSpan.Zero);

    /// <summary>Waits up to <paramref name="timeout"/> for the previous instance to let go.</summary>
    public static SingleInstanceGuard CreateProductionWithWait(TimeSpan timeout) => Create(timeout);

    private static SingleInstanceGuard Create(TimeSpan timeout)
    {
        var mutex = new Mutex(initiallyOwned: false, MutexName);
        bool owned;
        try
        {
            owned = mutex.WaitOne(timeout);
        }
        catch (AbandonedMutexException)
        {
            // The previous instance ended without releasing; the mutex is ours now.
            owned = true;
        }

        return new SingleInstanceGuard(mutex, owned);
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;
        if (IsFirstInstance)
            _mutex.ReleaseMutex();
        _mutex.Dispose();
    }
}
