/*
 * Runs one viewer session in its own window. Connect checks the license session limit, records the
 * ID as recent and opens the window, whose RunAsync adds a history entry, obtains a channel
 * through ViewerConnector and then starts two background loops. SendLoopAsync drains the outbox so
 * that input, chat and clipboard packets leave in order. ReadLoopAsync offers each packet to
 * FileTransfers first and otherwise passes it to Handle. Decoding runs on the read loop, while
 * controls and the bitmap are touched only on the UI thread through the Dispatcher. EndSession is
 * the single teardown path; it is guarded by _ended and reached from the Closed event or from
 * OnSessionLost.
 */
using System.Collections.Specialized;
using System.Security.Cryptography;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RemoteDesk.App.Agent;
using RemoteDesk.App.Features;
using RemoteDesk.App.Net;
using RemoteDesk.App.Video;
using RemoteDesk.Common.Protocol;
using MouseAction = RemoteDesk.Common.Protocol.MouseAction;

namespace RemoteDesk.App;

/// <summary>Uzak bilgisayarın ekranı: izleyici oturumunun penceresi.</summary>
public partial class RemoteWindow : Window
{
    /// <summary>Açık (bağlanan ya da bağlı) uzak pencereler; lisanstaki eşzamanlı oturum sınırı bunlarla sayılır.</summary>
    private static readonly List<RemoteWindow> Open = new();

    /// <summary>H.264 çözücü denemesi pahalıdır (tam bir çözücü kurar); işlem başına bir kez, arka planda yapılır.</summary>
    private static readonly Lazy<Task<bool>> H264Available = new(() => Task.Run(H264Decoder.IsAvailable));

    /// <summary>Windows'un genişletilmiş (E0 önekli) saydığı tuşlar.</summary>
    private static readonly HashSet<Key> ExtendedKeys =
    [
        Key.RightCtrl, Key.RightAlt, Key.Insert, Key.Delete, Key.Home, Key.End, Key.PageUp, Key.PageDown,
        Key.Left, Key.Up, Key.Right, Key.Down, Key.NumLock, Key.Divide, Key.PrintScreen, Key.LWin, Key.RWin,
        Key.Apps, Key.Cancel,
    ];

    private readonly AppSettings _settings;
    private readonly string _targetId;
    private readonly string _pretty;
    private readonly CancellationTokenSource _cts = new();
    /// <summary>Giriş ve sohbet paketleri sırası bozulmadan tek bir gönderim döngüsünden çıkar.</summary>
    private readonly Channel<(PacketType Type, byte[] Payload)> _outbox =
        Channel.CreateUnbounded<(PacketType, byte[])>(new UnboundedChannelOptions { SingleReader = true });
    /// <summary>
    /// Keys currently held down on the remote side, with their extended flag, so that ReleaseKeys
    /// can send matching key-ups.
    /// </summary>
    private readonly HashSet<(ushort Vk, bool Extended)> _keysDown = new();

    private ConnectionHistory? _history;
    private HistoryEntry? _entry;
    private SessionChannel? _channel;
    private FileTransfers? _files;
    private ChatWindow? _chat;
    /// <summary>
    /// Set once by EndSession. Continuations on the UI thread check it before touching the session
    /// or the chat.
    /// </summary>
    private bool _ended;

    // UI iş parçacığında: resim, imleç, ekran listesi.
    private WriteableBitmap? _bitmap;
    private Cursor? _remoteCursor;
    private bool _cursorVisible = true;
    /// <summary>
    /// True while the code itself changes the monitor selection, so MonitorBox_SelectionChanged
    /// does not echo that change back as a SelectMonitor request.
    /// </summary>
    private bool _monitorsUpdating;
    /// <summary>
    /// The last mouse position sent; -1 guarantees that the first move after a picture reset is
    /// sent.
    /// </summary>
    private int _lastX = -1, _lastY = -1;

    // Yalnızca okuma döngüsünde: çözücü ve kare tamponu.
    private H264Decoder? _decoder;
    /// <summary>
    /// The Bgr32 buffer, width*height*4 bytes, that the H.264 decoder writes into; it is
    /// reallocated on every VideoFormat.
    /// </summary>
    private byte[] _frame = [];
    /// <summary>Henüz yazılmamış değişen kutucuklar (sütun, satır); null = hepsi.</summary>
    private List<(ushort X, ushort Y)>? _tiles = [];
    private int _width, _height;
    /// <summary>
    /// Set when a KeyFrameRequest is sent and cleared by a key frame or a format change, so a run
    /// of broken frames sends only one request.
    /// </summary>
    private bool _keyFrameRequested;

