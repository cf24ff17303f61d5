/*
 * Wraps a PacketStream so that every packet travels AES-GCM encrypted inside a Sealed frame, with
 * separate keys and counters for each direction. SendAsync prefixes the type byte, encrypts under
 * a nonce built from the send counter and writes the frame. ReceiveAsync requires the next
 * expected counter, decrypts the frame and rebuilds the Packet. Sends are serialized by a lock,
 * but ReceiveAsync takes no lock.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using RemoteDesk.Common.Protocol;

namespace RemoteDesk.Common.Security;

/// <summary>
/// El sıkışmadan çıkan yön anahtarlarıyla her paketi AES-GCM ile şifreler. Zarf:
/// 8 bayt sayaç (nonce'un son 8 baytı), şifreli (tür + yük), 16 bayt etiket. Sayaç her yönde
/// 0'dan artar; atlanan, tekrarlanan ya da değiştirilmiş paket SessionSecurityException verir.
/// </summary>
public sealed class SecureChannel : IPacketChannel, IDisposable
{
    private const int TagSize = 16;
    private readonly PacketStream _inner;
    private readonly AesGcm _send;
    private readonly AesGcm _receive;
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private ulong _sendCounter;
    private ulong _receiveCounter;

    public SecureChannel(PacketStream inner, byte[] sendKey, byte[] receiveKey, string verificationCode)
    {
        _inner = inner;
        _send = new AesGcm(sendKey, TagSize);
        _receive = new AesGcm(receiveKey, TagSize);
        VerificationCode = verificationCode;
    }

    /// <summary>İki ekranda da aynı görünen 6 haneli doğrulama kodu.</summary>
    public string VerificationCode { get; }

    public async Task SendAsync(PacketType type, byte[] payload, CancellationToken ct = default)
    {
        // The lock covers both the counter use and the inner send, so frames reach the stream in
        // counter order; otherwise the receiver would reject them as out of sequence.
        await _sendLock.WaitAsync(ct);
        try
        {
            var plain = new byte[1 + payload.Length];
            plain[0] = (byte)type;
            payload.CopyTo(plain, 1);
            var sealedBytes = new byte[8 + plain.Length + TagSize];
            BinaryPrimitives.WriteUInt64LittleEndian(sealedBytes, _sendCounter);
            // The counter occupies bytes 0 to 7, the ciphertext has the same length as plain, and
            // the tag fills the last 16 bytes. For example, a 3-byte payload gives 4 plain bytes
            // and a 28-byte frame.
            _send.Encrypt(Nonce(_sendCounter), plain, sealedBytes.AsSpan(8, plain.Length), sealedBytes.AsSpan(8 + plain.Length));
            _sendCounter++;
            await _inner.SendAsync(PacketType.Sealed, sealedBytes, ct);
        }
        finally { _sendLock.Release(); }
    }

    public async Task<Packet> ReceiveAsync(CancellationToken ct = default)
    {
        var packet = await _inner.ReceiveAsync(ct);
        var data = packet.Payload;
        // The minimum length is 8 counter bytes, 1 type byte and the 16-byte tag.
        if (packet.Type != PacketType.Sealed || data.Length < 8 + 1 + TagSize)
            throw new SessionSecurityException("Şifresiz ya da eksik paket geldi.");
        var counter = BinaryPrimitives.ReadUInt64LittleEndian(data);
        if (counter != _receiveCounter)
            throw new SessionSecurityException("Paket sırası bozuk (tekrar ya da kayıp).");
        var plain = new byte[data.Length - 8 - TagSize];
        try
        {
            _receive.Decrypt(Nonce(counter), data.AsSpan(8, plain.Length), data.AsSpan(8 + plain.Length), plain);
        }
        catch (CryptographicException)
        {
            throw new SessionSecurityException("Paket doğrulanamadı (değiştirilmiş).");
        }
        // The counter advances only after authentication succeeds, so a rejected frame does not
        // shift the expected sequence.
        _receiveCounter++;
        return new Packet((PacketType)plain[0], plain[1..]);
    }

    private static byte[] Nonce(ulong counter)
    {
        // The first 4 bytes stay zero, so nonces are unique per key for as long as counter values
        // are.
        var nonce = new byte[12];
        BinaryPrimitives.WriteUInt64LittleEndian(nonce.AsSpan(4), counter);
        return nonce;
    }

    public void Dispose()
    {
        _inner.Dispose();
        _send.Dispose();
        _receive.Dispose();
    }
}
