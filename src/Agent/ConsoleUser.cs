using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace RemoteDesk.App.Agent;

/// <summary>
/// SYSTEM olarak çalışan ajan için konsol oturumundaki kullanıcı: belirteci, bu kullanıcı adına
/// çalıştırma (HostOptions.AsUser) ve İndirilenler klasörü.
/// </summary>
internal static class ConsoleUser
{
    private const uint NoSession = 0xFFFFFFFF;

    /// <summary>Konsolda oturum açmış bir kullanıcı var mı (kilitli ekran da sayılır).</summary>
    public static bool LoggedOn
    {
        get
        {
            using var token = Token();
            return token is not null;
        }
    }

    /// <summary>Eylemi konsol kullanıcısının kimliğine bürünerek çalıştırır; kullanıcı yoksa hata verir.</summary>
    public static void Run(Action action)
    {
        using var token = Token() ?? throw new InvalidOperationException("Bu bilgisayarda oturum açmış kullanıcı yok.");
        WindowsIdentity.RunImpersonated(token, action);
    }

    /// <summary>Konsol kullanıcısının İndirilenler\UcDesk klasörü; kullanıcı yoksa null.</summary>
    public static string? DownloadFolder()
    {
        using var token = Token();
        if (token is null) return null;
        uint size = 260;
        var buffer = new StringBuilder((int)size);
        if (!GetUserProfileDirectory(token, buffer, ref size))
        {
            // Tampon küçükse size gereken uzunluğu taşır; bir kez daha denenir.
            buffer = new StringBuilder((int)size);
            if (!GetUserProfileDirectory(token, buffer, ref size)) return null;
        }
        return Path.Combine(buffer.ToString(), "Downloads", "UcDesk");
    }

    /// <summary>Konsol oturumunun kullanıcı belirteci; WTSQueryUserToken yalnız SYSTEM için çalışır.</summary>
    private static SafeAccessTokenHandle? Token()
    {
        var session = WTSGetActiveConsoleSessionId();
        if (session == NoSession || !WTSQueryUserToken(session, out var handle)) return null;
        return new SafeAccessTokenHandle(handle);
    }

    [DllImport("kernel32.dll")]
    private static extern uint WTSGetActiveConsoleSessionId();

    [DllImport("wtsapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

    [DllImport("userenv.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetUserProfileDirectory(SafeAccessTokenHandle token, StringBuilder? profileDir, ref uint size);
}