    // Pano: son eşitlenen metin ya da dosya listesi (iki yönde de) ve hosttan gelen pano dosyaları.
    private string? _clipboardText;
    /// <summary>
    /// Together with _clipboardText, this remembers what was last synchronized so that
    /// SendClipboard does not return what just came from the host.
    /// </summary>
    private string[] _clipboardDrop = [];
    private readonly ClipboardFileGroup _clipboardFiles = new();

    /// <summary>Ana pencerenin Bağlan düğmesi: ID'ye bağlanır, oturumu bu pencerede açar.</summary>
    public static void Connect(Window owner, ServerConnection server, AppSettings settings, ECDsa identity,
        string targetId, string password)
    {
        targetId = targetId.Replace(" ", "");
        // Open also counts windows that are still connecting. For example, with a limit of 2 and
        // two windows open, a third attempt is refused and nothing is recorded.
        var limit = LicenseState.Current.Sessions;
        if (Open.Count >= limit)
        {
            UcDialog.Warning(owner, "Oturum sınırı",
                $"Lisansınızla ({LicenseState.Current.PlanName}) aynı anda en fazla {limit} uzak oturum açabilirsiniz. " +
                "Yeni bir bağlantı için açık oturumlardan birini kapatın.");
            return;
        }

        // The ID is recorded as recent and saved before connecting, so failed attempts appear in
        // the recent list too.
        settings.AddRecent(targetId);
        settings.Save();

        var window = new RemoteWindow(settings, targetId);
        // Adding the window now takes one slot of the limit; the Closed handler removes it and
        // frees the slot.
        Open.Add(window);
        window.Show();
        // RunAsync is not awaited; it handles its own failures and reports them through this
        // window or a dialog.
        _ = window.RunAsync(owner, server, identity, password);
    }

    private RemoteWindow(AppSettings settings, string targetId)
    {
        InitializeComponent();
        _settings = settings;
        _targetId = targetId;
        _pretty = IdFormat.Pretty(targetId);
        Title = "UçDesk – " + _pretty;
        Icon = Application.Current?.MainWindow?.Icon;
        PeerText.Text = _pretty;
        ConnectingText.Text = _pretty + " bilgisayarına bağlanılıyor...";

        // Activation sends the local clipboard to the host; losing activation releases any keys
        // still held on the remote side.
        Activated += (_, _) => SendClipboard();
        Deactivated += (_, _) => ReleaseKeys();
        Closed += (_, _) =>
        {
            Open.Remove(this);
            // A window closed before a channel existed, whose history Failure is still the empty
            // string, is recorded as cancelled.
            if (_channel is null && _entry is { Failure: "" }) _entry.Failure = "Vazgeçildi.";
            EndSession();
            _remoteCursor?.Dispose();
        };
    }

    // ---------------- Bağlantı ve oturum ----------------

    private async Task RunAsync(Window owner, ServerConnection server, ECDsa identity, string password)
    {
        // The history entry is created before the attempt, so failures and cancellations are
        // recorded as well; Method records whether a password was given.
        _history = ConnectionHistory.For(_settings.Folder);
        _entry = _history.Add(new HistoryEntry
        {
            Start = DateTime.Now,
            Incoming = false,
            PeerId = _targetId,
            Method = string.IsNullOrEmpty(password) ? "Onay ile" : "Şifre ile",
        });

        try
        {
            // The callback receives the verification code, possibly off the UI thread, so it is
            // dispatched; an empty password selects the approval wording.
            _channel = await ViewerConnector.ConnectAsync(server, _settings, identity, _targetId, password,
                code => Dispatcher.InvokeAsync(() => ShowCode(code, string.IsNullOrEmpty(password))), _cts.Token);
        }
        catch (ViewerConnectException ex)
        {
            AppLog.Write($"Bağlanılamadı ({_pretty}): {ex.Message}");
            // If the window is already closed, the Closed handler has recorded the outcome and no
            // error is shown.
            if (_ended) return;
            _entry.Failure = ex.Message;
            // Failure is set before Close because Close triggers Closed and then EndSession, which
            // finishes the history entry with this text.
            Close();
            // The error dialog is owned by the main window because this window has just closed.
            UcDialog.Error(owner, "Bağlanılamadı", ex.Message);
            return;
        }
        catch (OperationCanceledException)
        {
            // Pencere kapatıldı; geçmiş kaydı kapanırken tamamlandı.
            return;
        }

        // Pencere, cevap gelirken kapatıldıysa kanal burada bırakılır.
        if (_ended) { _channel.Dispose(); return; }

        AppLog.Write($"Uzak oturum başladı: {_pretty} (kod {_channel.VerificationCode})");
        // FileTransfers receives getters rather than values, so changes to the folder or the
        // permissions take effect during the session.
        _files = new FileTransfers(_channel.Packets, () => _settings.EffectiveDownloadFolder, () => _settings.AllowFileTransfer,
            () => _settings.AllowClipboard);
        _files.Changed += info => Dispatcher.InvokeAsync(() => OnTransfer(info));
        // Subscribed only once the session exists; EndSession unsubscribes, because the static
        // event would otherwise keep this window alive.
        ClipboardMonitor.Changed += OnClipboardChanged;

        ConnectingPanel.Visibility = Visibility.Collapsed;
        Toolbar.IsEnabled = true;
        RemoteImage.Focus();

        // The H.264 probe runs once per process, and its result tells the host in ViewerHello
        // whether this viewer can decode H.264.
        var h264 = await H264Available.Value;
        // ViewerHello is queued before the send loop starts, so it is always the first packet
        // sent.
        Send(PacketType.ViewerHello, PacketPayload.Build(w => w.Write(h264)));
        _ = Task.Run(SendLoopAsync);
        _ = Task.Run(ReadLoopAsync);
        // SendClipboard returns early while _channel is null, so a window that was activated
        // during the connection attempt sends the clipboard now.
        if (IsActive) SendClipboard();
    }

