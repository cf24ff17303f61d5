/*
 * ViewerConnector is driven against a scripted host on the loopback relay. HostAsync plays the
 * host: on each incoming request it accepts, joins the session channel with the viewer's key,
 * reads the Authenticate packet, then hands the channel and password to the test's callback. All
 * of that runs on a background task, and the base class owns each channel it opens. The tests
 * cover a wrong and then a right password, switching to a direct link mid-stream, and refused or
 * dropped sessions.
 */
using System.Security.Cryptography;
using RemoteDesk.App;
using RemoteDesk.App.Net;
using RemoteDesk.Common.Protocol;
using RemoteDesk.Common.Security;
using RemoteDesk.Server;
using Xunit;

namespace RemoteDesk.Tests;

/// <summary>İzleyicinin bağlanması sunucu yerine geçen RelayServer üzerinden; host tarafını test oynar.</summary>
public sealed class ViewerTests : RelayTestBase
{
    /// <summary>Host, HostEngine gibi isteği kabul edip kanala katılır; şifreyi <paramref name="answer"/> cevaplar.</summary>
    private async Task<(ServerConnection, AppSettings, ECDsa)> HostAsync(Func<SessionChannel, string, Task> answer)
    {
        var (host, settings, key) = await OnlineAsync("host");
        // Task.Run moves the accept, join and reply off the event handler; the task is discarded,
        // so a failure inside it shows up as the viewer side timing out or throwing.
        host.IncomingRequest += (id, _, viewerKey, _, _) => _ = Task.Run(async () =>
        {
            await host.RespondAsync(id, true);
            var channel = await SessionChannel.JoinAsync(settings, key, id, SessionRole.Host, viewerKey);
            Own(channel);
            var auth = await PacketPayload.ReadRequiredAsync(channel.Packets, PacketType.Authenticate, TimeSpan.FromSeconds(10));
            await answer(channel, auth.Reader().ReadString());
        });
        return (host, settings, key);
    }

    [Fact]
    public async Task WrongPasswordBringsTheHostsMessage_AndTheRightOneOpensTheSession()
    {
        var (host, _, _) = await HostAsync(async (channel, password) =>
        {
            var ok = password == "doğru";
            // A wrong password gets false plus the host's message; a right one is followed by a
            // chat, so the test can see the session really opened.
            await channel.Packets.SendAsync(PacketType.Authenticated, PacketPayload.Build(w => { w.Write(ok); w.Write(ok ? "" : "Şifre hatalı."); }));
            if (ok) await channel.Packets.SendAsync(PacketType.Chat, PacketPayload.Build(w => w.Write("merhaba")));
        });
        var (viewer, settings, key) = await OnlineAsync("viewer");

        // The callback receives the verification code before the password is checked, so the code
        // is set even when the attempt fails.
        string? code = null;
        var ex = await Assert.ThrowsAsync<ViewerConnectException>(() =>
            ViewerConnector.ConnectAsync(viewer, settings, key, host.Id, "yanlış", c => code = c));
        // The host's refusal text becomes the exception message unchanged.
        Assert.Equal("Şifre hatalı.", ex.Message);
        Assert.False(string.IsNullOrEmpty(code));

        // The same online connection is reused after the failed attempt.
        using var session = await ViewerConnector.ConnectAsync(viewer, settings, key, host.Id, "doğru", _ => { });
        var packet = await session.Packets.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(PacketType.Chat, packet.Type);
        Assert.Equal("merhaba", packet.Reader().ReadString());
    }

