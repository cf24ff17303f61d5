using System.Security.Cryptography;

namespace RemoteDesk.App.Net;

/// <summary>Bağlanma reddedildi ya da kurulamadı; mesaj kullanıcıya gösterilir.</summary>
public sealed class ViewerConnectException(string message) : Exception(message);

/// <summary>
/// İzleyici tarafında bağlanmanın WPF olmayan kısmı: sunucudan ID'yi ister, oturum kanalına
/// izleyici olarak katılır, doğrulama kodunu bildirir, şifreyi (boş = onay) gönderir ve hostun
/// cevabını bekler.
/// </summary>
public static class ViewerConnector
{
    public static Task<SessionChannel> ConnectAsync(ServerConnection server, AppSettings settings, ECDsa identity,
        string targetId, string password, Action<string> verificationCode, CancellationToken ct = default)
        => throw new NotImplementedException();
}