    private void ShowCode(string code, bool approval)
    {
        ConnectingText.Text = approval
            ? _pretty + " bilgisayarındaki kullanıcının onayı bekleniyor..."
            : _pretty + " bilgisayarında şifre doğrulanıyor...";
        CodeText.Text = code;
        CodeText.Visibility = Visibility.Visible;
        // Kodu karşı taraf yalnız onay penceresinde görür; şifreyle bağlanırken ipucu gösterilmez.
        CodeHint.Text = "Bu doğrulama kodu karşı bilgisayarın ekranında görünen kodla aynı olmalıdır. Farklıysa bağlantıyı kesin.";
        CodeHint.Visibility = approval ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Oturumu bir kez bitirir: kanal kapanır, geçmiş kaydı tamamlanır, sohbet penceresine haber verilir.</summary>
    private void EndSession()
    {
        // Runs at most once, always on the UI thread, whether reached from Closed or from
        // OnSessionLost.
        if (_ended) return;
        _ended = true;
        // Cancelling stops both loops and completing the writer ends ReadAllAsync; the channel and
        // the file transfers are disposed only after that.
        _cts.Cancel();
        _outbox.Writer.TryComplete();
        _channel?.Dispose();
        _files?.Dispose();
        if (_entry != null) _history?.Finish(_entry);
        ClipboardMonitor.Changed -= OnClipboardChanged;
        if (_chat != null)
        {
            _chat.AddSystem("Oturum sona erdi.");
            // _chat is cleared, so handlers that still run check _ended before calling Chat() and
            // do not open a new window.
            _chat.SessionEnded();
            _chat = null;
        }
    }

    /// <summary>Oturum karşı taraftan ya da bağlantı koptuğu için bitti.</summary>
    private void OnSessionLost()
    {
        // When the user has closed the window, _ended is already set, so no "connection lost"
        // dialog appears.
        if (_ended) return;
        EndSession();
        UcDialog.Info(this, "Bağlantı kesildi", "Oturum sona erdi.");
        // Close triggers the Closed handler, whose EndSession call returns at once.
        Close();
    }

    private void Send(PacketType type, byte[] payload)
    {
        // Packets are dropped before the channel exists. After EndSession the writer is completed,
        // so TryWrite fails and the packet is dropped as well.
        if (_channel != null) _outbox.Writer.TryWrite((type, payload));
    }

    private async Task SendLoopAsync()
    {
        try
        {
            // This is the only reader of the outbox, which matches SingleReader, so packets are
            // sent in the order they were queued.
            await foreach (var (type, payload) in _outbox.Reader.ReadAllAsync(_cts.Token))
                await _channel!.Packets.SendAsync(type, payload, _cts.Token);
        }
        catch (Exception ex) when (!_cts.IsCancellationRequested)
        {
            // A send failure cancels _cts, which also stops the read loop and leads to
            // OnSessionLost.
            AppLog.Write("Uzak oturuma gönderilemedi: " + ex.Message);
            // Okuma döngüsü de durur ve oturum bitmiş sayılır.
            _cts.Cancel();
        }
        catch (Exception) { }
    }

    private async Task ReadLoopAsync()
    {
        try
        {
            while (true)
            {
                // P2P teklifleri kanalın kendi içinde cevaplanır; buraya yalnızca oturum paketleri gelir.
                var packet = await _channel!.Packets.ReceiveAsync(_cts.Token);
                // FileTransfers claims file packets first, and a true result means the packet is
                // consumed.
                if (await _files!.HandleAsync(packet)) continue;
                Handle(packet);
            }
        }
        catch (Exception ex) when (ex is EndOfStreamException || _cts.IsCancellationRequested) { }
        catch (Exception ex)
        {
            AppLog.Write("Uzak oturum okunamadı: " + ex.Message);
        }
        finally
        {
            // The decoder belongs to the read loop, so it is released here whatever the reason the
            // loop ended.
            _decoder?.Dispose();
            _decoder = null;
        }
        // When the window was closed first, OnSessionLost finds _ended set and does nothing.
        _ = Dispatcher.InvokeAsync(OnSessionLost);
    }

    /// <summary>Okuma döngüsünde çalışır: ağır çözme burada, bitmap'e yazma UI iş parçacığında.</summary>
    private void Handle(Packet packet)
    {
        var r = packet.Reader();
        switch (packet.Type)
        {
            case PacketType.VideoFormat:
            {
                // VideoFormat carries width, height, an H.264 flag and the monitor index, in that
                // order.
                int w = r.ReadInt32(), h = r.ReadInt32();
                bool h264 = r.ReadBoolean();
                int monitor = r.ReadInt32();
                // Sizes outside 1..16384 are ignored; the upper bound keeps w*h*4 within int
                // range, since 16384*16384*4 = 1,073,741,824.
                if (w <= 0 || h <= 0 || w > 16384 || h > 16384) return;
                // The old decoder is always dropped. If creating a new H.264 decoder fails,
                // _decoder stays null and later VideoFrame packets are ignored.
                _decoder?.Dispose();
                _decoder = null;
                if (h264)
                {
                    try { _decoder = new H264Decoder(); }
                    catch (Exception ex) { AppLog.Write("H.264 çözücü açılamadı: " + ex.Message); }
                }
                (_width, _height, _frame, _tiles, _keyFrameRequested) = (w, h, new byte[w * h * 4], null, false);
                // Invoke blocks the read loop until the new bitmap exists, so the packets that
                // follow paint at the new size. Setting _tiles to null just above makes the first
                // decoded frame paint every tile.
                Dispatcher.Invoke(() => ResetPicture(w, h, monitor));
                break;
            }
            case PacketType.VideoFrame:
            {
                // VideoFrame carries a key flag, a tile count (negative means the whole frame,
                // giving null), the tile list and the encoded data.
                var key = r.ReadBoolean();
                var count = r.ReadInt32();
                var tiles = count < 0 ? null : new List<(ushort X, ushort Y)>(count);
                for (var i = 0; i < count; i++) tiles!.Add((r.ReadUInt16(), r.ReadUInt16()));
                var data = r.ReadBytes();
                // A key frame clears the request flag even when there is no decoder to use it.
                if (key) _keyFrameRequested = false;
                // With no decoder the frame is dropped. Otherwise the frame's tiles are merged
                // with tiles still owed: if a frame listing (0,0) and (1,0) produces no picture
                // and the next lists (2,3), the next decoded picture paints all three. A null on
                // either side means paint everything.
                if (_decoder is null) return;
                // Çıkış vermeyen karenin kutucukları bir sonraki çözülen kareden yazılır.
                _tiles = _tiles is null || tiles is null ? null : [.. _tiles, .. tiles];
                try
                {
                    // Decode returns false when it produces no picture; the merged tiles are then
                    // kept for the next frame.
                    if (_decoder.Decode(data, _width, _height, _frame))
                    {
                        PaintDecoded(_tiles);
                        // Reset to an empty list, not null, so the next frame paints only its own
                        // changed tiles.
                        _tiles = [];
                    }
                }
                catch (Exception ex)
                {
                    // Bozuk akış bir sonraki anahtar kareyle toparlanır; istek anahtar kare gelene kadar bir kez gider.
                    AppLog.Write("H.264 karesi çözülemedi: " + ex.Message);
                    if (!_keyFrameRequested)
                    {
                        _keyFrameRequested = true;
                        Send(PacketType.KeyFrameRequest, PacketPayload.Empty);
                    }
                }
                break;
            }
            case PacketType.JpegTile or PacketType.RefineTile:
            {
                // Tiles carry x and y followed by two more ints that are read and discarded; the
                // size is taken from the decoded image itself.
                int x = r.ReadInt32(), y = r.ReadInt32();
                r.ReadInt32(); r.ReadInt32();
                var tile = DecodeTile(r.ReadBytes(), out var w, out var h);
                if (tile != null) Dispatcher.Invoke(() => Paint(x, y, w, h, tile));
                break;
            }
            case PacketType.CursorShape:
            {
                // The cursor is built on the UI thread, and if creation gives null,
                // SetRemoteCursor keeps the current cursor.
                int hotX = r.ReadInt32(), hotY = r.ReadInt32(), w = r.ReadInt32(), h = r.ReadInt32();
                var pixels = r.ReadBytes();
                Dispatcher.InvokeAsync(() => SetRemoteCursor(CursorFactory.Create(pixels, w, h, hotX, hotY)));
                break;
            }
            case PacketType.CursorPos:
            {
                // The position is read and discarded; only the visibility flag is used, which
                // hides the local cursor over the picture.
                r.ReadInt32(); r.ReadInt32();
                var visible = r.ReadBoolean();
                Dispatcher.InvokeAsync(() => { _cursorVisible = visible; ApplyCursor(); });
                break;
            }
            case PacketType.MonitorList:
            {
                var monitors = new List<MonitorInfo>();
                // The list is count-prefixed, and each entry is read as index, device name, x, y,
                // width, height and then a boolean, in that left-to-right order.
                for (int i = r.ReadInt32(); i > 0; i--)
                {
                    int index = r.ReadInt32();
                    var device = r.ReadString();
                    int x = r.ReadInt32(), y = r.ReadInt32(), w = r.ReadInt32(), h = r.ReadInt32();
                    monitors.Add(new MonitorInfo(index, device, new System.Drawing.Rectangle(x, y, w, h), r.ReadBoolean()));
                }
                Dispatcher.InvokeAsync(() => SetMonitors(monitors));
                break;
            }
            case PacketType.Chat:
            {
                var text = r.ReadString();
                Dispatcher.InvokeAsync(() =>
                {
                    // A message arriving after the session ended is dropped instead of opening a
                    // new chat window.
                    if (_ended) return;
                    var chat = Chat();
                    chat.AddMessage(text, false);
                    chat.ShowAndActivate();
                });
                break;
            }
            case PacketType.ClipboardText:
            {
                var text = r.ReadString();
                Dispatcher.InvokeAsync(() =>
                {
                    // Host text is applied only while clipboard sharing is allowed. Remembering it
                    // keeps SendClipboard from sending it back when the local clipboard change
                    // fires.
                    if (!_settings.AllowClipboard) return;
                    (_clipboardText, _clipboardDrop) = (text, []);
                    try { Clipboard.SetText(text); }
                    catch (Exception ex) { AppLog.Write("Pano yazılamadı: " + ex.Message); }
                });
                break;
            }
        }
    }

    // ---------------- Resim ----------------

    private void ResetPicture(int w, int h, int monitor)
    {
        // The bitmap is Bgr32 at 96 DPI, so one bitmap pixel is one remote pixel, in the same
        // format that tiles and the decoder produce.
        _bitmap = new WriteableBitmap(w, h, 96, 96, PixelFormats.Bgr32, null);
        RemoteImage.Source = _bitmap;
        // Resetting the last position makes the next mouse move be sent even if its coordinates
        // are unchanged.
        _lastX = _lastY = -1;
        SelectMonitorItem(monitor);
    }

    private void Paint(int x, int y, int w, int h, byte[] pixels)
    {
        // Biçim değişikliğiyle yarışan eski bir karo yeni resmin dışına düşebilir; o zaman atlanır.
        if (_bitmap is null || x < 0 || y < 0 || x + w > _bitmap.PixelWidth || y + h > _bitmap.PixelHeight) return;
        // The stride is w*4 because Bgr32 uses four bytes per pixel.
        _bitmap.WritePixels(new Int32Rect(x, y, w, h), pixels, w * 4, 0);
    }

    /// <summary>
    /// Çözülen kareden yalnız hostun değişti dediği 64×64 kutucukları yazar (null = hepsi);
    /// durağan yerlere gelmiş kayıpsız PNG kutucukları (RefineTile) böylece korunur. Okuma döngüsünde çalışır.
    /// </summary>
    private void PaintDecoded(List<(ushort X, ushort Y)>? changed)
    {
        // Tiles are indexed as pixel offset divided by the tile size. For example, with 64×64
        // tiles a 1920×1080 frame has 30 columns and 17 rows, and the bottom row is 1080-1024 = 56
        // pixels high.
        const int size = RefineTracker.TileSize;
        var stride = _width * 4;
        var set = changed?.ToHashSet();
        var tiles = new List<(int X, int Y, int W, int H, byte[] Pixels)>();
        for (var ty = 0; ty < _height; ty += size)
        {
            for (var tx = 0; tx < _width; tx += size)
            {
                // A tile is skipped unless its (column, row) is in the changed set; with no set,
                // every tile is copied.
                if (set is not null && !set.Contains(((ushort)(tx / size), (ushort)(ty / size)))) continue;
                int w = Math.Min(size, _width - tx), h = Math.Min(size, _height - ty);
                var pixels = new byte[w * h * 4];
                // Each row is copied from the full-frame stride into the tile's own stride.
                for (var y = 0; y < h; y++)
                    Buffer.BlockCopy(_frame, (ty + y) * stride + tx * 4, pixels, y * w * 4, w * 4);
                tiles.Add((tx, ty, w, h, pixels));
            }
        }
        // The tiles are copied out on the read loop because the next decode overwrites _frame; the
        // UI thread only writes the copies.
        if (tiles.Count > 0)
            Dispatcher.Invoke(() => { foreach (var t in tiles) Paint(t.X, t.Y, t.W, t.H, t.Pixels); });
    }

    /// <summary>JPEG ya da PNG karoyu Bgr32 piksellere çözer; çözülemezse null.</summary>
    private static byte[]? DecodeTile(byte[] data, out int w, out int h)
    {
        w = h = 0;
        try
        {
            using var ms = new MemoryStream(data);
            // OnLoad decodes fully before the MemoryStream is disposed, and only the first frame
            // is used.
            BitmapSource frame = BitmapDecoder.Create(ms, BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0];
            // Other pixel formats are converted to Bgr32 to match the bitmap.
            if (frame.Format != PixelFormats.Bgr32)
                frame = new FormatConvertedBitmap(frame, PixelFormats.Bgr32, null, 0);
            (w, h) = (frame.PixelWidth, frame.PixelHeight);
            var pixels = new byte[w * h * 4];
            frame.CopyPixels(pixels, w * 4, 0);
            return pixels;
        }
        catch (Exception ex)
        {
            AppLog.Write("Karo çözülemedi: " + ex.Message);
            // A null result makes Handle skip painting this tile.
            return null;
        }
    }

    // ---------------- İmleç ----------------

    private void SetRemoteCursor(Cursor? cursor)
    {
        // Oluşturulamayan imleçte eldeki kalır.
        if (cursor is null) return;
        var old = _remoteCursor;
        _remoteCursor = cursor;
        ApplyCursor();
        // The old cursor is disposed only after the new one is applied, so RemoteImage never holds
        // a disposed cursor.
        old?.Dispose();
    }

    /// <summary>
    /// A hidden remote cursor shows no cursor; a visible cursor with no shape received yet shows
    /// the arrow.
    /// </summary>
    private void ApplyCursor()
        => RemoteImage.Cursor = _cursorVisible ? _remoteCursor ?? Cursors.Arrow : Cursors.None;

    // ---------------- Ekran seçimi ----------------

    private void SetMonitors(List<MonitorInfo> monitors)
    {
        _monitorsUpdating = true;
        // The previous selection is kept by Index; if that monitor is gone, the selection becomes
        // null.
        var selected = (MonitorBox.SelectedItem as MonitorInfo)?.Index;
        MonitorBox.ItemsSource = monitors;
        MonitorBox.SelectedItem = monitors.FirstOrDefault(m => m.Index == selected);
        _monitorsUpdating = false;
    }

    private void SelectMonitorItem(int index)
    {
        _monitorsUpdating = true;
        // Called with the index from VideoFormat; if the monitor list has not arrived yet, the
        // selection stays null.
        MonitorBox.SelectedItem = (MonitorBox.ItemsSource as List<MonitorInfo>)?.FirstOrDefault(m => m.Index == index);
        _monitorsUpdating = false;
    }

    private void MonitorBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only a selection made by the user reaches the host.
        if (_monitorsUpdating || MonitorBox.SelectedItem is not MonitorInfo m) return;
        Send(PacketType.SelectMonitor, PacketPayload.Build(w => w.Write(m.Index)));
    }

