using System.Security.Cryptography;
using RemoteDesk.Common.Protocol;
using RemoteDesk.Common.Security;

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
    /// <summary>Karşı taraftaki kullanıcının onay vermesi zaman alabilir.</summary>
    private static readonly TimeSpan AnswerTimeout = TimeSpan.FromMinutes(2);

    public static async Task<SessionChannel> ConnectAsync(ServerConnection server, AppSettings settings, ECDsa identity,
        string targetId, string password, Action<string> verificationCode, CancellationToken ct = default)
    {
        ConnectResult result;
        try { result = await server.ConnectToAsync(targetId, ct); }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            throw new ViewerConnectException("Sunucuya ulaşılamadı: " + ex.Message);
        }
        if (!result.Ok)
            throw new ViewerConnectException(result.Reason);

        SessionChannel? channel = null;
        try
        {
            channel = await SessionChannel.JoinAsync(settings, identity, result.SessionId, SessionRole.Viewer, result.HostKey, ct);
            verificationCode(channel.VerificationCode);

            await channel.Packets.SendAsync(PacketType.Authenticate, PacketPayload.Build(w => w.Write(password ?? "")), ct);
            var answer = await PacketPayload.ReadRequiredAsync(channel.Packets, PacketType.Authenticated, AnswerTimeout, ct);
            var r = answer.Reader();
            var ok = r.ReadBoolean();
            var message = r.ReadString();
            if (!ok)
                throw new ViewerConnectException(string.IsNullOrEmpty(message) ? "Karşı taraf bağlantıyı reddetti." : message);
            return channel;
        }
        catch (Exception ex)
        {
            channel?.Dispose();
            // Kullanıcı vazgeçtiyse iptal olduğu gibi döner; diğer her hata kullanıcıya gösterilecek mesaja dönüşür.
            if (ex is ViewerConnectException || (ex is OperationCanceledException && ct.IsCancellationRequested))
                throw;
            throw new ViewerConnectException(ex switch
            {
                SessionSecurityException => "Güvenlik doğrulaması başarısız, bağlantı kesildi: " + ex.Message,
                TimeoutException => "Karşı taraf zamanında yanıt vermedi.",
                EndOfStreamException => "Karşı taraf bağlantıyı kapattı.",
                _ => "Oturum kurulamadı: " + ex.Message,
            });
        }
    }
}
