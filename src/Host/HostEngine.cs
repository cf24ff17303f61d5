/*
 * Answers connection requests that the server connection raises, handling each one on the UI
 * dispatcher. A request can be declined through Refuse. Otherwise the host accepts it, joins the
 * session channel, reads the viewer's Authenticate packet and authorises it by password through
 * HostAuthGuard or by asking the local user. It then records the attempt in connection history and
 * replies with the result. On success the channel is handed to a new HostSession, which stays in
 * Sessions until its Ended event removes it.
 */
using System.Security.Cryptography;
using RemoteDesk.App.Agent;
using RemoteDesk.App.Net;
using RemoteDesk.App.Features;
using RemoteDesk.Common.Protocol;
using RemoteDesk.Common.Security;

namespace RemoteDesk.App.Host;

/// <summary>
/// Misafir tarafı: sunucudan gelen bağlantı isteklerini karşılar.
/// Karşı taraf ya şifreyi bilmeli ya da bu bilgisayardaki kullanıcı bağlantıyı onaylamalıdır.
/// </summary>
public sealed class HostEngine
{
    private readonly AppSettings _settings;
    private readonly ECDsa _identity;
    private readonly ServerConnection _server;
    private readonly IHostUi _ui;
    private readonly HostOptions _options;
    /// <summary>
    /// Prevents a second approval prompt while one is pending. It is checked and set synchronously
    /// in AuthorizeAsync before the prompt is awaited.
    /// </summary>
    private bool _approvalOpen;
    private readonly HostAuthGuard _authGuard = new();        // bütün gelen isteklerde ortak deneme sayacı
    private readonly List<HostSession> _sessions = new();
    public IReadOnlyList<HostSession> Sessions => _sessions;

    /// <summary>
    /// Dolu bir gerekçe dönerse gelen bağlantı isteği bu gerekçeyle reddedilir.
    /// </summary>
    public Func<string> Refuse { get; set; }

    public HostEngine(AppSettings settings, ECDsa identity, ServerConnection server, IHostUi ui, HostOptions options = null)
    {
        _settings = settings;
        _identity = identity;
        _server = server;
        _ui = ui;
        _options = options ?? new HostOptions();

        // Each request is started without awaiting, so several requests can be in progress at
        // once.
        _server.IncomingRequest += (sessionId, viewerId, viewerKey, unattended, licensed) => Ui(() =>
            _ = HandleIncomingRequestAsync(sessionId, viewerId, viewerKey, unattended, licensed));
    }

