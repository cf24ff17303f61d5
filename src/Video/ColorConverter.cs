namespace RemoteDesk.App.Video;

using System.Threading.Tasks;

/// <summary>
/// BGRA ↔ NV12 renk dönüşümü (BT.709 yaklaşık tamsayı formülü). Yayın kalitesi
/// gerekmediğinden hız öncelikli: görüntü alanı iş parçacıklarına bölünür, bölme
/// yerine kaydırma kullanılır.
/// </summary>
public static class ColorConverter
{
    /// <summary>BGRA kaynağı NV12 hedef tampona (yükseklik ve genişlik çift) dönüştürür.</summary>
    public static unsafe void BgraToNv12(byte[] bgra, int bgraStride, int width, int height, byte[] nv12)
    {
        // Y plane fills the first width*height bytes and the interleaved UV plane follows
        // directly, so nv12 must hold at least width*height*3/2 bytes, e.g. 1920x1080 needs
        // 3,110,400.
        var ySize = width * height;

        // Each iteration owns two source rows and one UV row, so parallel iterations never write
        // the same bytes; an odd last row is never converted.
        Parallel.For(0, height / 2, pair =>
        {
            // Pinning inside the delegate keeps each worker's pointers valid only for its own
            // iteration; the arrays are pinned once per row pair.
            fixed (byte* pBgra = bgra)
            fixed (byte* pNv12 = nv12)
            {
                var row = pair * 2;
                var src0 = pBgra + row * bgraStride;
                var src1 = src0 + bgraStride;
                var yDst0 = pNv12 + row * width;
                var yDst1 = yDst0 + width;
                // UV düzlemi: (width/2) x (height/2), her satırda genişlik kadar bayt (U,V çiftleri).
                var uvDst = pNv12 + ySize + pair * width;

                // Steps two pixels at a time, so an odd width leaves the last column untouched and
                // relies on width being even.
                for (var x = 0; x < width; x += 2)
                {
                    // Alpha at offset 3 is skipped; BGRA stores blue, green, red at offsets 0, 1,
                    // 2.
                    int o0 = x * 4, o1 = o0 + 4;
                    int b0 = src0[o0], g0 = src0[o0 + 1], r0 = src0[o0 + 2];
                    int b1 = src0[o1], g1 = src0[o1 + 1], r1 = src0[o1 + 2];
                    int b2 = src1[o0], g2 = src1[o0 + 1], r2 = src1[o0 + 2];
                    int b3 = src1[o1], g3 = src1[o1 + 1], r3 = src1[o1 + 2];

                    // Y: 16 + (47R + 157G + 16B)/256
                    yDst0[x] = (byte)(((47 * r0 + 157 * g0 + 16 * b0 + 128) >> 8) + 16);
                    // Adding 128 before the shift rounds to nearest, keeping Y within 16..235 for
                    // 8-bit input, e.g. white gives ((220*255+128)>>8)+16 = 235.
                    yDst0[x + 1] = (byte)(((47 * r1 + 157 * g1 + 16 * b1 + 128) >> 8) + 16);
                    yDst1[x] = (byte)(((47 * r2 + 157 * g2 + 16 * b2 + 128) >> 8) + 16);
                    yDst1[x + 1] = (byte)(((47 * r3 + 157 * g3 + 16 * b3 + 128) >> 8) + 16);

                    // U/V: 2x2 blok ortalaması.
                    var r = (r0 + r1 + r2 + r3 + 2) >> 2;
                    var g = (g0 + g1 + g2 + g3 + 2) >> 2;
                    var b = (b0 + b1 + b2 + b3 + 2) >> 2;

                    // U: 128 + (-26R - 87G + 112B)/256 ; V: 128 + (112R - 102G - 10B)/256
                    uvDst[x] = (byte)(((-26 * r - 87 * g + 112 * b + 128) >> 8) + 128);
                    // U is written at even and V at odd bytes because NV12 interleaves them; the
                    // sums stay within 16..240, so the byte cast never wraps.
                    uvDst[x + 1] = (byte)(((112 * r - 102 * g - 10 * b + 128) >> 8) + 128);
                }
            }
        });
    }

    /// <summary>
    /// NV12 kaynağını BGRA hedef tampona dönüştürür. Kaynak yüzey satır aralığı
    /// (<paramref name="stride"/>) ve yüksekliği (<paramref name="paddedHeight"/>)
    /// kod çözücünün çıkışından gelir; hedef dar (genişlik*4) tampondur.
    /// </summary>
    public static unsafe void Nv12ToBgra(nint nv12, int stride, int paddedHeight,
        int width, int height, byte[] bgra)
    {
        // The pointer comes from the caller's locked buffer and must stay valid until Parallel.For
        // returns.
        var srcBase = (byte*)nv12;
        var bgraStride = width * 4;

        Parallel.For(0, height / 2, pair =>
        {
            fixed (byte* pBgra = bgra)
            {
                var row = pair * 2;
                // The UV plane starts after stride*paddedHeight bytes, not stride*height, because
                // the decoder surface keeps padding rows below the visible image.
                var uvSrc = srcBase + stride * paddedHeight + pair * stride;

                // One UV row is shared by both Y rows of the pair, so each chroma sample is reused
                // for a 2x2 block.
                for (var r = 0; r < 2; r++)
                {
                    var ySrc = srcBase + (row + r) * stride;
                    var dst = pBgra + (row + r) * bgraStride;

                    for (var x = 0; x < width; x += 2)
                    {
                        int cu = uvSrc[x] - 128, cv = uvSrc[x + 1] - 128;

                        // 459, -55, -136, 541 and 298 are BT.709 limited-range factors scaled by
                        // 256, e.g. 298/256 ≈ 1.164.
                        int rb = 459 * cv + 128;
                        int gb = -55 * cu - 136 * cv + 128;
                        int bb = 541 * cu + 128;

                        var y = 298 * (ySrc[x] - 16);
                        // Clamp is needed because Y outside 16..235 or strong chroma can push the
                        // result below 0 or above 255.
                        dst[0] = Clamp((y + bb) >> 8);
                        dst[1] = Clamp((y + gb) >> 8);
                        dst[2] = Clamp((y + rb) >> 8);
                        dst[3] = 255;

                        y = 298 * (ySrc[x + 1] - 16);
                        dst[4] = Clamp((y + bb) >> 8);
                        dst[5] = Clamp((y + gb) >> 8);
                        dst[6] = Clamp((y + rb) >> 8);
                        dst[7] = 255;

                        dst += 8;
                    }
                }
            }
        });
    }

    private static byte Clamp(int v) => (byte)(v < 0 ? 0 : v > 255 ? 255 : v);
}
