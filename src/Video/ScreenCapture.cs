using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace RemoteDesk.App.Video;

/// <summary>Host'taki ekran modu değiştiğinde fırlatılır; yayın döngüsü pipeline'ı yeniden kurar.</summary>
public sealed class ScreenSizeChangedException : Exception;

/// <summary>
/// Tek bir ekranı temsil eden kayıt. <see cref="Index"/> sırayla 0..N-1,
/// <see cref="Primary"/> Windows'un ana ekranı mı (listede ilk gösteriliyor),
/// <see cref="Bounds"/> ekranın masaüstündeki (sanal) konumu.
/// </summary>
public sealed record MonitorInfo(int Index, string DeviceName, Rectangle Bounds, bool Primary)
{
    /// <summary>
    /// Index is zero-based, so the label adds one. Index 0 shows as "Ekran 1".
    /// </summary>
    public string Label => $"Ekran {Index + 1}{(Primary ? " (ana)" : "")} – {Bounds.Width}×{Bounds.Height}";
}

/// <summary>
/// Bağlı ekranları numaralı listeler: ana ekran en önde, sonra soldan sağa
/// (aynı konumdakiler yukarıdan aşağıya). <see cref="MonitorInfo.Index"/> bu sıradır.
/// </summary>
public static class Monitors
{
    public static List<MonitorInfo> GetAll()
    {
        // true sorts after false, so ordering descending puts the primary screen first.
        return Screen.AllScreens
            .OrderByDescending(s => s.Primary)
            .ThenBy(s => s.Bounds.X)
            .ThenBy(s => s.Bounds.Y)
            .Select((s, i) => new MonitorInfo(i, s.DeviceName, s.Bounds, s.Primary))
            .ToList();
    }

    public static MonitorInfo Get(int index)
    {
        var all = GetAll();
        // An index out of range falls back to the first entry, which is the primary screen.
        return index >= 0 && index < all.Count ? all[index] : all[0];
    }
}

/// <summary>
/// Ekran kaynağını açar: önce DXGI Desktop Duplication denenir, açılamazsa GDI kullanılır.
/// </summary>
public static class ScreenSourceFactory
{
    public static IScreenSource Create(MonitorInfo monitor)
    {
        // Any exception from the duplication setup falls back to GDI capture.
        try { return new DesktopDuplicationSource(monitor); }
        catch (Exception ex)
        {
            AppLog.Write("DXGI ekran yakalama açılamadı, GDI kullanılacak: " + ex.Message);
            return new GdiScreenSource(monitor);
        }
    }

    /// <summary>Birinci ekran için geriye dönük uyumlu çağrı (yayıncı, oturum başlangıcı).</summary>
    public static IScreenSource Create() => Create(Monitors.Get(0));
}

/// <summary>
/// DXGI Desktop Duplication (Windows 8+). Ekranda yeni bir şey sunulmadıysa (ve imleç
/// çizilmiyorsa) kare üretmez.
/// </summary>
public sealed class DesktopDuplicationSource : IScreenSource
{
    /// <summary>
    /// A timeout result from AcquireNextFrame is turned into a false return instead of an
    /// exception.
    /// </summary>
    private const int WaitTimeout = unchecked((int)0x887A0027);
    private readonly ID3D11Device _device;
    private readonly ID3D11DeviceContext _context;
    private readonly IDXGIOutputDuplication _duplication;
    private readonly ID3D11Texture2D _staging;
    private readonly int _originX, _originY;
    private readonly CursorPainter _cursor;

    /// <summary>
    /// Ekranın sırasındaki DXGI çıkışı için masaüstü çoğaltma kurulur.
    /// </summary>
    public DesktopDuplicationSource(MonitorInfo monitor)
    {
        // The output is found by the screen's device name on whichever adapter drives it, and the
        // device is created on that adapter.
        Rectangle bounds = monitor.Bounds;
        using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
        IDXGIAdapter1? adapter = null;
        IDXGIOutput? output = null;
        for (uint a = 0; output == null && factory.EnumAdapters1(a, out var candidateAdapter).Success; a++)
        {
            for (uint i = 0; candidateAdapter.EnumOutputs(i, out var candidate).Success; i++)
            {
                // Only the matching output is kept. Every other enumerated output is disposed right
                // away.
                if (output == null && candidate.Description.DeviceName == monitor.DeviceName) output = candidate; else candidate.Dispose();
            }
            if (output != null) adapter = candidateAdapter; else candidateAdapter.Dispose();
        }
        if (output == null) throw new InvalidOperationException("Bu bağlantı noktasında aktif çıkış bulunamadı.");
        using (adapter)
            D3D11.D3D11CreateDevice(
                adapter, DriverType.Unknown, DeviceCreationFlags.BgraSupport,
                new[] { Vortice.Direct3D.FeatureLevel.Level_11_1, Vortice.Direct3D.FeatureLevel.Level_11_0 },
                out _device, out _context).CheckError();

        using (output)
        using (var output1 = output.QueryInterface<IDXGIOutput1>())
        {
            // The device and context are released when duplication cannot start, since the
            // caller then falls back to GDI.
            try { _duplication = output1.DuplicateOutput(_device); }
            catch { _context.Dispose(); _device.Dispose(); throw; }
        }

        // Size is rounded down to even. For example, 1365×767 becomes 1364×766.
        Width = bounds.Width & ~1;
        Height = bounds.Height & ~1;
        _originX = bounds.X;
        _originY = bounds.Y;
        _cursor = new CursorPainter();

        var desc = new Texture2DDescription
        {
            Width = (uint)Width, Height = (uint)Height, MipLevels = 1, ArraySize = 1,
            Format = Format.B8G8R8A8_UNorm, SampleDescription = new(1, 0),
            Usage = ResourceUsage.Staging, BindFlags = BindFlags.None,
            CPUAccessFlags = CpuAccessFlags.Read,
        };
        _staging = _device.CreateTexture2D(desc);
    }

