using System.IO;
using System.Collections.Concurrent;
using RemoteDesk.Common.Protocol;

namespace RemoteDesk.App.Features;

/// <summary>
/// Oturum kanalı üzerinden iki yönlü dosya aktarımı (host ve izleyici aynı sınıfı kullanır).
/// Gelen dosyalar indirme klasörüne kaydedilir; ilerleme Changed ile bildirilir.
/// </summary>
/// <remarks>
/// Akış: gönderen FileOffer yollar ve onayı bekler (Waiting); alan taraf dosya aktarımı açıksa
/// indirme klasöründe geçici bir ".part" dosyası açıp FileAccept döner; gönderen 64 KB'lık
/// FileChunk'lar ve sonunda FileEnd yollar. Alan taraf FileEnd'de dosyayı çakışmayan bir ada
/// taşır. Her iki taraf da FileCancel ile aktarımı bitirebilir; yarım dosya silinir.
/// </remarks>
public sealed class FileTransfers : IDisposable
{
    private const int ChunkSize = 64 * 1024;
    /// <summary>Running bildirimleri en fazla bu aralıkla (ms) yapılır; ilk ve son parça her zaman.</summary>
    private const long ReportIntervalMs = 100;

    private readonly IPacketChannel _channel;
    private readonly Func<string> _downloadFolder;
    private readonly Func<bool> _available;
    private readonly Func<bool> _clipboardAllowed;
    private readonly ConcurrentDictionary<Guid, Transfer> _transfers = new();

    /// <param name="clipboardAllowed">Pano aktarımı teklifleri bu false iken kaydedilmeden reddedilir.</param>
    public FileTransfers(IPacketChannel channel, Func<string> downloadFolder, Func<bool> available,
        Func<bool> clipboardAllowed)
    {
        _channel = channel;
        _downloadFolder = downloadFolder;
        _available = available;
        _clipboardAllowed = clipboardAllowed;
    }

    public event Action<TransferInfo>? Changed;

    /// <summary>
    /// Dosyayı karşı tarafa gönderir; aktarım bittiğinde (tamamlandı, reddedildi, iptal edildi
    /// ya da bağlantı koptu) döner. Hata fırlatmaz, sonucu Changed bildirir.
    /// </summary>
    public async Task SendFileAsync(string path, bool clipboard = false)
    {
        var t = new Transfer(Guid.NewGuid(), Path.GetFileName(path), true, clipboard);
        try
        {
            t.File = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete,
                ChunkSize, useAsync: true);
            t.Size = t.File.Length;
        }
        catch (Exception ex)
        {
            Report(t, TransferState.Failed, "Dosya açılamadı: " + ex.Message);
            return;
        }

