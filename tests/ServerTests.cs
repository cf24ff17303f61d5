/*
 * Real clients run against the loopback relay to cover registration, connection requests,
 * authenticated session channels, certificate pinning, licence and admin refusals, and connection
 * history. SessionAsync is the shared path. Both peers come online, the viewer asks for the host
 * by ID, and the host accepts. Each side then joins the relay with the other's public key. Finally
 * the viewer sends Authenticate and the host answers with Authenticated, mirroring what the host
 * engine does.
 */
using System.Security.Authentication;
using System.Security.Cryptography;
using RemoteDesk.App;
using RemoteDesk.App.Features;
using RemoteDesk.App.Net;
using RemoteDesk.Common.Protocol;
using RemoteDesk.Common.Security;
using RemoteDesk.Server;
using Xunit;

namespace RemoteDesk.Tests;

public sealed class ServerTests : RelayTestBase
{
    [Fact]
    public async Task TwoClientsRegister_AndAKeyKeepsItsId()
    {
        var (a, _, keyA) = await OnlineAsync("a");
        var (b, _, _) = await OnlineAsync("b");
        // IDs are nine digits with no leading zero.
        Assert.Matches("^[1-9][0-9]{8}$", a.Id);
        Assert.NotEqual(a.Id, b.Id);
        Assert.Equal("Bağlı", a.StatusText);

        a.Dispose();
        // A different settings folder but the same key gets the same ID back, so the server ties
        // the ID to the public key rather than to local settings.
        var (again, _, _) = await OnlineAsync("a2", keyA);
        Assert.Equal(a.Id, again.Id);
    }

    /// <summary>İzleyici hostun ID'sini ister, host kabul eder, iki taraf röleye katılır ve doğrulanır.</summary>
    private async Task<(SessionChannel Host, SessionChannel Viewer)> SessionAsync()
    {
        var (host, hostSettings, hostKey) = await OnlineAsync("host");
        var (viewer, viewerSettings, viewerKey) = await OnlineAsync("viewer");
        // Filled by the host's IncomingRequest handler; TrySetResult keeps a repeated request from
        // throwing.
        var incoming = new TaskCompletionSource<(Guid Id, string ViewerId, byte[] Key, bool Unattended, bool Licensed)>();
        host.IncomingRequest += (id, viewerId, key, unattended, licensed) => incoming.TrySetResult((id, viewerId, key, unattended, licensed));

        // The viewer dials the formatted form of the ID, so ConnectToAsync must accept it as well
        // as plain digits.
        var connecting = viewer.ConnectToAsync(IdFormat.Pretty(host.Id));
        // Awaited before the connect result, because connecting only completes once the host has
        // responded.
        var request = await incoming.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(viewer.Id, request.ViewerId);
        Assert.Equal(viewerKey.ExportSubjectPublicKeyInfo(), request.Key);
        Assert.False(request.Unattended || request.Licensed);
        await host.RespondAsync(request.Id, true);
        var result = await connecting;
        Assert.True(result.Ok, result.Reason);
        Assert.Equal(request.Id, result.SessionId);
        Assert.Equal(hostKey.ExportSubjectPublicKeyInfo(), result.HostKey);

        // The host join is started without awaiting so that both joins are in flight together at
        // the relay.
        var hostJoin = SessionChannel.JoinAsync(hostSettings, hostKey, request.Id, SessionRole.Host, request.Key);
        var viewerChannel = await SessionChannel.JoinAsync(viewerSettings, viewerKey, result.SessionId, SessionRole.Viewer, result.HostKey);
        var hostChannel = await hostJoin;
        Own(hostChannel);
        Own(viewerChannel);
        // Equal verification codes, and the host seeing the viewer's key fingerprint, show both
        // sides bound the channel to the exchanged keys.
        Assert.Equal(hostChannel.VerificationCode, viewerChannel.VerificationCode);
        Assert.Equal(CryptoUtil.Fingerprint(viewerKey.ExportSubjectPublicKeyInfo()), hostChannel.PeerFingerprint);

        // HostEngine'in yaptığı gibi: izleyici şifreyi (boş = onay) gönderir, host cevaplar.
        await viewerChannel.Packets.SendAsync(PacketType.Authenticate, PacketPayload.Build(w => w.Write("")));
        var auth = await PacketPayload.ReadRequiredAsync(hostChannel.Packets, PacketType.Authenticate, TimeSpan.FromSeconds(10));
        // Authenticate carries a single string; here it is empty, which asks for approval instead
        // of a password.
        Assert.Equal("", auth.Reader().ReadString());
        // Authenticated carries a success flag followed by a message string.
        await hostChannel.Packets.SendAsync(PacketType.Authenticated, PacketPayload.Build(w => { w.Write(true); w.Write(""); }));
        var answer = await PacketPayload.ReadRequiredAsync(viewerChannel.Packets, PacketType.Authenticated, TimeSpan.FromSeconds(10));
        Assert.True(answer.Reader().ReadBoolean());
        return (hostChannel, viewerChannel);
    }

