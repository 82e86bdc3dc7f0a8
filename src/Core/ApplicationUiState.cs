/*
 * Holds the latest UI snapshot (anti-sleep runtime state, scheduled PC action and preference)
 * under a lock and raises StateChanged whenever a new snapshot is published.
 */
using AlwaysAwake.App.Domain;

namespace AlwaysAwake.App.Core;

public sealed record ApplicationUiSnapshot(
	RuntimeState AntiSleepRuntimeState,
	ScheduledPcActionSnapshot ScheduledPcAction,
	ScheduledPcActionPreferenceSnapshot Preference);

public sealed class ApplicationUiStateStore(ApplicationUiSnapshot initial) : IDisposable
{
	private readonly object _gate = new();
	private bool _disposed;
	private ApplicationUiSnapshot _current = initial;

	public event EventHandler<ApplicationUiSnapshot>? StateChanged;

	public ApplicationUiSnapshot Current
	{
		get
		{
			lock (_gate)
			{
				ThrowIfDisposed();
				return _current;
			}
		}
	}

	public void Publish(ApplicationUiSnapshot snapshot)
	{
		EventHandler<ApplicationUiSnapshot>? handler;
		lock (_gate)
		{
			// Publishes after Dispose are dropped silently, while reading Current after Dispose
			// throws.
			if (_disposed)
			{
				return;
			}

			_current = snapshot;
			handler = StateChanged;
		}

		// The handler runs outside the lock so subscribers can read Current or publish without
		// holding the gate. A handler copied just before Dispose can still fire once.
		handler?.Invoke(this, snapshot);
	}

	public void Dispose()
	{
		lock (_gate)
		{
			if (_disposed)
			{
				return;
			}

			_disposed = true;
			StateChanged = null;
		}
	}

	private void ThrowIfDisposed()
	{
		ObjectDisposedException.ThrowIf(_disposed, this);
	}
}
