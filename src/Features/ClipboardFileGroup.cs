namespace RemoteDesk.App.Features;

/// <summary>
/// Panodan birlikte kopyalanıp gelen dosyaları bir grup olarak toplar: sürenlerin hepsi bitince
/// tamamlananlar birlikte panoya konur (host ve izleyici aynı kuralı kullanır).
/// </summary>
public sealed class ClipboardFileGroup
{
    private readonly HashSet<Guid> _pending = new();
    private readonly List<string> _files = new();

    /// <summary>Gelen bir pano aktarımının durumunu işler; grup bitti ve en az bir dosya kaydedildiyse true.</summary>
    public bool Update(TransferInfo info, out string[] files)
    {
        files = [];
        if (info.State is TransferState.Waiting or TransferState.Running)
        {
            // Hiçbiri beklenmezken gelen aktarım yeni bir grup başlatır.
            if (_pending.Count == 0) _files.Clear();
            _pending.Add(info.Id);
            return false;
        }

        // Reddedilen teklif hiç sürmedi; eklenecek bir şeyi yok.
        if (!_pending.Remove(info.Id)) return false;
        if (info.State == TransferState.Completed) _files.Add(info.Message);
        if (_pending.Count > 0 || _files.Count == 0) return false;
        files = _files.ToArray();
        return true;
    }
}