    private async Task HandleIncomingRequestAsync(Guid sessionId, string viewerId, byte[] viewerKey, bool unattendedAllowed, bool viewerLicensed)
    {
        SessionChannel channel = null;
        try
        {
            // Any non-null string, even an empty one, declines the request with that text, and no
            // channel is joined.
            if (Refuse?.Invoke() is { } refusal)
            {
                await _server.RespondAsync(sessionId, false, refusal);
                return;
            }

            await _server.RespondAsync(sessionId, true);
            channel = await SessionChannel.JoinAsync(_settings, _identity, sessionId, SessionRole.Host, viewerKey);

            // The wait for the viewer's Authenticate packet is bounded at 30 seconds.
            var auth = await PacketPayload.ReadRequiredAsync(channel.Packets, PacketType.Authenticate, TimeSpan.FromSeconds(30));
            string password = auth.Reader().ReadString();

            bool ok;
            string message;
            // A password attempt without unattended permission is rejected before AuthorizeAsync
            // runs, so the guard does not count it and no delay is applied.
            if (!string.IsNullOrEmpty(password) && !unattendedAllowed)
            {
                ok = false;
                message = "Şifreyle (gözetimsiz) bağlanmak Kurumsal lisans gerektirir. Şifre alanını boş bırakıp karşı tarafın onayıyla bağlanabilir ya da UçDesk'i güncelleyip 14 günlük denemeyi başlatabilirsiniz.";
            }
            else
            {
                (ok, message) = await AuthorizeAsync(viewerId, password, channel.VerificationCode);
            }

            // Başarısız denemeler de geçmişe yazılır.
            var history = ConnectionHistory.For(_settings.Folder);
            // A failed attempt is stored with its end time set now. A successful one keeps End
            // empty until the session's Ended handler calls Finish.
            var entry = history.Add(new HistoryEntry
            {
                Start = DateTime.Now,
                End = ok ? null : DateTime.Now,
                Incoming = true,
                PeerId = viewerId,
                Method = string.IsNullOrEmpty(password) ? "Onay ile" : "Şifre ile",
                Failure = ok ? "" : message,
            });

            await channel.Packets.SendAsync(PacketType.Authenticated,
                PacketPayload.Build(w => { w.Write(ok); w.Write(message); }));

            // The reply is sent before disposal, so the viewer receives the reason for the
            // rejection.
            if (!ok)
            {
                AppLog.Write("Bağlantı reddedildi (" + Common.Protocol.IdFormat.Pretty(viewerId) + "): " + message);
                channel.Dispose();
                return;
            }

            AppLog.Write($"Gelen oturum başladı: {Common.Protocol.IdFormat.Pretty(viewerId)} (kimlik {Common.Security.CryptoUtil.ShortFingerprint(channel.PeerFingerprint)}, kod {channel.VerificationCode})");

            var session = new HostSession(channel, viewerId, _options) { ViewerLicensed = viewerLicensed };
            // Clearing the local variable hands ownership of the channel to the session, so the
            // catch blocks below no longer dispose it.
            channel = null;
            session.Ended += s => Ui(() =>
            {
                history.Finish(entry);
                // Remove succeeds only once, so SessionEnded reaches the UI at most once per
                // session even if Ended fires again.
                if (_sessions.Remove(s))
                    _ui.SessionEnded(s);
            });
            _sessions.Add(session);
            _ui.SessionStarted(session);

            session.Start();
        }
        catch (SessionSecurityException ex)
        {
            channel?.Dispose();
            _ui.Status("Güvenlik hatası, bağlantı reddedildi: " + ex.Message, true);
        }
        catch (Exception ex)
        {
            channel?.Dispose();
            _ui.Status("Gelen bağlantı kurulamadı: " + ex.Message, true);
        }
    }

    /// <summary>
    /// Şifre varsa doğrular (hatalı denemeler sınırlanır, her hata 1 sn bekletir).
    /// Şifresizse bu bilgisayardaki kullanıcının onayını ister.
    /// </summary>
    private async Task<(bool Ok, string Message)> AuthorizeAsync(string viewerId, string password, string verificationCode)
    {
        if (!string.IsNullOrEmpty(password))
        {
            // The block check comes before verification, so a blocked viewer is refused even with
            // the correct password, and the attempt is not recorded.
            if (_authGuard.IsBlocked(viewerId, out var reason))
                return (false, reason);
            if (_settings.VerifyPassword(password))
            {
                _authGuard.RecordSuccess(viewerId);
                return (true, "");
            }
            _authGuard.RecordFailure(viewerId);
            // Each wrong password delays the reply by one second.
            await Task.Delay(1000);
            return (false, "Şifre hatalı.");
        }

        if (_approvalOpen)
            return (false, "Karşı taraf şu anda başka bir bağlantı isteğini yanıtlıyor.");

        _approvalOpen = true;
        try
        {
            bool? approval = await _ui.AskApprovalAsync(viewerId, verificationCode);
            // A null answer from the prompt is treated as nobody being present to respond.
            return approval == true ? (true, "")
                : approval == false ? (false, "Karşı taraf bağlantıyı reddetti.")
                : (false, "Karşı bilgisayarda onay verecek kimse yok (oturum açılmamış ya da ekran kilitli). Gözetimsiz erişim şifresiyle bağlanın.");
        }
        finally { _approvalOpen = false; }
    }

    public void StopAll()
    {
        // A copy is iterated so that sessions leaving the list while they stop do not disturb the
        // loop.
        foreach (var session in _sessions.ToArray())
            session.Stop();
    }

    private static void Ui(Action action)
        => System.Windows.Application.Current?.Dispatcher.InvokeAsync(action);
}
