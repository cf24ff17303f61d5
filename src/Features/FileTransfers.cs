using RemoteDesk.Common.Protocol;

namespace RemoteDesk.App.Features;

/// <summary>
/// Oturum kanalı üzerinden iki yönlü dosya aktarımı (host ve izleyici aynı sınıfı kullanır).
/// Gelen dosyalar indirme klasörüne kaydedilir; ilerleme Changed ile bildirilir.
/// </summary>
public sealed class FileTransfers
{
    public FileTransfers(IPacketChannel channel, Func<string> downloadFolder, Func<bool> available) => throw new NotImplementedException();

    public event Action<TransferInfo>? Changed;

    public Task SendFileAsync(string path, bool clipboard = false) => throw new NotImplementedException();
    public void Cancel(Guid id) => throw new NotImplementedException();

    /// <summary>Oturumun okuma döngüsünden gelen paketi işler; aktarım paketi değilse false.</summary>
    public Task<bool> HandleAsync(Packet packet) => throw new NotImplementedException();
}
