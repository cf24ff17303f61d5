/*
 * Detects which 64x64 tiles of a 32-bit-per-pixel frame changed and turns them into PNG tiles.
 * Diff compares each tile row with a stored copy of the last frame, then marks changed tiles in a
 * shared dirty set. TakeBatch later drains that set round-robin from a cursor under a byte budget.
 * Call Diff for a frame before TakeBatch, and pass buffers whose rows are stride bytes apart and
 * that hold at least stride × height bytes. A tile stays dirty until a batch sends it.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace RemoteDesk.App.Video;

/// <summary>Kutucuk kutucuk PNG olarak gönderilecek dikdörtgen.</summary>
public sealed record RefineTileData(int X, int Y, int Width, int Height, byte[] Png);

/// <summary>
/// Kareyi 64x64'lük kutucuklara bölüp önceki kareyle karşılaştırır. Yalnızca
/// <b>değişen</b> kutucuklar işaretlenir ve sırayla PNG olarak çıkarılır; ekran
/// statikken hiçbir kutucuk gönderilmez. <see cref="MarkAll"/> sonrasındaki ilk
/// karede tüm kutucuklar işaretlenir.
/// </summary>
public sealed class RefineTracker : IDisposable
{
    public const int TileSize = 64;
    private readonly int _width, _height, _stride;
    private readonly int _tilesX, _tilesY;
    private readonly byte[] _previous;
    /// <summary>
    /// Indexed row-major as ty * _tilesX + tx. _dirtyCount always equals the number of true
    /// entries.
    /// </summary>
    private readonly bool[] _dirty;
    /// <summary>
    /// Reused for every full-size tile. Clipped edge tiles get their own temporary bitmap.
    /// </summary>
    private readonly Bitmap _tileBitmap = new(TileSize, TileSize, PixelFormat.Format32bppRgb);
    private bool _hasPrevious;
    /// <summary>
    /// Starts true, so the first Diff marks every tile.
    /// </summary>
    private bool _forceAll = true;
    private int _dirtyCount;
    private int _cursor; // round-robin gönderim imleci

    public RefineTracker(int width, int height, int stride)
    {
        _width = width; _height = height; _stride = stride;
        // This is a ceiling division: a width of 1930 gives 31 columns, and the last column is 10
        // pixels wide.
        _tilesX = (width + TileSize - 1) / TileSize;
        _tilesY = (height + TileSize - 1) / TileSize;
        _previous = new byte[stride * height];
        _dirty = new bool[_tilesX * _tilesY];
    }

    public bool HasDirty => _dirtyCount > 0;

    public void MarkAll() => _forceAll = true;

    /// <summary>
    /// Frame'i önceki frame ile kutucuk kutucuk kıyasla. Değişen kutular _dirty olarak
    /// işaretlenir; TakeBatch onları PNG olarak çıkarır. Dönüş: bu frame'de değişen
    /// kutucukların konumları; tüm kutucuklar işaretlendiyse null.
    /// </summary>
    public List<(ushort X, ushort Y)>? Diff(byte[] frame)
    {
        List<(ushort, ushort)>? changed = null;
        // When every tile is marked, changed stays null and no tile is compared.
        bool markAllTiles = _forceAll || !_hasPrevious;
        if (!markAllTiles) changed = new();
        for (int ty = 0; ty < _tilesY; ty++)
        {
            for (int tx = 0; tx < _tilesX; tx++)
            {
                if (!markAllTiles && !TileDiffers(frame, tx, ty)) continue;
                changed?.Add(((ushort)tx, (ushort)ty));
                int idx = ty * _tilesX + tx;
                // Guarding the flip keeps _dirtyCount exact when a tile changes again before it is
                // sent.
                if (!_dirty[idx])
                {
                    _dirty[idx] = true;
                    _dirtyCount++;
                }
            }
        }
        // Sonraki karşılaştırma için bu kareyi sakla.
        Buffer.BlockCopy(frame, 0, _previous, 0, _previous.Length);
        _hasPrevious = true;
        _forceAll = false;
        return changed;
    }

    private bool TileDiffers(byte[] frame, int tx, int ty)
    {
        int x0 = tx * TileSize, y0 = ty * TileSize;
        // Edge tiles are clipped. For width 1930, tx = 30 gives x0 = 1920 and w = 10.
        int w = Math.Min(TileSize, _width - x0);
        int h = Math.Min(TileSize, _height - y0);
        int rowLen = w * 4;
        for (int yy = 0; yy < h; yy++)
        {
            int start = (y0 + yy) * _stride + x0 * 4;
            var a = frame.AsSpan(start, rowLen);
            var b = _previous.AsSpan(start, rowLen);
            // The check returns at the first differing row, without scanning the rest of the tile.
            if (!a.SequenceEqual(b)) return true;
        }
        return false;
    }

    /// <summary>
    /// Değişen kutucukları imleçten başlayarak SIRASIYLA PNG'ye çevirir; toplam PNG baytı
    /// eşiğe ulaşınca durur.
    /// </summary>
    public List<RefineTileData> TakeBatch(byte[] frame, int maxBytes)
    {
        var list = new List<RefineTileData>();
        int bytes = 0;
        int n = _dirty.Length;
        int start = _cursor;
        // The budget is checked before each tile, so the last tile can overshoot. With maxBytes
        // 100000 and 60000-byte tiles, two tiles are sent for 120000 bytes.
        for (int k = 0; k < n && _dirtyCount > 0 && bytes < maxBytes; k++)
        {
            int idx = (start + k) % n;
            if (!_dirty[idx]) continue;
            _dirty[idx] = false;
            _dirtyCount--;
            int tx = idx % _tilesX, ty = idx / _tilesX;
            var tile = Encode(frame, tx * TileSize, ty * TileSize);
            list.Add(tile);
            bytes += tile.Png.Length;
            // The next batch resumes after the last tile sent, so every dirty tile eventually gets
            // a turn.
            _cursor = (idx + 1) % n;
        }
        return list;
    }

    private RefineTileData Encode(byte[] frame, int x0, int y0)
    {
        int w = Math.Min(TileSize, _width - x0);
        int h = Math.Min(TileSize, _height - y0);
        var bmp = (w == TileSize && h == TileSize) ? _tileBitmap : new Bitmap(w, h, PixelFormat.Format32bppRgb);
        try
        {
            var data = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppRgb);
            try
            {
                // Rows are copied one at a time because the frame stride and the bitmap stride may
                // differ.
                for (int yy = 0; yy < h; yy++)
                    Marshal.Copy(frame, (y0 + yy) * _stride + x0 * 4,
                        data.Scan0 + yy * data.Stride, w * 4);
            }
            finally { bmp.UnlockBits(data); }
            using var ms = new MemoryStream();
            bmp.Save(ms, ImageFormat.Png);
            return new RefineTileData(x0, y0, w, h, ms.ToArray());
        }
        finally
        {
            // Only the temporary edge-tile bitmap is disposed here. The shared one lives until
            // Dispose.
            if (!ReferenceEquals(bmp, _tileBitmap)) bmp.Dispose();
        }
    }

    public void Dispose()
    {
        _tileBitmap.Dispose();
    }
}