    [Fact]
    public Task ViewerReachesHostById_AndTheyAuthenticateOverTheRelay() => SessionAsync();

    [Fact]
    public async Task WithoutQuic_ViewerAnswersNotReady_AndTheSessionStaysOnTheRelay()
    {
        if (P2PConnector.IsSupported) return; // Bu makinede QUIC varsa gerçek P2P denenirdi.
        var (host, viewer) = await SessionAsync();
        // The receive is started before anything is sent, so the chat sent later cannot be missed.
        var viewerRead = viewer.Packets.ReceiveAsync();
        // An offer with one candidate: a string, a count of 1, then that many candidate strings.
        await host.Packets.SendAsync(PacketType.P2POffer, PacketPayload.Build(w => { w.Write("AB12"); w.Write(1); w.Write("L|10.0.0.2|5000"); }));
        // The viewer does not ignore the offer; it replies false with zero candidates.
        var reply = await PacketPayload.ReadRequiredAsync(host.Packets, PacketType.P2PAnswer, TimeSpan.FromSeconds(10));
        var r = reply.Reader();
        Assert.False(r.ReadBoolean());
        Assert.Equal(0, r.ReadInt32());

        // A chat sent after the refused offer still arrives, so the session keeps using the relay.
        await host.Packets.SendAsync(PacketType.Chat, PacketPayload.Build(w => w.Write("röle")));
        var chat = await viewerRead.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(PacketType.Chat, chat.Type);
        Assert.Equal("röle", chat.Reader().ReadString());
    }

    [Fact]
    public async Task RefusalCarriesTheHostsReason_AndUnknownOrOfflineIdsAreRefused()
    {
        var (host, _, _) = await OnlineAsync("host");
        var (viewer, _, _) = await OnlineAsync("viewer");
        // The handler cannot await, so the refusal task is discarded; its reason travels back to
        // the viewer.
        host.IncomingRequest += (id, _, _, _, _) => _ = host.RespondAsync(id, false, "Meşgul");
        var refused = await viewer.ConnectToAsync(host.Id);
        Assert.False(refused.Ok);
        Assert.Equal("Meşgul", refused.Reason);
        // A refusal carries no host key.
        Assert.Empty(refused.HostKey);

        // An all-zero ID and the viewer's own ID are both refused.
        Assert.False((await viewer.ConnectToAsync("000000000")).Ok);
        Assert.False((await viewer.ConnectToAsync(viewer.Id)).Ok);
        host.Dispose();
        // The test waits until the host is really offline, so the next attempt checks the offline
        // case and not a race.
        await Until(() => !host.IsOnline);
        var offline = await viewer.ConnectToAsync(host.Id);
        Assert.False(offline.Ok);
        Assert.NotEmpty(offline.Reason);
    }

