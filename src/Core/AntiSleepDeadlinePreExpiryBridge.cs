/*
 * Forwards pre-expiry checks to a handler that can be attached or detached at any time, with a
 * lock guarding the handler reference and the disposed flag. The reference is read under the lock
 * and invoked outside it, so a handler detached mid-call may still receive that call. Disposal, a
 * missing handler and a throwing handler all report NotClaimed.
 */
namespace AlwaysAwake.App.Core;

public sealed class AntiSleepDeadlinePreExpiryBridge : IAntiSleepDeadlinePreExpiryHandler, IDisposable
{
    private readonly object _gate = new();
    private IAntiSleepDeadlinePreExpiryHandler? _handler;
    private bool _disposed;

    public void Attach(IAntiSleepDeadlinePreExpiryHandler handler)
    {
        lock (_gate)
        {
            // Attach after Dispose is ignored, so disposal stays final.
            if (_disposed)
            {
                return;
            }

            _handler = handler;
        }
    }

    public void Detach()
    {
        lock (_gate)
        {
            _handler = null;
        }
    }

    public AntiSleepDeadlinePreExpiryResult TryHandlePreExpiry(
        DateTimeOffset expectedDeadlineUtc,
        long expectedGeneration)
    {
        IAntiSleepDeadlinePreExpiryHandler? handler;
        lock (_gate)
        {
            if (_disposed)
            {
                return AntiSleepDeadlinePreExpiryResult.NotClaimed;
            }

            handler = _handler;
        }

        if (handler is null)
        {
            return AntiSleepDeadlinePreExpiryResult.NotClaimed;
        }

        try
        {
            // Invoked outside the lock so a slow handler does not block Attach or Detach. Any
            // exception becomes NotClaimed, which lets the caller fall back to its own expiry
            // handling.
            return handler.TryHandlePreExpiry(expectedDeadlineUtc, expectedGeneration);
        }
        catch
        {
            return AntiSleepDeadlinePreExpiryResult.NotClaimed;
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            _handler = null;
            _disposed = true;
        }
    }
}