    [Fact]
    public async Task SwitchToDirectLink_DeliversEveryPacketOnceInOrder_AndLaterOnesOverTheNewLink()
    {
        var joined = new TaskCompletionSource<SessionChannel>();
        var (host, _, _) = await HostAsync(async (channel, _) =>
        {
            await channel.Packets.SendAsync(PacketType.Authenticated, PacketPayload.Build(w => { w.Write(true); w.Write(""); }));
            // Hands the host channel to the test once authentication has been answered.
            joined.SetResult(channel);
        });
        var (viewer, settings, key) = await OnlineAsync("viewer");
        using var v = await ViewerConnector.ConnectAsync(viewer, settings, key, host.Id, "şifre", _ => { });
        var h = await joined.Task.WaitAsync(TimeSpan.FromSeconds(10));

        // Doğrudan bağlantının yerine loopback TCP üzerinde aynı oturumun ikinci el sıkışması (QUIC burada yok).
        var (a, b) = await CommonTests.PairAsync();
        // Both handshakes run together over the paired streams, reusing each side's session ID,
        // identity and peer key so the new link is bound to the same session.
        var hostLink = SessionHandshake.RunAsync(a, h.SessionId, SessionRole.Host, h.Identity, h.PeerKey, default);
        var viewerLink = SessionHandshake.RunAsync(b, v.SessionId, SessionRole.Viewer, v.Identity, v.PeerKey, default);
        var (hd, vd) = (await hostLink, await viewerLink);

        List<int> toHost = [], toViewer = [];
        // The readers start first and run until 250 packets, spanning traffic both before and
        // after the switch.
        var reading = Task.WhenAll(Read(h, toHost, 250), Read(v, toViewer, 250));
        await Task.WhenAll(Send(h, 0, 100), Send(v, 0, 100));
        // Geçiş, iki yönde paketler akarken olur.
        await Task.WhenAll(Send(h, 100, 200), Send(v, 100, 200), h.SwitchToDirectAsync(hd, hd), v.SwitchToDirectAsync(vd, vd));
        // Bunlar yeni bağlantıdan gider; okuyucu onlara ancak rölede P2PSwitch'i aldıktan sonra varır.
        await Task.WhenAll(Send(h, 200, 250), Send(v, 200, 250));
        await reading.WaitAsync(TimeSpan.FromSeconds(20));
        // Röle kesilir: sonraki paketler yalnız yeni bağlantıdan gelebilir.
        _server.Dispose();
        await Task.WhenAll(Send(h, 250, 300), Send(v, 250, 300));
        // Reading continues into the same lists up to 300.
        await Task.WhenAll(Read(h, toHost, 300), Read(v, toViewer, 300)).WaitAsync(TimeSpan.FromSeconds(20));

        // Each side got every number from 0 to 299 exactly once and in order, despite the switch
        // and the loss of the relay.
        Assert.Equal(Enumerable.Range(0, 300), toHost);
        Assert.Equal(Enumerable.Range(0, 300), toViewer);
    }

    private static async Task Send(SessionChannel channel, int from, int to)
    {
        for (var i = from; i < to; i++)
            await channel.Packets.SendAsync(PacketType.Chat, PacketPayload.Build(w => w.Write(i.ToString())));
    }

    private static async Task Read(SessionChannel channel, List<int> received, int count)
    {
        // Appends until the list holds count entries; because the list is shared, a second call
        // continues where the first stopped.
        while (received.Count < count)
            received.Add(int.Parse((await channel.Packets.ReceiveAsync()).Reader().ReadString()));
    }

    [Fact]
    public async Task RefusalsAndAHostThatHangsUpComeBackAsViewerConnectException()
    {
        // This host closes its channel without answering, so the viewer sees a hang-up; WaitAsync
        // bounds the wait to 20 seconds.
        var (host, _, _) = await HostAsync((channel, _) => { channel.Dispose(); return Task.CompletedTask; });
        var (viewer, settings, key) = await OnlineAsync("viewer");

        await Assert.ThrowsAsync<ViewerConnectException>(() =>
            ViewerConnector.ConnectAsync(viewer, settings, key, host.Id, "", _ => { }).WaitAsync(TimeSpan.FromSeconds(20)));

        var offline = await Assert.ThrowsAsync<ViewerConnectException>(() =>
            ViewerConnector.ConnectAsync(viewer, settings, key, "000000000", "", _ => { }));
        Assert.NotEmpty(offline.Message);
    }
}