    [Fact]
    public async Task ServerWhoseCertificateChangedIsRefused()
    {
        var settings = Settings("pin");
        (await ServerConnection.OpenAsync(settings, default)).Dispose();
        var learnt = settings.ServerCertFingerprint;
        Assert.NotNull(learnt);
        Assert.Equal(learnt, settings.KnownHosts[$"127.0.0.1:{_server.Port}"]);

        // A second relay with its own folder presents a different certificate.
        await using var other = await RelayServer.StartAsync(0, Path.Combine(_dir, "other"));
        settings.ServerPort = other.Port;
        // Even on a different port, the changed certificate is rejected, and the stored
        // fingerprint stays as it was.
        var ex = await Assert.ThrowsAsync<AuthenticationException>(() => ServerConnection.OpenAsync(settings, default));
        Assert.Contains("sertifika", ex.Message);
        Assert.Equal(learnt, settings.ServerCertFingerprint);

        using var connection = new ServerConnection(settings, ECDsa.Create(ECCurve.NamedCurves.nistP256));
        connection.Start();
        // Through Start the same refusal is reported in StatusText rather than thrown, and the
        // connection stays offline.
        await Until(() => connection.StatusText.Contains("sertifika"));
        Assert.False(connection.IsOnline);
    }

    [Fact]
    public async Task LicenceAndAdminRequestsAreRefused_AndLicenseStateSaysSo()
    {
        var (server, _, _) = await OnlineAsync("licence");
        // RunContinuationsAsynchronously keeps the awaiting test code from running inside the
        // Changed handler.
        var refused = new TaskCompletionSource<LicenseState>(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnChanged()
        {
            // Only a state that failed with a message counts; other Changed notifications are
            // skipped.
            if (LicenseState.Current is { Ok: false, Message.Length: > 0 } state) refused.TrySetResult(state);
        }
        // LicenseState is static, so the handler is removed in finally to keep it from seeing
        // other tests' changes.
        LicenseState.Changed += OnChanged;
        var admin = new TaskCompletionSource<string>();
        server.AdminResult += json => admin.TrySetResult(json);
        try
        {
            await server.QueryLicenseAsync();
            await server.ActivateLicenseAsync("UCD-AB12-CD34-EF56-GH78");
            var state = await refused.Task.WaitAsync(TimeSpan.FromSeconds(10));
            // After the refusal the state falls back to the free plan with a single session.
            Assert.Equal("free", state.Plan);
            Assert.Equal(1, state.Sessions);
            Assert.True(LicenseState.Known);

            await server.SendAdminAsync("{\"Op\":\"list\"}", [1, 2, 3]);
            // The admin reply arrives as a JSON string through AdminResult and is parsed into the
            // licensing AdminResult type.
            var result = System.Text.Json.JsonSerializer.Deserialize<Common.Licensing.AdminResult>(await admin.Task.WaitAsync(TimeSpan.FromSeconds(10)))!;
            Assert.False(result.Ok);
            Assert.NotEmpty(result.Message);
            Assert.Empty(result.Licenses);
        }
        finally { LicenseState.Changed -= OnChanged; }
    }

    [Fact]
    public void HistoryKeepsAddedAndFinishedEntries()
    {
        var folder = Path.Combine(_dir, "history");
        var history = ConnectionHistory.For(folder);
        // Add returns the entry that Finish later closes.
        var first = history.Add(new HistoryEntry { Start = DateTime.Now.AddMinutes(-5), Incoming = true, PeerId = "123456789", Method = "Onay ile" });
        history.Add(new HistoryEntry { Start = DateTime.Now, PeerId = "987654321" });
        history.Finish(first);

        // A trailing slash still resolves to the same history, and the later-added entry comes
        // first.
        var entries = ConnectionHistory.For(folder + "/").Entries;
        Assert.Equal(["987654321", "123456789"], entries.Select(e => e.PeerId));
        Assert.NotNull(entries[1].End);
        Assert.Null(entries[0].End);
        // Reading history.json directly proves the same order and end times were saved to disk.
        var saved = System.Text.Json.JsonSerializer.Deserialize<List<HistoryEntry>>(File.ReadAllText(Path.Combine(folder, "history.json")))!;
        Assert.Equal(entries.Select(e => (e.PeerId, e.End)), saved.Select(e => (e.PeerId, e.End)));
    }
}
