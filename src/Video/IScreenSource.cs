namespace RemoteDesk.App.Video;

/// <summary>Bir ekranın BGRA görüntüsünü (Stride * Height bayt) veren kaynak.</summary>
public interface IScreenSource : IDisposable
{
    string Name { get; }
    int Width { get; }
    int Height { get; }
    int Stride { get; }
    bool PaintCursor { get; set; }

    /// <summary>Yeni kare geldiyse tampona yazar ve true döner; süre dolarsa false.</summary>
    bool Capture(byte[] buffer, int timeoutMs);
}
