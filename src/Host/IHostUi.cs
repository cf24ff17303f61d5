namespace RemoteDesk.App.Host;

/// <summary>Host motorunun kullanıcıyla konuştuğu yüz (ana pencere ya da ajan).</summary>
public interface IHostUi
{
    void SessionStarted(HostSession session);
    void SessionEnded(HostSession session);
    void Status(string message, bool error);

    /// <summary>Bağlantı onayı; null = cevap verecek kimse yok.</summary>
    Task<bool?> AskApprovalAsync(string viewerId, string verificationCode);
}