    // ---------------- Fare ----------------

    /// <summary>Görüntünün çizildiği alandaki noktayı uzak ekran pikseline çevirir.</summary>
    private bool RemotePoint(MouseEventArgs e, out int x, out int y)
    {
        x = y = 0;
        // Returns false before the first VideoFormat or before the image has a size, which also
        // avoids dividing by zero below.
        if (_bitmap is null || RemoteImage.ActualWidth <= 0 || RemoteImage.ActualHeight <= 0) return false;
        var p = e.GetPosition(RemoteImage);
        // Scales from the displayed size to bitmap pixels. For example, with the image shown 960
        // wide and a 1920-wide bitmap, p.X 480.4 maps to 960; clamping keeps edge points within
        // 0..1919.
        x = Math.Clamp((int)(p.X * _bitmap.PixelWidth / RemoteImage.ActualWidth), 0, _bitmap.PixelWidth - 1);
        y = Math.Clamp((int)(p.Y * _bitmap.PixelHeight / RemoteImage.ActualHeight), 0, _bitmap.PixelHeight - 1);
        return true;
    }

    private void SendMouse(MouseAction action, int x, int y, int wheel = 0)
        => Send(PacketType.Mouse, PacketPayload.Build(w => { w.Write((byte)action); w.Write(x); w.Write(y); w.Write(wheel); }));

