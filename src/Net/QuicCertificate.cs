using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace RemoteDesk.App.Net;

/// <summary>Doğrudan QUIC bağlantısı için süreç başına bir kez üretilen öz imzalı sertifika.</summary>
public static class QuicCertificate
{
    private static readonly Lazy<X509Certificate2> Lazy = new(Create);

    /// <summary>Karşı taraf sertifikayı P2POffer'daki parmak iziyle doğrular.</summary>
    public static X509Certificate2 Instance => Lazy.Value;

    private static X509Certificate2 Create()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=remotedesk-peer", key, HashAlgorithmName.SHA256);
        var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        if (!OperatingSystem.IsWindows()) return certificate;
        // Windows'ta (SChannel) geçici anahtarlı sertifika sunucu sertifikası olamaz; PKCS#12 ile yeniden yüklenir.
        using (certificate)
            return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
    }
}