    public string Name => "DXGI";
    public int Width { get; }
    public int Height { get; }
    public int Stride => Width * 4;
    public bool PaintCursor { get; set; }

    public bool Capture(byte[] buffer, int timeoutMs)
    {
        var result = _duplication.AcquireNextFrame((uint)timeoutMs, out var info, out var resource);
        // On a timeout no frame was acquired, so ReleaseFrame must not be called.
        if (result.Code == WaitTimeout) return false;
        result.CheckError();

        // A present time of zero means no new image was presented. The frame must still be
        // released before the next acquire.
        if (!PaintCursor && info.LastPresentTime == 0)
        {
            resource?.Dispose();
            _duplication.ReleaseFrame();
            return false;
        }

        try
        {
            using var acquired = resource;
            using var frame = resource.QueryInterface<Vortice.Direct3D11.ID3D11Texture2D>();
            var desc = frame.Description;
            // Ekran çözünürlüğü çalışırken değiştiğinde yakalama pipeline'ını
            // güvenle yeniden kurmak için yayın döngüsüne geri düşüyoruz.
            if (((int)desc.Width / 2 * 2) != Width || ((int)desc.Height / 2 * 2) != Height)
                throw new ScreenSizeChangedException();
            // The image is copied into the CPU-readable staging texture while the frame is held.
            // ReleaseFrame in finally runs even when the size check throws.
            _context.CopyResource(_staging, frame);
        }
        finally
        {
            _duplication.ReleaseFrame();
        }

        var map = _context.Map(_staging, 0, Vortice.Direct3D11.MapMode.Read);
        try
        {
            // RowPitch can exceed Width*4, so rows are copied one by one into the tightly packed
            // buffer.
            int rowLen = Width * 4;
            for (int y = 0; y < Height; y++)
                Marshal.Copy(map.DataPointer + y * (int)map.RowPitch, buffer, y * rowLen, rowLen);
        }
        finally { _context.Unmap(_staging, 0); }
        // The cursor is drawn after the copy, using the screen origin to turn desktop coordinates
        // into buffer coordinates.
        if (PaintCursor) _cursor.Paint(buffer, Width, Height, Stride, _originX, _originY);
        return true;
    }

    public void Dispose()
    {
        _staging.Dispose();
        _duplication.Dispose();
        _context.Dispose();
        _device.Dispose();
    }
}

/// <summary>Yedek yol: GDI+ ile ekran kopyalama (performansı düşük ama her yerde çalışır).</summary>
public sealed class GdiScreenSource : IScreenSource
{
    private readonly Bitmap _bitmap;
    private readonly byte[] _previous;
    private readonly Rectangle _bounds;
    private readonly string _deviceName;
    private readonly CursorPainter _cursor = new();
    private bool _hasPrevious;
    public string Name => "GDI";
    public int Width { get; }
    public int Height { get; }
    public int Stride => Width * 4;
    public bool PaintCursor { get; set; } = true;

    public GdiScreenSource(MonitorInfo monitor)
    {
        _bounds = monitor.Bounds;
        _deviceName = monitor.DeviceName;
        Width = _bounds.Width & ~1;
        Height = _bounds.Height & ~1;
        _bitmap = new Bitmap(Width, Height, PixelFormat.Format32bppRgb);
        // The buffer passed to Capture must hold Stride*Height bytes.
        _previous = new byte[Stride * Height];
    }

    public bool Capture(byte[] buffer, int timeoutMs)
    {
        // Konaklayıcı sonradan ekran modu değiştirirse CopyFromScreen yanlış ölçüde
        // yakalar – aynı ekranı tekrar bulmak için isminden arıyoruz.
        var current = Screen.AllScreens.FirstOrDefault(s => s.DeviceName == _deviceName);
        // Any change in position or size, or removal of the screen, throws so the caller rebuilds
        // the source.
        if (current == null || current.Bounds != _bounds) throw new ScreenSizeChangedException();

        using (var g = Graphics.FromImage(_bitmap))
            g.CopyFromScreen(_bounds.X, _bounds.Y, 0, 0, new Size(Width, Height), CopyPixelOperation.SourceCopy);

        var data = _bitmap.LockBits(new Rectangle(0, 0, Width, Height), ImageLockMode.ReadOnly,
            PixelFormat.Format32bppRgb);
        try
        {
            for (int y = 0; y < Height; y++)
                Marshal.Copy(data.Scan0 + y * data.Stride, buffer, y * Stride, Stride);
        }
        finally { _bitmap.UnlockBits(data); }
        if (PaintCursor) _cursor.Paint(buffer, Width, Height, Stride, _bounds.X, _bounds.Y);

        // The comparison runs after the cursor is painted, so a cursor movement alone still counts
        // as a new frame.
        var now = buffer.AsSpan(0, _previous.Length);
        if (_hasPrevious && now.SequenceEqual(_previous))
        {
            // The wait is capped at 30 ms so an unchanged screen does not spin, and no frame is
            // reported, as with a timeout.
            Thread.Sleep(Math.Min(timeoutMs, 30));
            return false;
        }
        now.CopyTo(_previous);
        _hasPrevious = true;
        return true;
    }

    public void Dispose() => _bitmap.Dispose();
}
