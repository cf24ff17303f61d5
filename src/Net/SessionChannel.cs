using System.Security.Cryptography;
using RemoteDesk.Common.Protocol;
using RemoteDesk.Common.Security;

namespace RemoteDesk.App.Net;

/// <summary>
/// Bir oturumun uçtan uca şifreli kanalı: sunucu rölesine katılır, el sıkışmayı yapar; P2P
/// kurulursa paketleri kayıpsız ve sırası bozulmadan doğrudan bağlantıya taşır.
/// </summary>
/// <remarks>
/// Geçiş: gönderen, gönderim kilidi altında röleye son paket olarak P2PSwitch yazar ve
/// sonrakileri doğrudan bağlantıya yazar. Alan taraf röleyi P2PSwitch'e kadar okur, sonra
/// doğrudan bağlantıyı okur; böylece iki yolun paketleri karışmaz.
/// </remarks>
public sealed class SessionChannel : IDisposable
{
    private static readonly TimeSpan JoinTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan SwitchTimeout = TimeSpan.FromSeconds(30);

    private readonly SecureChannel _relay;
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private readonly TaskCompletionSource<SecureChannel> _direct = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly CancellationTokenSource _cts = new();
    private IPacketChannel _sendLink;
    private IPacketChannel _receiveLink;
    private SecureChannel? _directChannel;
    private IDisposable? _resources;
    private volatile P2PConnector? _hostConnector;
    private int _disposed;

    private SessionChannel(AppSettings settings, ECDsa identity, Guid sessionId, SessionRole role, byte[] peerKey, SecureChannel relay)
    {
        Settings = settings;
        Identity = identity;
        SessionId = sessionId;
        Role = role;
        PeerKey = peerKey;
        PeerFingerprint = CryptoUtil.Fingerprint(peerKey);
        _relay = relay;
        _sendLink = _receiveLink = relay;
        Packets = new Channel(this);
    }

    public static async Task<SessionChannel> JoinAsync(AppSettings settings, ECDsa identity, Guid sessionId,
        SessionRole role, byte[] peerKey, CancellationToken ct = default)
    {
        var stream = await ServerConnection.OpenAsync(settings, ct);
        try
        {
            await stream.SendAsync(PacketType.Join, PacketPayload.Build(w =>
            {
                w.Write(sessionId);
                w.Write((byte)role);
            }), ct);
            await PacketPayload.ReadRequiredAsync(stream, PacketType.Joined, JoinTimeout, ct);
            var secure = await SessionHandshake.RunAsync(stream, sessionId, role, identity, peerKey, ct);
            return new SessionChannel(settings, identity, sessionId, role, peerKey, secure);
        }
        catch
        {
            stream.Dispose();
            throw;
        }
    }

    /// <summary>Oturum boyunca aynı nesne; P2P geçişinden sonra da kullanılmaya devam eder.</summary>
    public IPacketChannel Packets { get; }
    public string VerificationCode => _relay.VerificationCode;
    public string PeerFingerprint { get; }
    public AppSettings Settings { get; }
    public Guid SessionId { get; }
    public SessionRole Role { get; }
    public ECDsa Identity { get; }
    public byte[] PeerKey { get; }

    /// <summary>Host: doğrulanmış oturumda doğrudan bağlantı denemesini başlatır.</summary>
    public void StartP2P()
    {
        if (Role != SessionRole.Host || _hostConnector is not null || _disposed != 0) return;
        var connector = new P2PConnector(this);
        _hostConnector = connector;
        _ = connector.RunHostAsync(_cts.Token);
    }

    public async Task SwitchToDirectAsync(SecureChannel direct, IDisposable resources)
    {
        // Alan taraf karşının P2PSwitch'ini görünce bu bağlantıyı okumaya geçer.
        _direct.TrySetResult(direct);
        await _sendLock.WaitAsync();
        try
        {
            _directChannel = direct;
            _resources = resources;
            if (Interlocked.CompareExchange(ref _disposed, 0, 0) != 0)
            {
                direct.Dispose();
                resources.Dispose();
                throw new ObjectDisposedException(nameof(SessionChannel));
            }
            await PacketPayload.SendAsync(_relay, PacketType.P2PSwitch);
            _sendLink = direct;
        }
        finally { _sendLock.Release(); }
    }

    private async Task SendAsync(PacketType type, byte[] payload, CancellationToken ct)
    {
        await _sendLock.WaitAsync(ct);
        try { await _sendLink.SendAsync(type, payload, ct); }
        finally { _sendLock.Release(); }
    }

    /// <summary>Tek okuyucu; P2P denetim paketlerini kendisi işler, gerisini döndürür.</summary>
    private async Task<Packet> ReceiveAsync(CancellationToken ct)
    {
        while (true)
        {
            var packet = await _receiveLink.ReceiveAsync(ct);
            switch (packet.Type)
            {
                case PacketType.P2PSwitch:
                    // Karşı taraf geçti ama bu tarafın doğrudan bağlantısı gelmediyse oturum bozulmuştur.
                    _receiveLink = await _direct.Task.WaitAsync(SwitchTimeout, ct);
                    break;
                case PacketType.P2POffer when Role == SessionRole.Viewer:
                    _ = new P2PConnector(this).RunViewerAsync(packet, _cts.Token);
                    break;
                case PacketType.P2PAnswer when _hostConnector is { } connector:
                    connector.OnAnswer(packet);
                    break;
                default:
                    return packet;
            }
        }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _cts.Cancel();
        _direct.TrySetCanceled();
        _relay.Dispose();
        // SwitchToDirectAsync ile yarışırsa doğrudan bağlantıyı o da bırakır (iki kez kapatmak zararsız).
        _directChannel?.Dispose();
        _resources?.Dispose();
    }

    private sealed class Channel(SessionChannel session) : IPacketChannel
    {
        public Task SendAsync(PacketType type, byte[] payload, CancellationToken ct = default) => session.SendAsync(type, payload, ct);
        public Task<Packet> ReceiveAsync(CancellationToken ct = default) => session.ReceiveAsync(ct);
    }
}