    /// <summary>
    /// Buttons other than left, right and middle map to null and are ignored.
    /// </summary>
    private static MouseAction? ButtonAction(MouseButton button, bool down) => button switch
    {
        MouseButton.Left => down ? MouseAction.LeftDown : MouseAction.LeftUp,
        MouseButton.Right => down ? MouseAction.RightDown : MouseAction.RightUp,
        MouseButton.Middle => down ? MouseAction.MiddleDown : MouseAction.MiddleUp,
        _ => null,
    };

    private void RemoteImage_MouseMove(object sender, MouseEventArgs e)
    {
        // Moves that stay on the same remote pixel are not sent again.
        if (!RemotePoint(e, out var x, out var y) || (x == _lastX && y == _lastY)) return;
        (_lastX, _lastY) = (x, y);
        SendMouse(MouseAction.Move, x, y);
    }

    private void RemoteImage_MouseDown(object sender, MouseButtonEventArgs e)
    {
        RemoteImage.Focus();
        if (!RemotePoint(e, out var x, out var y) || ButtonAction(e.ChangedButton, down: true) is not { } action) return;
        // Tuş pencere dışında bırakılsa da bırakma gelsin.
        RemoteImage.CaptureMouse();
        SendMouse(action, x, y);
        e.Handled = true;
    }

