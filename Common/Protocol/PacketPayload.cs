/*
 * Builds packet payloads with a UTF-8 BinaryWriter, reads length-prefixed byte arrays and GUIDs
 * back, and waits for one expected packet type under a deadline. The Write extensions produce the
 * layout that ReadBytes and ReadGuid parse, so the field order must match on both sides.
 */
using System.Text;

namespace RemoteDesk.Common.Protocol;

/// <summary>Paket yükü yardımcıları.</summary>
public static class PacketPayload
{
    public static readonly byte[] Empty = [];

    /// <summary>Yükü BinaryWriter ile (UTF-8) yazar.</summary>
    public static byte[] Build(Action<BinaryWriter> write)
    {
        using var ms = new MemoryStream();
        // Disposing the writer flushes it before ToArray runs, and leaveOpen keeps ms alive until
        // its own using ends.
        using (var w = new BinaryWriter(ms, Encoding.UTF8, leaveOpen: true))
            write(w);
        return ms.ToArray();
    }

    /// <summary>Yüksüz paket gönderir.</summary>
    public static Task SendAsync(IPacketChannel channel, PacketType type, CancellationToken ct = default)
        => channel.SendAsync(type, Empty, ct);

    /// <summary>
    /// Sıradaki paketi süre sınırıyla bekler; başka türde gelirse InvalidDataException (sunucunun
    /// ServerError'ında onun metniyle), süre dolarsa TimeoutException fırlatır.
    /// </summary>
    public static async Task<Packet> ReadRequiredAsync(IPacketChannel channel, PacketType type, TimeSpan timeout, CancellationToken ct = default)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);
        Packet packet;
        // A cancel raised only by the timeout becomes TimeoutException, while a cancel from the
        // caller's own token propagates unchanged.
        try { packet = await channel.ReceiveAsync(cts.Token); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new TimeoutException($"{type} paketi zamanında gelmedi.");
        }
        // A ServerError payload is read as its error string and raised instead of being reported
        // as a type mismatch.
        if (packet.Type == PacketType.ServerError)
            throw new InvalidDataException(packet.Reader().ReadString());
        if (packet.Type != type)
            throw new InvalidDataException($"{type} beklenirken {packet.Type} geldi.");
        return packet;
    }

    /// <summary>int32 uzunluk önekli bayt dizisi yazar.</summary>
    public static void WriteBytes(this BinaryWriter w, byte[] data)
    {
        w.Write(data.Length);
        w.Write(data);
    }

    /// <summary><see cref="WriteBytes"/> ile yazılmış bayt dizisini okur.</summary>
    public static byte[] ReadBytes(this BinaryReader r)
    {
        var length = r.ReadInt32();
        // The prefix is checked against the bytes left in the payload, so a corrupt length such as
        // 1,000,000 in a 20-byte payload throws instead of returning a short array.
        if (length < 0 || length > r.BaseStream.Length - r.BaseStream.Position)
            throw new InvalidDataException("Bozuk bayt dizisi uzunluğu.");
        return r.ReadBytes(length);
    }

    public static void Write(this BinaryWriter w, Guid id) => w.Write(id.ToByteArray());

    /// <summary>
    /// Reads back the 16 bytes that the Guid overload of Write emits.
    /// </summary>
    public static Guid ReadGuid(this BinaryReader r) => new(r.ReadBytes(16));
}
