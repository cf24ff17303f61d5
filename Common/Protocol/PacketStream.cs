using System.Buffers.Binary;

namespace RemoteDesk.Common.Protocol;

/// <summary>
/// Herhangi bir akış üzerinde uzunluk önekli paketler: int32 (küçük uçlu) yük uzunluğu,
/// 1 bayt tür, sonra yük. Okuma tam paketi okur, fazlasını okumaz; böylece aynı akış
/// sonradan başka bir amaçla (röle) kullanılabilir. Gönderimler kendi aralarında sıralanır.
/// </summary>
public sealed class PacketStream : IPacketChannel, IDisposable
{
    /// <summary>Tek bir paketin en büyük yükü; daha büyüğü bozuk akış sayılır.</summary>
    public const int MaxPayload = 32 * 1024 * 1024;

    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private readonly byte[] _header = new byte[5];

    public PacketStream(Stream stream) => Stream = stream;

    public Stream Stream { get; }

    public async Task SendAsync(PacketType type, byte[] payload, CancellationToken ct = default)
    {
        if (payload.Length > MaxPayload) throw new InvalidDataException("Paket çok büyük.");
        var frame = new byte[5 + payload.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, payload.Length);
        frame[4] = (byte)type;
        payload.CopyTo(frame, 5);
        await _sendLock.WaitAsync(ct);
        try
        {
            await Stream.WriteAsync(frame, ct);
            await Stream.FlushAsync(ct);
        }
        finally { _sendLock.Release(); }
    }

    /// <summary>Tek okuyucu içindir; aynı anda iki ReceiveAsync çağrılmamalı.</summary>
    public async Task<Packet> ReceiveAsync(CancellationToken ct = default)
    {
        await Stream.ReadExactlyAsync(_header, ct);
        var length = BinaryPrimitives.ReadInt32LittleEndian(_header);
        if (length is < 0 or > MaxPayload) throw new InvalidDataException("Bozuk paket uzunluğu: " + length);
        var type = (PacketType)_header[4];
        var payload = new byte[length];
        await Stream.ReadExactlyAsync(payload, ct);
        return new Packet(type, payload);
    }

    public void Dispose() => Stream.Dispose();
}
