using System.Security.Cryptography.X509Certificates;

namespace RemoteDesk.App.Net;

/// <summary>Doğrudan QUIC bağlantısı için süreç başına bir kez üretilen öz imzalı sertifika.</summary>
public static class QuicCertificate
{
    public static X509Certificate2 Instance => throw new NotImplementedException();
}