    private void RemoteImage_MouseUp(object sender, MouseButtonEventArgs e)
    {
        if (!RemotePoint(e, out var x, out var y) || ButtonAction(e.ChangedButton, down: false) is not { } action) return;
        SendMouse(action, x, y);
        // Capture is released only once all three buttons are up, so a drag that uses two buttons
        // keeps capture until the last one is released.
        if (e.LeftButton == MouseButtonState.Released && e.RightButton == MouseButtonState.Released
            && e.MiddleButton == MouseButtonState.Released)
            RemoteImage.ReleaseMouseCapture();
        e.Handled = true;
    }

    private void RemoteImage_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (!RemotePoint(e, out var x, out var y)) return;
        // The WPF wheel delta, 120 per notch on a standard wheel, is sent unchanged.
        SendMouse(MouseAction.Wheel, x, y, e.Delta);
        e.Handled = true;
    }

    // ---------------- Klavye ----------------

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e) => SendKey(e, true);
    private void Window_PreviewKeyUp(object sender, KeyEventArgs e) => SendKey(e, false);

    private void SendKey(KeyEventArgs e, bool down)
    {
        // Before connecting or after the end, keys are not handled and reach WPF normally.
        if (_channel is null || _ended) return;
        // WPF reports Alt combinations as Key.System and keys processed by an IME or a dead key
        // under placeholder values, so the real key is taken from the matching property.
        var key = e.Key switch
        {
            Key.System => e.SystemKey,
            Key.ImeProcessed => e.ImeProcessedKey,
            Key.DeadCharProcessed => e.DeadCharProcessedKey,
            _ => e.Key,
        };
        // Alt, F10 ve diğer sistem tuşları da karşıya gider; WPF bunlarla bir şey yapmaz.
        e.Handled = true;
        var vk = (ushort)KeyInterop.VirtualKeyFromKey(key);
        // A key with no virtual-key code is still swallowed but is not sent.
        if (vk == 0) return;
        var extended = ExtendedKeys.Contains(key);
        // The set mirrors what is held on the remote side; a key-up removes its entry.
        if (down) _keysDown.Add((vk, extended));
        else _keysDown.Remove((vk, extended));
        SendKeyPacket(vk, down, extended);
    }

    private void SendKeyPacket(ushort vk, bool down, bool extended)
        => Send(PacketType.Key, PacketPayload.Build(w => { w.Write(vk); w.Write(down); w.Write(extended); }));

    /// <summary>Pencere odağı kaybederken basılı kalan tuşlar (ör. Alt+Tab'daki Alt) karşıda takılı kalmasın.</summary>
    private void ReleaseKeys()
    {
        // For example, after Alt+Tab the Alt key-down was sent but its key-up went elsewhere;
        // deactivation then sends the Alt key-up.
        foreach (var (vk, extended) in _keysDown)
            SendKeyPacket(vk, false, extended);
        _keysDown.Clear();
    }

    // ---------------- Sohbet ve dosyalar ----------------

    private void Chat_Click(object sender, RoutedEventArgs e) => Chat().ShowAndActivate();

    private ChatWindow Chat()
    {
        // Created lazily, once per session; EndSession clears _chat.
        if (_chat != null) return _chat;
        var chat = new ChatWindow("Sohbet – " + _pretty, _pretty, () => _settings.EffectiveDownloadFolder);
        chat.MessageSubmitted += text => Send(PacketType.Chat, PacketPayload.Build(w => w.Write(text)));
        chat.FilesSubmitted += paths => SendFiles(paths);
        chat.TransferCancelled += id => _files?.Cancel(id);
        return _chat = chat;
    }

    /// <summary>Dosyaları arka planda gönderir (sonucu FileTransfers.Changed bildirir); pano dosyaları karşıda panoya konur.</summary>
    private void SendFiles(string[] paths, bool clipboard = false)
    {
        // Each file starts its own background task; progress and errors arrive later through
        // FileTransfers.Changed in OnTransfer.
        foreach (var path in paths)
            _ = Task.Run(() => _files!.SendFileAsync(path, clipboard));
    }

    private void OnTransfer(TransferInfo info)
    {
        // Clipboard transfers never appear in the chat; only incoming ones are used, to fill the
        // clipboard once their group is complete.
        if (info.Clipboard)
        {
            if (!info.Outgoing) OnClipboardFile(info);
            return;
        }
        if (_ended) return;
        var chat = Chat();
        chat.UpdateTransfer(info);
        // Gelen aktarımın ilk bildirimi (kabul, henüz bayt yok) ve hata kartı öne getirir; sonraki
        // ilerleme yalnız satırı yeniler, klavye uzak resimde kalır.
        if (!info.Outgoing && info.State == TransferState.Running && info.Done == 0 || info.State == TransferState.Failed)
            chat.ShowAndActivate();
    }

    // ---------------- Pano ----------------

    private void OnClipboardChanged() => Dispatcher.InvokeAsync(() => { if (IsActive) SendClipboard(); });

    /// <summary>
    /// Panodaki dosyaları ya da metni, son eşitlenenden farklıysa karşıya gönderir (hosttan az önce
    /// gelen metin ya da dosyalar geri gitmez). Dosyalar host'taki gibi pano aktarımı olarak gider.
    /// </summary>
    private void SendClipboard()
    {
        if (_channel is null || _ended || !_settings.AllowClipboard) return;
        try
        {
            // File lists are checked before text, so a copy that places both on the clipboard
            // sends only the files.
            if (Clipboard.ContainsFileDropList())
            {
                // File.Exists drops folders and missing paths. For example, copying one folder and
                // one file sends only the file, and copying only folders sends nothing.
                var drop = Clipboard.GetFileDropList().Cast<string>().Where(File.Exists).ToArray();
                if (drop.Length == 0 || drop.SequenceEqual(_clipboardDrop)) return;
                (_clipboardDrop, _clipboardText) = (drop, null);
                // The list is remembered even when file transfer is not allowed, so it is not
                // evaluated again on each activation.
                if (_settings.AllowFileTransfer) SendFiles(drop, clipboard: true);
                return;
            }
            if (!Clipboard.ContainsText()) return;
            var text = Clipboard.GetText();
            // Text equal to the last synchronized value, including text just received from the
            // host, is not sent back.
            if (text == _clipboardText) return;
            (_clipboardText, _clipboardDrop) = (text, []);
            Send(PacketType.ClipboardText, PacketPayload.Build(w => w.Write(text)));
        }
        catch (Exception ex) { AppLog.Write("Pano okunamadı: " + ex.Message); }
    }

    /// <summary>Hosttan gelen pano dosyaları birlikte tamamlanınca panoya dosya listesi olarak konur.</summary>
    private void OnClipboardFile(TransferInfo info)
    {
        // Update gives the local paths only once the whole group is complete. Recording them in
        // _clipboardDrop keeps SendClipboard from returning these files to the host.
        if (!_clipboardFiles.Update(info, out var files) || !_settings.AllowClipboard) return;
        (_clipboardDrop, _clipboardText) = (files, null);
        var list = new StringCollection();
        list.AddRange(files);
        try { Clipboard.SetFileDropList(list); }
        catch (Exception ex) { AppLog.Write("Pano yazılamadı: " + ex.Message); }
    }

    /// <summary>
    /// Closing runs the Closed handler, which ends the session through EndSession.
    /// </summary>
    private void Disconnect_Click(object sender, RoutedEventArgs e) => Close();
}
