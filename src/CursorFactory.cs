/*
 * Turns a raw 32-bit pixel buffer into a WPF cursor with a given hotspot. The pixels go into a
 * GDI+ bitmap, which becomes a temporary icon; GetIconInfo splits it into mask and colour bitmaps,
 * and CreateIconIndirect rebuilds them as a cursor. That cursor handle is wrapped so DestroyCursor
 * runs when it is released. The intermediate icon and bitmaps are freed on the success path and on
 * the failure paths after they are created.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using Microsoft.Win32.SafeHandles;

namespace RemoteDesk.App;

/// <summary>BGRA piksel dizisinden WPF <see cref="System.Windows.Input.Cursor"/> üretir.
/// HCURSOR, <see cref="CursorInteropHelper.Create"/> ile WPF imlecine sarılır.</summary>
internal static class CursorFactory
{
    /// <summary>HCURSOR'u DestroyCursor ile bırakan handle.</summary>
    private sealed class SafeCursorHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        public SafeCursorHandle(nint handle) : base(true) { SetHandle(handle); }
        /// <summary>
        /// Returning DestroyCursor's result tells the SafeHandle whether the release succeeded.
        /// </summary>
        protected override bool ReleaseHandle() => DestroyCursor(handle);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ICONINFO
    {
        public bool fIcon;
        public int xHotspot;
        public int yHotspot;
        public nint hbmMask;
        public nint hbmColor;
    }

    [DllImport("user32.dll")] private static extern bool GetIconInfo(nint hIcon, out ICONINFO piconinfo);
    [DllImport("user32.dll")] private static extern nint CreateIconIndirect(ref ICONINFO icon);
    [DllImport("user32.dll")] private static extern bool DestroyIcon(nint hIcon);
    [DllImport("user32.dll")] private static extern bool DestroyCursor(nint hCursor);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(nint hObject);

    /// <summary>Verilen sıcak noktayla imleç oluşturur; başarısız olursa null döner.
    /// <c>GetIconInfo</c>'nun ürettiği bitmap'ler <c>DeleteObject</c> ile silinir.</summary>
    public static System.Windows.Input.Cursor? Create(byte[] bgra, int w, int h, int hotX, int hotY)
    {
        try
        {
            using var bmp = new System.Drawing.Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            var data = bmp.LockBits(new(0, 0, w, h),
                System.Drawing.Imaging.ImageLockMode.WriteOnly,
                System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            try
            {
                // Source rows are packed at w*4 bytes, while destination rows start every Stride
                // bytes; with w=3, source row y starts at byte 12*y. A buffer shorter than w*h*4
                // makes Marshal.Copy throw, which ends in the catch and a null result.
                for (int y = 0; y < h; y++)
                    System.Runtime.InteropServices.Marshal.Copy(bgra, y * w * 4, data.Scan0 + y * data.Stride, w * 4);
            }
            finally { bmp.UnlockBits(data); }
            nint hIcon = bmp.GetHicon();
            try
            {
                // If GetIconInfo fails, no bitmaps exist yet, so only the outer finally runs and
                // destroys the icon.
                if (!GetIconInfo(hIcon, out var info)) return null;
                try
                {
                    // Setting fIcon to false makes CreateIconIndirect build a cursor, which is
                    // what gives the hotspot fields meaning.
                    info.fIcon = false;
                    // Clamping keeps the hotspot inside the image: with w=32, hotX=40 becomes 31
                    // and hotX=-5 becomes 0.
                    info.xHotspot = Math.Clamp(hotX, 0, w - 1);
                    info.yHotspot = Math.Clamp(hotY, 0, h - 1);
                    nint hCursor = CreateIconIndirect(ref info);
                    if (hCursor == IntPtr.Zero) return null;
                    var handle = new SafeCursorHandle(hCursor);
                    return CursorInteropHelper.Create(handle);
                }
                finally
                {
                    // GetIconInfo hands these bitmaps to the caller, so they are deleted whether
                    // or not the cursor was created.
                    if (info.hbmMask != IntPtr.Zero) DeleteObject(info.hbmMask);
                    if (info.hbmColor != IntPtr.Zero) DeleteObject(info.hbmColor);
                }
            }
            finally { DestroyIcon(hIcon); }
        }
        catch (Exception ex)
        {
            // Callers only see null; the reason is kept in the log.
            AppLog.Write("İmleç oluşturulamadı: " + ex.Message);
            return null;
        }
    }
}
