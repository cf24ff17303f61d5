/*
 * Finds which parts of a BGRA screen frame differ from the previous frame and encodes each changed
 * region as a JPEG. The frame is cut into 64-pixel tiles, and tiles are compared row by row
 * against a stored copy of the last frame. Neighbouring changed tiles in the same tile row are
 * merged into one rectangle. Each rectangle is cropped from a bitmap that wraps the pinned frame
 * array, then saved with the JPEG encoder. After all regions are encoded, the frame is copied into
 * the reference buffer for the next call. The first call has no reference, so it reports every
 * tile as changed.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace RemoteDesk.App.Video;

/// Bir ekran karesinden değişen dikdörtgen blokları.
public sealed record EncodedTile(int X, int Y, int Width, int Height, byte[] Jpeg);

/// <summary>
/// BGRA ekran karesini 64 piksellik kutulara böler ve yalnızca önceki kareden
/// farklı olanları (yatayda birleştirerek) JPEG olarak kodlar.
/// </summary>
public sealed class JpegTileEncoder : IDisposable
{
    /// <summary>
    /// Edge tiles are narrower or shorter than this. A 100-pixel-wide frame gives two tile columns,
    /// 64 and 36 pixels wide.
    /// </summary>
    private const int TileSize = 64;
    private readonly ImageCodecInfo _jpegCodec;
    private readonly EncoderParameters _encoderParams;
    private readonly int _width;
    private readonly int _height;
    private readonly int _stride;
    /// <summary>
    /// Holds the frame from the last Encode call. It is compared against the next frame and is
    /// overwritten only after that frame's regions are encoded.
    /// </summary>
    private byte[]? _previous;
    private bool _hasPrevious;

    public JpegTileEncoder(int width, int height, long quality = 70L)
    {
        _width = width;
        _height = height;
        // Four bytes per pixel with no row padding, so the input array must hold at least
        // width*4*height bytes.
        _stride = width * 4;
        _jpegCodec = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
        _encoderParams = new EncoderParameters(1);
        _encoderParams.Param[0] = new EncoderParameter(Encoder.Quality, quality);
    }

    /// BGRA kareyi kodlar; değişen bölgeleri döndürür.
    public List<EncodedTile> Encode(byte[] bgra)
    {
        var tiles = new List<EncodedTile>();
        GCHandle handle = GCHandle.Alloc(bgra, GCHandleType.Pinned);
        try
        {
            // The Bitmap wraps the pinned array without copying it. The using scope ends inside
            // the try, so the bitmap is disposed before the handle is freed.
            using var full = new Bitmap(_width, _height, _stride, PixelFormat.Format32bppRgb, handle.AddrOfPinnedObject());
            // FindChangedRegions is lazy and runs during this loop, while _previous still holds
            // the old frame.
            foreach (Rectangle changed in FindChangedRegions(bgra))
            {
                // Cloning to 24bpp drops the fourth byte of each pixel before JPEG saving.
                using var crop = full.Clone(changed, PixelFormat.Format24bppRgb);
                using var stream = new MemoryStream();
                crop.Save(stream, _jpegCodec, _encoderParams);
                tiles.Add(new EncodedTile(changed.X, changed.Y, changed.Width, changed.Height, stream.ToArray()));
            }
        }
        finally
        {
            handle.Free();
        }

        // Sonraki çağrı için bu kareyi referans olarak sakla.
        if (_previous is null)
        {
            _previous = new byte[bgra.Length];
        }

        // The copy must come after region detection; if it ran earlier, every tile would compare
        // equal to itself.
        Buffer.BlockCopy(bgra, 0, _previous, 0, _stride * _height);
        _hasPrevious = true;
        return tiles;
    }

    private IEnumerable<Rectangle> FindChangedRegions(byte[] current)
    {
        // Ceiling division, so a partial tile at the right or bottom edge is still checked.
        var tilesX = (_width + TileSize - 1) / TileSize;
        var tilesY = (_height + TileSize - 1) / TileSize;

        for (var ty = 0; ty < tilesY; ty++)
        {
            var y = ty * TileSize;
            var h = Math.Min(TileSize, _height - y);

            // Yatayda ardışık değişmiş kutuları birleştir.
            var runStart = -1;
            // The loop runs one step past the last tile. At that step changed is false, which
            // closes a run that reaches the right edge.
            for (var tx = 0; tx <= tilesX; tx++)
            {
                var changed = tx < tilesX && IsTileChanged(current, tx * TileSize, y, Math.Min(TileSize, _width - tx * TileSize), h);
                if (changed && runStart < 0)
                {
                    runStart = tx;
                }
                else if (!changed && runStart >= 0)
                {
                    var x0 = runStart * TileSize;
                    // The width is capped at the frame edge. For example, with width 100, a run
                    // over tiles 0 and 1 ends at tx=2, giving min(128,100)-0 = 100.
                    yield return new Rectangle(x0, y, Math.Min(tx * TileSize, _width) - x0, h);
                    runStart = -1;
                }
            }
        }
    }

    private bool IsTileChanged(byte[] current, int x, int y, int w, int h)
    {
        // Without a reference frame every tile counts as changed, so the first frame yields one
        // full-width rectangle per tile row.
        if (!_hasPrevious || _previous is null)
        {
            return true;
        }

        var rowBytes = w * 4;
        for (var row = y; row < y + h; row++)
        {
            var offset = row * _stride + x * 4;
            // Compares one tile row at a time and returns on the first differing row, so unchanged
            // tiles cost a full scan while changed ones often exit early.
            if (!current.AsSpan(offset, rowBytes).SequenceEqual(_previous.AsSpan(offset, rowBytes)))
            {
                return true;
            }
        }

        return false;
    }

    public void Dispose()
    {
        _encoderParams.Dispose();
    }
}
