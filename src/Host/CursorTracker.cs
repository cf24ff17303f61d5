/*
 * Samples the mouse cursor on its own background thread and streams it to the remote side through
 * the send delegate given at construction. On each tick it reads the system cursor. A cursor
 * handle not yet sent is turned into a shape packet by Extract, which draws the cursor with Render
 * on black and on white and derives per-pixel alpha and colour from the difference. A position
 * packet relative to the current bounds follows. The state kept between ticks is local to Run, so
 * each Start call begins a separate loop with its own last-sent values.
 */
using System.Runtime.InteropServices;
using RemoteDesk.App.Agent;
using RemoteDesk.Common.Protocol;

namespace RemoteDesk.App.Host;

/// <summary>
/// Uzak tarafa İMLECİ mouse'la aynı hızda gönderir. İmleç görüntüden bağımsız, kendi ölçüm
/// döngüsünde (8 ms) okunur; konum ve simge ayrı paketlerle gönderilir.
/// Simge yalnızca değiştiğinde, konum ise değiştiğinde ya da en geç saniyede bir gönderilir.
/// </summary>
internal sealed class CursorTracker
{
    /// <summary>
    /// Pause between samples in milliseconds. Each send is awaited synchronously, so the real
    /// period is this pause plus the time the sends take.
    /// </summary>
    private const int IntervalMs = 8;

    /// <summary>
    /// Read on every tick, so position and visibility follow changes to the captured area without
    /// restarting the tracker.
    /// </summary>
    private readonly Func<System.Drawing.Rectangle> _bounds;
    /// <summary>
    /// Awaited to completion on the tracker thread for every packet, so a slow send holds back the
    /// next sample.
    /// </summary>
    private readonly Func<PacketType, byte[], Task> _send;
    /// <summary>
    /// Ends the loop; exceptions raised once cancellation has been requested are swallowed without
    /// logging.
    /// </summary>
    private readonly CancellationToken _ct;

    public CursorTracker(Func<System.Drawing.Rectangle> bounds, Func<PacketType, byte[], Task> send, CancellationToken ct)
    {
        _bounds = bounds;
        _send = send;
        _ct = ct;
    }

    public void Start()
    {
        // A background thread does not keep the process alive on exit, and the raised priority
        // favours the sampling loop over normal-priority threads.
        new Thread(Run) { IsBackground = true, Name = "MisaFen imleç", Priority = ThreadPriority.AboveNormal }.Start();
    }

    private void Run()
    {
        IntPtr lastSent = IntPtr.Zero;
        // Starting at int.MinValue makes the first tick differ from any real position, so a
        // position packet goes out at once.
        int lastX = int.MinValue, lastY = int.MinValue;
        bool lastVisible = false;
        // Starting at the current time delays the first heartbeat by a second; the first packet is
        // sent anyway because of the sentinel coordinates.
        long lastPosSent = Environment.TickCount64;

        try
        {
            while (!_ct.IsCancellationRequested)
            {
                Thread.Sleep(IntervalMs);
                // Called on every tick, after the sleep and before the cursor is read.
                InputDesktop.Attach();

                // GetCursorInfo requires cbSize to be set to the structure size. A failed call
                // skips the tick without sending anything.
                var info = new CURSORINFO { cbSize = Marshal.SizeOf<CURSORINFO>() };
                if (!GetCursorInfo(ref info))
                    continue;

                bool drawn = (info.flags & CURSOR_SHOWING) != 0 && info.hCursor != IntPtr.Zero;

                // A shape is sent only for a handle not yet sent. lastSent is not cleared when the
                // cursor hides, so a cursor that reappears with the same handle sends no new
                // shape. If Extract returns null, lastSent stays unchanged and extraction is
                // retried on the next tick.
                if (drawn && info.hCursor != lastSent)
                {
                    var payload = Extract(info.hCursor);
                    if (payload != null)
                    {
                        _send(PacketType.CursorShape, payload).GetAwaiter().GetResult();
                        lastSent = info.hCursor;
                    }
                }

                var b = _bounds();
                // Coordinates are relative to the bounds origin. With bounds at X 1920 and width
                // 1920, a cursor at screen X 2000 gives x 80 and counts as visible, while screen X
                // 1900 gives -20 and visible false.
                int x = info.ptScreenPos.X - b.X;
                int y = info.ptScreenPos.Y - b.Y;
                bool visible = drawn && x >= 0 && y >= 0 && x < b.Width && y < b.Height;
                // Forces a position packet once more than 1000 ms have passed since the last one,
                // even if nothing changed.
                bool heartbeat = Environment.TickCount64 - lastPosSent > 1000;

                if (x != lastX || y != lastY || visible != lastVisible || heartbeat)
                {
                    lastX = x; lastY = y; lastVisible = visible;
                    lastPosSent = Environment.TickCount64;
                    _send(PacketType.CursorPos, PacketPayload.Build(w =>
                    {
                        w.Write(x);
                        w.Write(y);
                        w.Write(visible);
                    })).GetAwaiter().GetResult();
                }
            }
        }
        catch (Exception) when (_ct.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            AppLog.Write("İmleç izleyici durdu: " + ex.Message);
        }
    }

