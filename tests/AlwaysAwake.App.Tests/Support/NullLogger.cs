/*
 * DispatchProxy generates the logger at runtime, and Invoke returns null for every method, so all
 * logging does nothing.
 */
using System.Reflection;
using AlwaysAwake.App.Infrastructure.Logging;

namespace AlwaysAwake.App.Tests.Support;

/// <summary>An <see cref="ILocalLogger"/> that drops every entry.</summary>
public class NullLogger : DispatchProxy
{
    public static ILocalLogger Instance { get; } = Create<ILocalLogger, NullLogger>();

    protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) => null;
}
