namespace RemoteDesk.Common.Protocol;

/// <summary>Alınmış bir paket: türü ve ham yükü.</summary>
public sealed class Packet
{
    public Packet(PacketType type, byte[] payload)
    {
        Type = type;
        Payload = payload;
    }

    public PacketType Type { get; }
    public byte[] Payload { get; }

    /// <summary>Yük üzerinde okuyucu (UTF-8 dizgiler).</summary>
    public BinaryReader Reader() => new(new MemoryStream(Payload, false));
}

/// <summary>Paket gönderip alan bir kanal (TLS akışı, şifreli oturum ya da oturumun kanalı).</summary>
public interface IPacketChannel
{
    Task SendAsync(PacketType type, byte[] payload, CancellationToken ct = default);

    /// <summary>Sıradaki paketi bekler; karşı taraf kapattıysa EndOfStreamException fırlatır.</summary>
    Task<Packet> ReceiveAsync(CancellationToken ct = default);
}
