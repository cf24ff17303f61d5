using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace RemoteDesk.App.Agent;

/// <summary>Pano değişikliklerini dinler; oturumlar Changed ile haber alır.</summary>
public static class ClipboardMonitor
{
    private const int WM_CLIPBOARDUPDATE = 0x031D;
    private static readonly IntPtr HWND_MESSAGE = new(-3);
    private static HwndSource? _source;

    /// <summary>Başlangıçta UI iş parçacığında bir kez çağrılır.</summary>
    public static void Initialize()
    {
        if (_source != null) return;
        // Yalnızca mesaj alan, görünmez pencere: pano bildirimleri UI iş parçacığına gelir.
        _source = new HwndSource(new HwndSourceParameters("UcDesk pano") { ParentWindow = HWND_MESSAGE, WindowStyle = 0 });
        _source.AddHook(WndProc);
        if (!AddClipboardFormatListener(_source.Handle))
            AppLog.Write("Pano dinleyicisi kurulamadı: hata " + Marshal.GetLastWin32Error());
    }

    /// <summary>UI iş parçacığında, panoya her yazılışta çağrılır.</summary>
    public static event Action? Changed;

    private static IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WM_CLIPBOARDUPDATE)
        {
            handled = true;
            Changed?.Invoke();
        }
        return IntPtr.Zero;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool AddClipboardFormatListener(IntPtr hwnd);
}
