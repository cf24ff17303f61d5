using System.Security.Cryptography;
using RemoteDesk.Common.Protocol;

namespace RemoteDesk.App.Net;

/// <summary>İzleyicinin bağlanma isteğinin sonucu.</summary>
public sealed record ConnectResult(bool Ok, string Reason, Guid SessionId, byte[] HostKey);

/// <summary>
/// Sunucuyla sürekli açık TLS bağlantısı: kayıt (kimlik kanıtı, kalıcı ID), gelen istekler,
/// bağlanma istekleri, lisans ve yönetici komutları. Koparsa yeniden bağlanır.
/// </summary>
public sealed class ServerConnection : IDisposable
{
    public ServerConnection(AppSettings settings, ECDsa identity) => throw new NotImplementedException();

    /// <summary>Sunucunun verdiği ID; kayıt olana kadar boş.</summary>
    public string Id => throw new NotImplementedException();
    public bool IsOnline => throw new NotImplementedException();
    /// <summary>Pencerelerde gösterilecek son durum metni.</summary>
    public string StatusText => throw new NotImplementedException();
    public event Action? StatusChanged;
    public event Action<Guid, string, byte[], bool, bool>? IncomingRequest;
    public event Action<string>? AdminResult;

    public void Start() => throw new NotImplementedException();

    /// <summary>Sunucuya TLS bağlantısı açar; sertifika parmak izi ilk kullanımda öğrenilir, sonra sabitlenir.</summary>
    public static Task<PacketStream> OpenAsync(AppSettings settings, CancellationToken ct) => throw new NotImplementedException();

    public Task RespondAsync(Guid sessionId, bool accept, string? reason = null) => throw new NotImplementedException();
    public Task<ConnectResult> ConnectToAsync(string targetId, CancellationToken ct = default) => throw new NotImplementedException();
    public Task QueryLicenseAsync() => throw new NotImplementedException();
    public Task ActivateLicenseAsync(string key) => throw new NotImplementedException();
    public Task StartTrialAsync() => throw new NotImplementedException();
    public Task ReleaseLicenseAsync() => throw new NotImplementedException();
    public Task SendAdminAsync(string json, byte[] signature) => throw new NotImplementedException();
    public void Dispose() => throw new NotImplementedException();
}
