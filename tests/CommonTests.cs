/*
 * Tests for the shared protocol and security pieces: packet framing over a stream, reading a
 * required packet type with a time limit, the session handshake and the channel it returns.
 * PairAsync gives two PacketStreams joined over a real loopback TCP connection, so each test can
 * drive both ends at once. FileTransferTests reuses it. The handshake tests must start both sides
 * before awaiting either, because each side waits on the other's messages.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using RemoteDesk.Common.Protocol;
using RemoteDesk.Common.Security;
using Xunit;

namespace RemoteDesk.Tests;

public class CommonTests
{
    /// <summary>Loopback üzerinde birbirine bağlı iki PacketStream.</summary>
    internal static async Task<(PacketStream A, PacketStream B)> PairAsync()
    {
        // Port 0 lets the system pick a free port, which is then read back from LocalEndpoint. The
        // listener is stopped after the single accept because only one connection is needed.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
        var server = await listener.AcceptTcpClientAsync();
        listener.Stop();
        return (new PacketStream(client.GetStream()), new PacketStream(server.GetStream()));
    }

    [Fact]
    public async Task PacketsKeepTypeAndPayloadInOrder_AndBadLengthIsRefused()
    {
        // One MemoryStream serves as both the written and the read side. Rewinding it replays the
        // two packets in the order they were sent, and a third read finds no more data, so it ends
        // in EndOfStreamException.
        var ms = new MemoryStream();
        var stream = new PacketStream(ms);
        await stream.SendAsync(PacketType.Chat, PacketPayload.Build(w => w.Write("merhaba")));
        await PacketPayload.SendAsync(stream, PacketType.KeyFrameRequest);
        ms.Position = 0;
        var first = await stream.ReceiveAsync();
        Assert.Equal(PacketType.Chat, first.Type);
        Assert.Equal("merhaba", first.Reader().ReadString());
        Assert.Equal(PacketType.KeyFrameRequest, (await stream.ReceiveAsync()).Type);
        await Assert.ThrowsAsync<EndOfStreamException>(() => stream.ReceiveAsync());

        // The stream holds four 0xFF bytes and then one byte. ReceiveAsync must reject that
        // framing as invalid data rather than try to read it as a packet.
        var bad = new PacketStream(new MemoryStream([0xFF, 0xFF, 0xFF, 0xFF, 1]));
        await Assert.ThrowsAsync<InvalidDataException>(() => bad.ReceiveAsync());
    }

    [Fact]
    public async Task ReadRequired_RefusesOtherTypeAndTimesOut()
    {
        // Order matters here. The first call consumes the Chat packet and refuses it because
        // Authenticate was required. The second call then has nothing to read, so it fails on its
        // 100 ms limit.
        var (a, b) = await PairAsync();
        await PacketPayload.SendAsync(a, PacketType.Chat);
        await Assert.ThrowsAsync<InvalidDataException>(() => PacketPayload.ReadRequiredAsync(b, PacketType.Authenticate, TimeSpan.FromSeconds(5)));
        await Assert.ThrowsAsync<TimeoutException>(() => PacketPayload.ReadRequiredAsync(b, PacketType.Authenticate, TimeSpan.FromMilliseconds(100)));
    }

    [Fact]
    public async Task Handshake_GivesBothSidesTheSameCode_AndAWorkingChannel()
    {
        var (a, b) = await PairAsync();
        using var host = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var viewer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var session = Guid.NewGuid();
        // Both handshakes are started before either is awaited; awaiting the host first would
        // block, because it needs the viewer's replies. Each side gets its own private key and the
        // public key it expects from the peer.
        var hostTask = SessionHandshake.RunAsync(a, session, SessionRole.Host, host, viewer.ExportSubjectPublicKeyInfo(), default);
        var viewerTask = SessionHandshake.RunAsync(b, session, SessionRole.Viewer, viewer, host.ExportSubjectPublicKeyInfo(), default);
        using var hostChannel = await hostTask;
        using var viewerChannel = await viewerTask;

        // Both ends derive the same six-digit code on their own. That shared code is what the two
        // users can compare.
        Assert.Matches("^[0-9]{6}$", hostChannel.VerificationCode);
        Assert.Equal(hostChannel.VerificationCode, viewerChannel.VerificationCode);
        await viewerChannel.SendAsync(PacketType.Authenticate, PacketPayload.Build(w => w.Write("şifre")));
        var packet = await hostChannel.ReceiveAsync();
        Assert.Equal(PacketType.Authenticate, packet.Type);
        Assert.Equal("şifre", packet.Reader().ReadString());
    }

    [Fact]
    public async Task Handshake_RefusesAPeerThatIsNotTheExpectedKey()
    {
        var (a, b) = await PairAsync();
        using var host = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var viewer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var session = Guid.NewGuid();
        var hostTask = SessionHandshake.RunAsync(a, session, SessionRole.Host, host, viewer.ExportSubjectPublicKeyInfo(), default);
        // İzleyici hostun yerine başka bir anahtar bekliyor (araya giren biri gibi): iki taraf da reddeder.
        await Assert.ThrowsAsync<SessionSecurityException>(() =>
            SessionHandshake.RunAsync(b, session, SessionRole.Viewer, viewer, other.ExportSubjectPublicKeyInfo(), default));
        // The host side fails as well, so neither end is left holding a usable channel after a key
        // mismatch.
        await Assert.ThrowsAsync<SessionSecurityException>(() => hostTask);
    }

    [Fact]
    public async Task SecureChannel_RefusesATamperedOrReplayedPacket()
    {
        // The receiving channels pass the two keys in swapped order. This test only works when one
        // side's sending key is the other side's receiving key.
        var key1 = RandomNumberGenerator.GetBytes(32);
        var key2 = RandomNumberGenerator.GetBytes(32);
        var wire = new MemoryStream();
        var sender = new SecureChannel(new PacketStream(wire), key1, key2, "000000");
        await sender.SendAsync(PacketType.Chat, PacketPayload.Build(w => w.Write("gizli")));
        var bytes = wire.ToArray();

        // The stream holds the same encrypted packet twice. The first copy decrypts, but the
        // identical second copy must be refused as a replay.
        var intact = new SecureChannel(new PacketStream(new MemoryStream([.. bytes, .. bytes])), key2, key1, "000000");
        Assert.Equal("gizli", (await intact.ReceiveAsync()).Reader().ReadString());
        await Assert.ThrowsAsync<SessionSecurityException>(() => intact.ReceiveAsync());

        // Flipping one bit 20 bytes from the end changes the sealed packet. A fresh channel, with
        // no replay history, must still refuse it.
        bytes[^20] ^= 1;
        var tampered = new SecureChannel(new PacketStream(new MemoryStream(bytes)), key2, key1, "000000");
        await Assert.ThrowsAsync<SessionSecurityException>(() => tampered.ReceiveAsync());
    }
}
