/*
 * Each relay test gets a real RelayServer on a free loopback port, with its own temporary folder.
 * The server is started in InitializeAsync before the test and torn down in DisposeAsync. Clients
 * built here point their settings at that port. Everything registered through Own is disposed
 * before the server, and the folder is deleted last.
 */
using System.Security.Cryptography;
using RemoteDesk.App;
using RemoteDesk.App.Net;
using RemoteDesk.Server;
using Xunit;

namespace RemoteDesk.Tests;

/// <summary>Sunucunun yerine geçen RelayServer 127.0.0.1'de boş bir portta; istemciler geçici klasörlerde.</summary>
public abstract class RelayTestBase : IAsyncLifetime
{
    protected readonly string _dir = Directory.CreateTempSubdirectory("rd-relay-").FullName;
    /// <summary>
    /// Background tasks started from event handlers can call Own at the same time as the test, so
    /// every access takes the lock.
    /// </summary>
    protected readonly List<IDisposable> _owned = [];
    protected RelayServer _server = null!;

    /// <summary>
    /// Port 0 lets the operating system pick a free port; the chosen one is read back from Port.
    /// </summary>
    public async Task InitializeAsync() => _server = await RelayServer.StartAsync(0, Path.Combine(_dir, "server"));

    public Task DisposeAsync()
    {
        lock (_owned) foreach (var item in _owned) item.Dispose();
        _server.Dispose();
        // An IOException during deletion is swallowed so that cleanup never fails a test.
        try { Directory.Delete(_dir, true); } catch (IOException) { }
        return Task.CompletedTask;
    }

    protected AppSettings Settings(string name)
    {
        var settings = AppSettings.LoadFromFolder(Path.Combine(_dir, name), "test");
        settings.ServerPort = _server.Port;
        return settings;
    }

    protected static async Task Until(Func<bool> condition)
    {
        // Polls every 50 ms for at most 200 tries, about 10 seconds, then asserts once more so a
        // timeout fails the test.
        for (var i = 0; i < 200 && !condition(); i++) await Task.Delay(50);
        Assert.True(condition());
    }

    protected void Own(IDisposable item)
    {
        lock (_owned) _owned.Add(item);
    }

    protected async Task<(ServerConnection Server, AppSettings Settings, ECDsa Key)> OnlineAsync(string name, ECDsa? key = null)
    {
        // A fresh P-256 key means a new identity; passing an existing key reconnects as the same
        // client.
        key ??= ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var settings = Settings(name);
        var server = new ServerConnection(settings, key);
        Own(server);
        server.Start();
        await Until(() => server.IsOnline);
        return (server, settings, key);
    }
}
