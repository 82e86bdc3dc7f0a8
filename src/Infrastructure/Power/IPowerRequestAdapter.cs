/*
 * Applies or force-reapplies a runtime mode as power requests, cleans them up, and is disposable.
 */
using System;
using AlwaysAwake.App.Domain;

namespace AlwaysAwake.App.Infrastructure.Power;

public interface IPowerRequestAdapter : IDisposable
{
    PowerAdapterResult ApplyTargetMode(RuntimeMode targetMode);
    PowerAdapterResult ForceReapply(RuntimeMode targetMode);
    PowerAdapterResult Cleanup();
}
