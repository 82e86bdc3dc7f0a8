using AlwaysAwake.LicenseServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Time.Testing;

namespace AlwaysAwake.App.Tests.Support;

/// <summary>The licence server stand-in, started in-process on a free loopback port.</summary>
public sealed class StandInServer : IAsyncDisposable
{
    private readonly WebApplication _app;

    private StandInServer(WebApplication app, FakeTimeProvider time)
    {
        _app = app;
        Time = time;
    }

    public FakeTimeProvider Time { get; }

    /// <summary>
    /// Urls holds the port actually bound once started. The trailing slash keeps relative request
    /// paths under the base.
    /// </summary>
    public Uri BaseAddress => new(_app.Urls.First() + "/");

    public static async Task<StandInServer> StartAsync()
    {
        // The server gets its own fake clock so tests can move server time independently.
        var time = new FakeTimeProvider(new DateTimeOffset(2026, 12, 1, 9, 0, 0, TimeSpan.Zero));
        // Port 0 lets the OS choose a free port, and the Warning level keeps test output quiet.
        var app = LicenseServerStandIn.Build(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"], time);
        await app.StartAsync();
        return new StandInServer(app, time);
    }

    public ValueTask DisposeAsync() => _app.DisposeAsync();
}
