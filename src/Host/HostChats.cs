/*
 * Keeps one chat window per host session. For creates the window on first use and wires it to the
 * session's chat sending, file sending and transfer cancelling. Attach routes the session's
 * incoming messages and transfer updates onto the WPF dispatcher and into that window. Ended and
 * CloseAll retire windows and drop them from the map.
 */
using RemoteDesk.App.Features;

namespace RemoteDesk.App.Host;

/// <summary>
/// Bu bilgisayara bağlanan kullanıcılarla olan sohbet pencerelerini yönetir.
/// </summary>
public sealed class HostChats
{
    private readonly Func<string> _downloadFolder;
    private readonly bool _localFileAccess;
    /// <summary>
    /// Used from the dispatcher callbacks in Attach. Entries are removed by Ended or cleared by
    /// CloseAll.
    /// </summary>
    private readonly Dictionary<HostSession, ChatWindow> _chats = new();

    public HostChats(Func<string> downloadFolder, bool localFileAccess)
    {
        _downloadFolder = downloadFolder;
        _localFileAccess = localFileAccess;
    }

    /// <summary>
    /// Oturumun sohbet mesajlarını ve dosya aktarımlarını sohbet penceresine bağlar. Gelen mesajda,
    /// gelen dosyada ya da başarısız aktarımda pencere öne getirilir.
    /// </summary>
    public void Attach(HostSession session)
    {
        session.ChatReceived += (s, text) => Ui(() =>
        {
            AppLog.Write($"Sohbet ({s.ViewerIdPretty}): {text.Length} karakter");
            var chat = For(s);
            chat.AddMessage(text, false);
            chat.ShowAndActivate();
        });

        session.Files.Changed += info => Ui(() =>
        {
            if (info.Clipboard) return;  // pano aktarımları sohbet penceresinde gösterilmez
            var chat = For(session);
            chat.UpdateTransfer(info);
            // Incoming transfers and failed transfers bring the window forward; successful
            // outgoing transfers only update it.
            if (info.Outgoing == false || info.State == TransferState.Failed)
            {
                chat.ShowAndActivate();
            }
        });
    }

    public ChatWindow For(HostSession session)
    {
        if (_chats.TryGetValue(session, out var chat))
            return chat;

        chat = new ChatWindow("Sohbet – " + session.ViewerIdPretty + " (bu bilgisayara bağlı)", session.ViewerIdPretty,
            _downloadFolder, _localFileAccess);
        // A failed send is reported inside the window instead of being thrown to the caller.
        chat.MessageSubmitted += async text =>
        {
            try { await session.SendChatAsync(text); }
            catch { chat.AddSystem("Mesaj gönderilemedi (oturum kapalı)."); }
        };

        // Without local file access the window offers no way to send files to the session.
        if (_localFileAccess)
        {
            chat.FilesSubmitted += paths =>
            {
                foreach (var path in paths)
                    _ = Task.Run(() => session.Files.SendFileAsync(path));
            };
        }

        chat.TransferCancelled += id => session.Files.Cancel(id);

        _chats[session] = chat;
        return chat;
    }

    public void Ended(HostSession session)
    {
        // Only an existing window is notified. After removal, a later For call for the same
        // session creates a fresh window.
        if (_chats.Remove(session, out var chat))
        {
            chat.AddSystem("Oturum sona erdi.");
            chat.SessionEnded();
        }
    }

    public void CloseAll()
    {
        foreach (var chat in _chats.Values)
            chat.CloseForGood();
        _chats.Clear();
    }

    private static void Ui(Action action)
        => System.Windows.Application.Current?.Dispatcher.InvokeAsync(action);
}
