using System.Security.Cryptography;

namespace RemoteDesk.Common.Security;

public static class CryptoUtil
{
    /// <summary>SHA-256 parmak izi, büyük harfli onaltılık; karşılaştırmalar harf duyarsızdır.</summary>
    public static string Fingerprint(byte[] data) => Convert.ToHexString(SHA256.HashData(data));

    /// <summary>Günlük ve ekran için kısa biçim: ilk 16 hane dörderli gruplar ("AB12 CD34 EF56 7890").</summary>
    public static string ShortFingerprint(string fingerprint)
    {
        var head = fingerprint.Length > 16 ? fingerprint[..16] : fingerprint;
        return string.Join(' ', head.Chunk(4).Select(c => new string(c)));
    }
}

public enum SessionRole : byte { Host, Viewer }

/// <summary>Oturumun kimlik doğrulaması ya da şifreli paket denetimi başarısız oldu.</summary>
public sealed class SessionSecurityException(string message) : Exception(message);