    /// <summary>
    /// İmleç simgesini önce siyah, sonra beyaz zeminde çizer; iki görüntünün farkından
    /// her pikselin alfasını ve rengini çıkarıp hotspot ve boyutla birlikte paketler.
    /// </summary>
    private static byte[] Extract(IntPtr hCursor)
    {
        // GetIconInfo returns mask and colour bitmaps that the caller must delete; after a
        // successful call the finally block below deletes whichever of them exist.
        if (!GetIconInfo(hCursor, out var ii)) return null;

        (int w, int h) geo;
        try
        {
            if (ii.hbmMask == IntPtr.Zero) return null;
            using var mask = System.Drawing.Image.FromHbitmap(ii.hbmMask);
            int w = mask.Width;
            // Tek renkli imleçte maske hem AND hem XOR bitmapini içerir:
            int h = ii.hbmColor == IntPtr.Zero ? mask.Height / 2 : mask.Height;
            geo = (w, h);
        }
        finally
        {
            if (ii.hbmMask != IntPtr.Zero) DeleteObject(ii.hbmMask);
            if (ii.hbmColor != IntPtr.Zero) DeleteObject(ii.hbmColor);
        }

        // A width or height outside 1 to 256 pixels yields no shape.
        if (geo.w <= 0 || geo.h <= 0 || geo.w > 256 || geo.h > 256) return null;

        var onBlack = Render(hCursor, geo.w, geo.h, System.Drawing.Color.Black);
        var onWhite = Render(hCursor, geo.w, geo.h, System.Drawing.Color.White);

        // The output uses 4 bytes per pixel with alpha at offset 3 and starts fully transparent,
        // so any pixel skipped below stays zero.
        var pixels = new byte[geo.w * geo.h * 4];
        bool any = false;
        for (int i = 0; i < pixels.Length; i += 4)
        {
            int extraMax = 0;
            int opaque = 0;
            for (int k = 0; k < 3; k++)
            {
                // On white each channel gains 255 minus the alpha, so e measures transparency. A
                // negative e means the pixel came out darker on white than on black, as happens
                // when the cursor inverts what lies beneath it.
                int e = onWhite[i + k] - onBlack[i + k];
                if (e < 0) opaque++;
                extraMax = Math.Max(extraMax, e);
            }

            // A pixel that is darker on white in all three channels is written as opaque black.
            if (opaque == 3)
            {
                pixels[i + 3] = 255;
                any = true;
                continue;
            }

            // Worked example: a channel at 50 on black and 177 on white gives e 127, alpha 128 and
            // colour 50*255/128 = 99, which undoes the premultiplication. A pixel with alpha 0
            // stays transparent.
            int alpha = 255 - extraMax;
            if (alpha <= 0) continue;
            any = true;
            for (int k = 0; k < 3; k++)
                pixels[i + k] = (byte)Math.Min(255, onBlack[i + k] * 255 / alpha);
            pixels[i + 3] = (byte)alpha;
        }

        // A cursor with no visible pixel produces no shape packet.
        if (!any) return null;

        // The payload holds, in order, hotspot x, hotspot y, width, height, the pixel byte count
        // and then the pixels.
        return PacketPayload.Build(wr =>
        {
            wr.Write(ii.xHotspot);
            wr.Write(ii.yHotspot);
            wr.Write(geo.w);
            wr.Write(geo.h);
            wr.Write(pixels.Length);
            wr.Write(pixels);
        });
    }

    /// <summary>İmleci verilen düz zemin üzerine çizer ve pikselleri döndürür.</summary>
    private static byte[] Render(IntPtr hCursor, int w, int h, System.Drawing.Color background)
    {
        using var bmp = new System.Drawing.Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        using (var g = System.Drawing.Graphics.FromImage(bmp))
        {
            // The background is opaque, so each pixel read back is the cursor composited over this
            // solid colour.
            g.Clear(background);
            IntPtr hdc = g.GetHdc();
            try
            {
                DrawIconEx(hdc, 0, 0, hCursor, w, h, 0, IntPtr.Zero, DI_NORMAL);
            }
            finally
            {
                // The device context must be released before LockBits is called on the bitmap.
                g.ReleaseHdc(hdc);
            }
        }

        var data = bmp.LockBits(new System.Drawing.Rectangle(0, 0, w, h),
            System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        try
        {
            var output = new byte[w * h * 4];
            for (int row = 0; row < h; row++)
                Marshal.Copy(data.Scan0 + row * data.Stride, output, row * w * 4, w * 4);
            return output;
        }
        finally
        {
            bmp.UnlockBits(data);
        }
    }

    [DllImport("user32.dll")]
    internal static extern bool GetCursorInfo(ref CURSORINFO pci);

    [DllImport("user32.dll")]
    internal static extern bool GetIconInfo(IntPtr hIcon, out ICONINFO piconinfo);

    [DllImport("user32.dll")]
    internal static extern bool DrawIconEx(IntPtr hdc, int x, int y, IntPtr hIcon, int cx, int cy, int step, IntPtr brush, int flags);

    [DllImport("gdi32.dll")]
    internal static extern bool DeleteObject(IntPtr hObject);

    internal const int CURSOR_SHOWING = 0x0001;
    internal const int DI_NORMAL = 0x0003;

    [StructLayout(LayoutKind.Sequential)]
    internal struct CURSORINFO
    {
        public int cbSize;
        public int flags;
        public IntPtr hCursor;
        public POINT ptScreenPos;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct ICONINFO
    {
        public bool fIcon;
        public int xHotspot;
        public int yHotspot;
        public IntPtr hbmMask;
        public IntPtr hbmColor;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct POINT
    {
        public int X, Y;
    }
}