        _transfers[t.Id] = t;
        Report(t, TransferState.Waiting, "Karşı tarafın onayı bekleniyor…");
        try
        {
            await _channel.SendAsync(PacketType.FileOffer, PacketPayload.Build(w =>
            {
                w.Write(t.Id);
                w.Write(t.Name);
                w.Write(t.Size);
                w.Write(clipboard);
            }));
            await t.Accepted.Task.WaitAsync(t.Cts.Token);

            var buffer = new byte[ChunkSize];
            while (t.Done < t.Size)
            {
                var n = await t.File.ReadAsync(buffer.AsMemory(0, (int)Math.Min(ChunkSize, t.Size - t.Done)), t.Cts.Token);
                if (n == 0) throw new IOException("Dosya gönderilirken kısaldı.");
                var chunk = n == buffer.Length ? buffer : buffer[..n];
                await _channel.SendAsync(PacketType.FileChunk, PacketPayload.Build(w =>
                {
                    w.Write(t.Id);
                    w.WriteBytes(chunk);
                }));
                t.Done += n;
                ReportProgress(t);
                // Changed içinden yapılan bir iptal de sonraki parçadan önce görülür.
                if (t.Cts.IsCancellationRequested) return;
            }

            await _channel.SendAsync(PacketType.FileEnd, PacketPayload.Build(w => w.Write(t.Id)));
            End(t, TransferState.Completed, "");
        }
        catch (Exception ex)
        {
            // Already ended (cancelled here or by the peer): End does nothing a second time.
            End(t, TransferState.Failed, "Aktarım kesildi: " + ex.Message);
        }
    }

    /// <summary>Bu taraftan iptal: karşı tarafa FileCancel gider, yarım dosya silinir.</summary>
    public void Cancel(Guid id)
    {
        if (_transfers.TryGetValue(id, out var t) && End(t, TransferState.Failed, "İptal edildi."))
            _ = SendCancelAsync(id, "Karşı taraf aktarımı iptal etti.");
    }

    /// <summary>Oturumun okuma döngüsünden gelen paketi işler; aktarım paketi değilse false.</summary>
    public async Task<bool> HandleAsync(Packet packet)
    {
        if (packet.Type is not (PacketType.FileOffer or PacketType.FileAccept or PacketType.FileChunk
            or PacketType.FileEnd or PacketType.FileCancel))
        {
            return false;
        }

        var r = packet.Reader();
        var id = r.ReadGuid();
        if (packet.Type == PacketType.FileOffer)
        {
            await OfferedAsync(id, r.ReadString(), r.ReadInt64(), r.ReadBoolean());
            return true;
        }

        // Bitmiş ya da bilinmeyen aktarımın geç gelen paketleri yok sayılır.
        if (!_transfers.TryGetValue(id, out var t)) return true;
        switch (packet.Type)
        {
            case PacketType.FileAccept when t.Outgoing:
                t.Accepted.TrySetResult();
                break;
            case PacketType.FileChunk when !t.Outgoing:
                await ChunkAsync(t, r.ReadBytes());
                break;
            case PacketType.FileEnd when !t.Outgoing:
                await FinishIncomingAsync(t);
                break;
            case PacketType.FileCancel:
                End(t, TransferState.Failed, r.ReadString());
                break;
        }
        return true;
    }

    /// <summary>Oturum bitti: açık aktarımlar başarısız sayılır, yarım dosyalar silinir.</summary>
    public void Dispose()
    {
        foreach (var t in _transfers.Values)
            End(t, TransferState.Failed, "Oturum sona erdi.");
    }

    private async Task OfferedAsync(Guid id, string offeredName, long size, bool clipboard)
    {
        // Karşının verdiği ad yalnızca dosya adına indirilir (klasör ya da "..", her iki ayraçla).
        var name = Path.GetFileName(offeredName.Replace('\\', '/'));
        foreach (var c in Path.GetInvalidFileNameChars())
            name = name.Replace(c, '_');
        if (name.Trim('.', ' ').Length == 0) name = "dosya";

        var t = new Transfer(id, name, false, clipboard) { Size = size };
        if (!_available())
        {
            Report(t, TransferState.Failed, "Dosya aktarımı bu bilgisayarda kapalı; gelen dosya reddedildi.");
            await SendCancelAsync(id, "Karşı tarafta dosya aktarımı kapalı.");
            return;
        }
        if (clipboard && !_clipboardAllowed())
        {
            await SendCancelAsync(id, "Karşı tarafta pano paylaşımı kapalı.");
            return;
        }
        if (size < 0 || !_transfers.TryAdd(id, t))
        {
            await SendCancelAsync(id, "Geçersiz dosya teklifi.");
            return;
        }

        try
        {
            var folder = _downloadFolder();
            Directory.CreateDirectory(folder);
            t.PartPath = Path.Combine(folder, $"{id:N}.part");
            t.File = new FileStream(t.PartPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, ChunkSize, useAsync: true);
            await _channel.SendAsync(PacketType.FileAccept, PacketPayload.Build(w => w.Write(id)));
            Report(t, TransferState.Running, "");
        }
        catch (Exception ex)
        {
            await FailAsync(t, "Dosya kaydedilemedi: " + ex.Message);
        }
    }

    private async Task ChunkAsync(Transfer t, byte[] data)
    {
        string? error = null;
        await t.Lock.WaitAsync();
        try
        {
            if (t.Ended) return;
            if (t.Done + data.Length > t.Size)
                throw new InvalidDataException("Dosya bildirilen boyuttan büyük geldi.");
            await t.File!.WriteAsync(data);
            t.Done += data.Length;
        }
        catch (Exception ex) { error = "Dosya yazılamadı: " + ex.Message; }
        finally { t.Lock.Release(); }

        if (error is null) ReportProgress(t);
        else await FailAsync(t, error);
    }

    private async Task FinishIncomingAsync(Transfer t)
    {
        string target = "";
        string? error = null;
        await t.Lock.WaitAsync();
        try
        {
            if (t.Ended) return;
            if (t.Done != t.Size)
                throw new InvalidDataException("Dosya eksik geldi.");
            await t.File!.DisposeAsync();
            // Aynı adlı dosyanın üzerine yazılmaz: "rapor.pdf", "rapor (1).pdf", ...
            var folder = Path.GetDirectoryName(t.PartPath)!;
            var stem = Path.GetFileNameWithoutExtension(t.Name);
            var ext = Path.GetExtension(t.Name);
            target = Path.Combine(folder, t.Name);
            for (var i = 1; ; i++)
            {
                // Another session may take the same name between the check and the move.
                if (!File.Exists(target) && !Directory.Exists(target))
                {
                    try
                    {
                        File.Move(t.PartPath!, target);
                        break;
                    }
                    catch (IOException) when (File.Exists(target)) { }
                }
                target = Path.Combine(folder, $"{stem} ({i}){ext}");
            }
            t.PartPath = null;
        }
        catch (Exception ex) { error = "Dosya kaydedilemedi: " + ex.Message; }
        finally { t.Lock.Release(); }

        if (error is null) End(t, TransferState.Completed, target);
        else await FailAsync(t, error);
    }

    /// <summary>Bu taraftaki bir hata: aktarım biter, karşı taraf da haberdar edilir.</summary>
    private async Task FailAsync(Transfer t, string message)
    {
        if (End(t, TransferState.Failed, message))
            await SendCancelAsync(t.Id, "Karşı taraf dosyayı kaydedemedi.");
    }

    /// <summary>
    /// Aktarımı bir kez bitirir: dosyayı kapatır, başarısızsa yarım dosyayı siler, son durumu
    /// bildirir. Zaten bitmişse false döner ve hiçbir şey yapmaz.
    /// </summary>
    private bool End(Transfer t, TransferState state, string message)
    {
        t.Lock.Wait();
        try
        {
            if (t.Ended) return false;
            t.Ended = true;
            t.File?.Dispose();
            if (t.PartPath != null)
            {
                try { File.Delete(t.PartPath); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
        finally { t.Lock.Release(); }

        _transfers.TryRemove(t.Id, out _);
        t.Cts.Cancel();
        Report(t, state, message);
        return true;
    }

    private void ReportProgress(Transfer t)
    {
        var now = Environment.TickCount64;
        if (now - t.LastReport < ReportIntervalMs && t.Done < t.Size) return;
        t.LastReport = now;
        if (!t.Ended) Report(t, TransferState.Running, "");
    }

    private void Report(Transfer t, TransferState state, string message)
        => Changed?.Invoke(new TransferInfo(t.Id, t.Name, t.Outgoing, t.Size, t.Done, state, message, t.Clipboard));

    private async Task SendCancelAsync(Guid id, string reason)
    {
        try
        {
            await _channel.SendAsync(PacketType.FileCancel, PacketPayload.Build(w =>
            {
                w.Write(id);
                w.Write(reason);
            }));
        }
        catch
        {
            // Kanal kapandıysa karşı taraf aktarımı zaten oturumla birlikte bitirir.
        }
    }

    private sealed class Transfer(Guid id, string name, bool outgoing, bool clipboard)
    {
        public Guid Id { get; } = id;
        public string Name { get; } = name;
        public bool Outgoing { get; } = outgoing;
        public bool Clipboard { get; } = clipboard;
        public long Size { get; set; }
        public long Done { get; set; }
        public bool Ended { get; set; }
        public long LastReport { get; set; }
        public FileStream? File { get; set; }
        /// <summary>Gelen aktarımın geçici dosyası; taşındıktan sonra null.</summary>
        public string? PartPath { get; set; }
        /// <summary>Dosya işlemlerini okuma döngüsüyle Cancel arasında sıralar.</summary>
        public SemaphoreSlim Lock { get; } = new(1, 1);
        public CancellationTokenSource Cts { get; } = new();
        public TaskCompletionSource Accepted { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }
}
