using System.Security.Cryptography;
using RemoteDesk.Common.Protocol;
using RemoteDesk.Common.Security;

namespace RemoteDesk.App.Net;

/// <summary>
/// Bir oturumun uçtan uca şifreli kanalı: sunucu rölesine katılır, el sıkışmayı yapar; P2P
/// kurulursa paketleri kayıpsız ve sırası bozulmadan doğrudan bağlantıya taşır.
/// </summary>
public sealed class SessionChannel : IDisposable
{
    public static Task<SessionChannel> JoinAsync(AppSettings settings, ECDsa identity, Guid sessionId,
        SessionRole role, byte[] peerKey, CancellationToken ct = default) => throw new NotImplementedException();

    public IPacketChannel Packets => throw new NotImplementedException();
    public string VerificationCode => throw new NotImplementedException();
    public string PeerFingerprint => throw new NotImplementedException();
    public AppSettings Settings => throw new NotImplementedException();
    public Guid SessionId => throw new NotImplementedException();
    public SessionRole Role => throw new NotImplementedException();
    public ECDsa Identity => throw new NotImplementedException();
    public byte[] PeerKey => throw new NotImplementedException();

    /// <summary>Host: doğrulanmış oturumda doğrudan bağlantı denemesini başlatır.</summary>
    public void StartP2P() => throw new NotImplementedException();

    public Task SwitchToDirectAsync(SecureChannel direct, IDisposable resources) => throw new NotImplementedException();
    public void Dispose() => throw new NotImplementedException();
}
