using System.Diagnostics;
using RemoteDesk.App.Host;
using RemoteDesk.Common.Protocol;

namespace RemoteDesk.App.Agent;

/// <summary>
/// Ajanın host yüzü: durum günlüğe yazılır; onay, ancak bu süreç bir kullanıcının masaüstünde
/// çalışıyor ve ekran kilitli değilse sorulur. SYSTEM olarak (oturum 0) soracak kimse yoktur.
/// </summary>
internal sealed class AgentUi(HostChats chats, bool system) : IHostUi
{
    public void SessionStarted(HostSession session)
    {
        AppLog.Write("Ajan oturumu başladı: " + session.ViewerIdPretty);
        chats.Attach(session);
    }

    public void SessionEnded(HostSession session)
    {
        AppLog.Write("Ajan oturumu bitti: " + session.ViewerIdPretty);
        chats.Ended(session);
    }

    public void Status(string message, bool error) => AppLog.Write((error ? "Hata: " : "") + message);

    public Task<bool?> AskApprovalAsync(string viewerId, string verificationCode)
    {
        if (system || !UserCanAnswer())
        {
            AppLog.Write("Onay sorulamadı, cevap verecek kullanıcı yok: " + IdFormat.Pretty(viewerId));
            return Task.FromResult<bool?>(null);
        }
        return Task.FromResult<bool?>(UcDialog.AskConnection(null, IdFormat.Pretty(viewerId), verificationCode, topmost: true));
    }

    /// <summary>
    /// Oturum 0 etkileşimsizdir; kilit ekranı ya da UAC masaüstü açıkken giriş masaüstü
    /// kullanıcı sürecine açılmaz, o zaman da onay verecek kimse yoktur.
    /// </summary>
    private static bool UserCanAnswer()
    {
        using var process = Process.GetCurrentProcess();
        return Environment.UserInteractive && process.SessionId != 0 && InputDesktop.IsOpen();
    }
}
