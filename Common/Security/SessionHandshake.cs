/*
 * Runs an authenticated ephemeral ECDH exchange over the unencrypted PacketStream and returns a
 * SecureChannel. Each side sends its ephemeral key and hashes a transcript ordered by role. It
 * then signs that transcript plus its role byte with its identity key and verifies the peer's
 * signature against peerKey. Finally it derives per-direction keys and a six-digit code from the
 * shared secret, using the transcript as salt. Each step sends before it reads, so both sides can
 * run it at the same time.
 */
using System.Security.Cryptography;
using System.Text;
using RemoteDesk.Common.Protocol;

namespace RemoteDesk.Common.Security;

/// <summary>
/// Oturumun uçtan uca el sıkışması: iki taraf geçici ECDH anahtarlarını değiş tokuş eder,
/// ardından döküm özetini (oturum, iki geçici anahtar, iki kimlik anahtarı) kimlik anahtarıyla
/// imzalar. Karşı tarafın imzası, sunucudan öğrenilen kimlik anahtarıyla (peerKey) doğrulanır;
/// arada duran biri (röle dahil) iki tarafa aynı kodu gösteremez.
/// </summary>
public static class SessionHandshake
{
    private static readonly TimeSpan StepTimeout = TimeSpan.FromSeconds(30);
    private static readonly byte[] Label = Encoding.ASCII.GetBytes("RemoteDesk.Session.v1");

    public static async Task<SecureChannel> RunAsync(PacketStream stream, Guid sessionId, SessionRole role,
        ECDsa identity, byte[] peerKey, CancellationToken ct)
    {
        using var ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var ownEphemeral = ecdh.PublicKey.ExportSubjectPublicKeyInfo();
        await stream.SendAsync(PacketType.HandshakeKey, PacketPayload.Build(w => w.WriteBytes(ownEphemeral)), ct);
        var peerEphemeral = (await PacketPayload.ReadRequiredAsync(stream, PacketType.HandshakeKey, StepTimeout, ct)).Reader().ReadBytes();

        var ownKey = identity.ExportSubjectPublicKeyInfo();
        var host = role == SessionRole.Host;
        var transcript = SHA256.HashData(PacketPayload.Build(w =>
        {
            w.Write(Label);
            w.Write(sessionId);
            // Fields are ordered host first and viewer second rather than own and peer, so both
            // sides hash identical bytes; any other order would make every signature check fail.
            w.WriteBytes(host ? ownEphemeral : peerEphemeral);
            w.WriteBytes(host ? peerEphemeral : ownEphemeral);
            w.WriteBytes(host ? ownKey : peerKey);
            w.WriteBytes(host ? peerKey : ownKey);
        }));

        // Her taraf kendi rolüyle imzalar; bir imza karşı yöne geri yansıtılamaz.
        var proof = identity.SignData((byte[])[.. transcript, (byte)role], HashAlgorithmName.SHA256);
        await stream.SendAsync(PacketType.HandshakeProof, PacketPayload.Build(w => w.WriteBytes(proof)), ct);
        var peerProof = (await PacketPayload.ReadRequiredAsync(stream, PacketType.HandshakeProof, StepTimeout, ct)).Reader().ReadBytes();

        var peerRole = host ? SessionRole.Viewer : SessionRole.Host;
        using (var peer = ECDsa.Create())
        {
            // A malformed peerKey surfaces as the same exception type as a failed signature.
            try { peer.ImportSubjectPublicKeyInfo(peerKey, out _); }
            catch (CryptographicException) { throw new SessionSecurityException("Karşı tarafın kimlik anahtarı okunamadı."); }
            if (!peer.VerifyData((byte[])[.. transcript, (byte)peerRole], peerProof, HashAlgorithmName.SHA256))
                throw new SessionSecurityException("Karşı tarafın kimliği doğrulanamadı.");
        }

        byte[] secret;
        using (var peerDh = ECDiffieHellman.Create())
        {
            try { peerDh.ImportSubjectPublicKeyInfo(peerEphemeral, out _); }
            catch (CryptographicException) { throw new SessionSecurityException("Geçici anahtar okunamadı."); }
            // The secret is computed only after the peer's identity check has passed.
            secret = ecdh.DeriveRawSecretAgreement(peerDh.PublicKey);
        }

        // Distinct info labels give each direction its own key, and the viewer passes them in
        // swapped order below, so one side's send key is the other side's receive key.
        var hostToViewer = HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, 32, transcript, Encoding.ASCII.GetBytes("host->viewer"));
        var viewerToHost = HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, 32, transcript, Encoding.ASCII.GetBytes("viewer->host"));
        var codeBytes = HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, 4, transcript, Encoding.ASCII.GetBytes("code"));
        // The raw secret is wiped once all three derivations are done.
        CryptographicOperations.ZeroMemory(secret);
        // The four bytes are reduced modulo 1,000,000 and zero-padded, so 4,000,123,456 gives
        // "123456" and 42 gives "000042".
        var code = (BitConverter.ToUInt32(codeBytes) % 1_000_000).ToString("D6");

        return host
            ? new SecureChannel(stream, hostToViewer, viewerToHost, code)
            : new SecureChannel(stream, viewerToHost, hostToViewer, code);
    }
}
