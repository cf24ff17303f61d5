/*
 * Wraps the Media Foundation pieces that the video code needs: attribute and codec GUIDs,
 * enumeration flags and HRESULT values, one guarded process-wide startup, and helpers built on
 * them. Media Foundation must be started with EnsureStarted before CreateTransform enumerates and
 * activates the first usable encoder or decoder. SetSize and GetSize pack and unpack a width and
 * height in one 64-bit attribute. ReleaseReturnedSample disposes a sample that a transform handed
 * back only when it differs from the caller's own. TrySetCodecValue applies ICodecAPI properties
 * and reports failure as false instead of throwing.
 */
using System.Runtime.InteropServices;
using Vortice.MediaFoundation;

namespace RemoteDesk.App.Video;

/// <summary>
/// Media Foundation yardımcıları: GUID'ler ve format özellikleri. GUID'leri burada el ile
/// tanımlıyoruz.
/// </summary>
internal static class MF
{
    // ---- MFMediaType_Video: 73646976-0000-0010-8000-00aa00389b71 ('vids') ----
    public static readonly Guid MediaTypeVideo = new("73646976-0000-0010-8000-00aa00389b71");

    // ---- Alt tipler ----
    public static readonly Guid FormatH264 = new("34363248-0000-0010-8000-00aa00389b71"); // 'H264'
    public static readonly Guid FormatNV12 = new("3231564e-0000-0010-8000-00aa00389b71"); // 'NV12'

    // ---- Özellik anahtarları ----
    public static readonly Guid MajorType = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    /// <summary>
    /// Keys for IMFAttributes entries. SetSize and GetSize use FrameSize with the 64-bit packing
    /// described there.
    /// </summary>
    public static readonly Guid Subtype = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    public static readonly Guid FrameSize = new("1652c33d-d6b2-4012-b834-72030849a37d");
    public static readonly Guid FrameRate = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
    public static readonly Guid AvgBitrate = new("20332624-fb0d-4d9e-bd0d-cbf6786c102e");
    public static readonly Guid InterlaceMode = new("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
    public static readonly Guid PixelAspectRatio = new("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6");
    public static readonly Guid Mpeg2Profile = new("ad76a80b-2d5c-4e0b-b375-64e520137036");
    public static readonly Guid DefaultStride = new("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");

    // ---- Enum (MFT) ----
    public const uint EnumSyncMft = 0x00000001u;
    /// <summary>
    /// Bit flags that are OR-ed together into the flags argument of CreateTransform.
    /// </summary>
    public const uint EnumHardware = 0x00000004u;
    /// <summary>Sonuçları önceliğe göre sırala ve süz.</summary>
    public const uint EnumSortAndFilter = 0x00000040u;
    public static readonly Guid CategoryVideoEncoder = new("f79eac7d-e545-4387-bdee-d647d7bde42a");
    public static readonly Guid CategoryVideoDecoder = new("d6c02d4b-6833-45b4-971a-05a4b04bab91");

    // ---- Çıktı akış bayrakları ----
    public const int OutputStreamProvidesSamples = 0x100;
    /// <summary>
    /// Bit values for output stream info flags. They tell whether the transform allocates output
    /// samples itself.
    /// </summary>
    public const int OutputStreamCanProvideSamples = 0x200;

    /// <summary>Kodlayıcı: düşük gecikme modu (ICodecAPI CODECAPI_AVLowLatencyMode).</summary>
    public static readonly Guid LowLatency = new("9c27891a-ed7a-40e1-88e8-b22727a024ee");
    /// <summary>Örnek özniteliği: anahtar kare işareti.</summary>
    public static readonly Guid SampleCleanPoint = new("9cdf01d8-a0f0-43ba-b077-eaa06cbd728a");
    /// <summary>Asenkron MFT öznitelikleri (asenkron mod ve kilit açma).</summary>
    public static readonly Guid TransformAsync = new("f81a699a-649a-497d-8c73-29f8fed6ad7a");
    /// <summary>
    /// TransformAsyncUnlock must be set on an asynchronous transform before it is used.
    /// </summary>
    public static readonly Guid TransformAsyncUnlock = new("e5666d6b-3422-4eb6-a421-da7db1f8e207");
    /// <summary>
    /// HRESULTs compared against ProcessOutput results. They are stored as signed ints so they can
    /// be compared with HRESULT codes directly.
    /// </summary>
    public const int E_TransformNeedMoreInput = unchecked((int)0xC00D6D72);
    public const int E_TransformStreamChange = unchecked((int)0xC00D6D61);
    /// <summary>Ortam tipi özniteliği: H.264 SPS/PPS dizi başlığı.</summary>
    public static readonly Guid MpegSequenceHeader = new("3c036de7-3ad0-4c9e-9216-ee6d6ac21cb3");

    // ---- ICodecAPI anahtarları ----
    public static readonly Guid CodecLowLatencyMode = new("9c27891a-ed7a-40e1-88e8-b22727a024ee");
    /// <summary>
    /// GUIDs passed as the api argument of TrySetCodecValue. CodecLowLatencyMode holds the same
    /// value as LowLatency above.
    /// </summary>
    public static readonly Guid CodecRateControlMode = new("1c0608e9-370c-4710-8a58-cb6181c42423");
    public static readonly Guid CodecQuality = new("fcbf57a3-7ea5-4b0c-9644-69b40c39c391");
    public static readonly Guid CodecQualityVsSpeed = new("98332df8-03cd-476b-89fa-3f9e442dec9f");
    public static readonly Guid CodecGopSize = new("95f31b26-95a4-41aa-9303-246a7fc6eef1");
    public static readonly Guid CodecForceKeyFrame = new("398c1b98-8353-475a-9ef2-8f265d260345");
    public static readonly Guid CodecMeanBitRate = new("f7222374-2144-4815-b550-a37f8e12ee52");
    public static readonly Guid CodecBPictureCount = new("8d390aac-dc5c-4200-b57f-814d04babab2");

    /// <summary>
    /// _started is read and written only under this lock, so concurrent callers run MFStartup once.
    /// </summary>
    private static readonly object StartLock = new();
    private static bool _started;

    public static void EnsureStarted()
    {
        lock (StartLock)
        {
            if (_started) return;
            // If MFStartup fails, CheckError throws before _started is set, so a later call tries
            // again.
            MediaFactory.MFStartup(false).CheckError();
            _started = true;
        }
    }

    /// <summary>
    /// Width goes in the upper 32 bits and height in the lower 32, e.g. 1920x1080 becomes (1920
    /// &lt;&lt; 32) | 1080. The cast through uint keeps the height from sign-extending into the
    /// width bits.
    /// </summary>
    public static void SetSize(IMFAttributes attrs, Guid key, int w, int h)
        => attrs.Set(key, ((ulong)(uint)w << 32) | (uint)h).CheckError();

    public static (int Width, int Height) GetSize(IMFAttributes attrs, Guid key)
    {
        var v = attrs.GetUInt64(key);
        // Reverses SetSize: the shift gives the width, and truncating to int keeps the lower 32
        // bits as the height.
        return ((int)(v >> 32), (int)v);
    }

    /// <summary>
    /// Verilen kategori ve tiplere uyan kayıtlı MFT'lerden etkinleştirilebilen ilkini döndürür.
    /// </summary>
    public static IMFTransform? CreateTransform(Guid category, Guid inputSubtype, Guid? outputSubtype, uint flags)
    {
        var inType = new RegisterTypeInfo { GuidMajorType = MediaTypeVideo, GuidSubtype = inputSubtype };
        // A null outputSubtype passes no output filter, so any output type matches.
        RegisterTypeInfo? outType = outputSubtype is { } o
            ? new RegisterTypeInfo { GuidMajorType = MediaTypeVideo, GuidSubtype = o }
            : null;

        // The activate collection is disposed when the method returns, including the early return
        // of a transform.
        using var activates = MediaFactory.MFTEnumEx(category, flags, inType, outType);
        foreach (var activate in activates)
        {
            try
            {
                // An activation failure is swallowed and the next candidate is tried. Null is
                // returned only if none activates.
                var transform = activate.ActivateObject<IMFTransform>();
                string friendly = "?";
                // The friendly name is only logged, so an error reading it is ignored.
                try { friendly = ((IMFAttributes)activate).FriendlyName; } catch { }
                AppLog.Write($"Media Foundation: {(category == CategoryVideoEncoder ? "kodlayıcı" : "çözücü")} = {friendly}");
                return transform;
            }
            catch (Exception)
            {
            }
        }
        return null;
    }

    /// <summary>Dönen örnek, verilen örnekten farklıysa onu serbest bırakır.</summary>
    public static void ReleaseReturnedSample(IMFSample? returned, IMFSample? provided)
    {
        // The sample is not disposed when it is null or is the same wrapper the caller passed in.
        if (returned == null || ReferenceEquals(returned, provided)) return;
        // Two different managed wrappers can point at one native sample, so the native pointers
        // are also compared.
        if (provided != null && returned.NativePointer == provided.NativePointer) return;
        returned.Dispose();
    }

    /// <summary>
    /// A new runtime wrapper is taken for the transform's native pointer and cast to ICodecAPI. The
    /// method returns true only when IsSupported and SetValue both return 0. Every failure is
    /// logged and returns false.
    /// </summary>
    public static bool TrySetCodecValue(IMFTransform transform, Guid api, object value, string name)
    {
        object? com = null;
        try
        {
            com = Marshal.GetObjectForIUnknown(transform.NativePointer);
            var codec = com as ICodecAPI;
            if (codec == null)
            {
                AppLog.Write($"ICodecAPI yok, {name} ayarlanamadı.");
                return false;
            }
            // IsSupported and SetValue take the GUID and value by ref, so local copies are passed.
            var guid = api;
            var sup = codec.IsSupported(ref guid);
            if (sup != 0)
            {
                AppLog.Write($"Kodlayıcı {name} desteklemiyor (0x{sup:X8}).");
                return false;
            }
            var v = value;
            var hr = codec.SetValue(ref guid, ref v);
            if (hr != 0) AppLog.Write($"Kodlayıcı {name} = {value} ayarlanamadı (0x{hr:X8}).");
            return hr == 0;
        }
        catch (Exception ex)
        {
            AppLog.Write($"Kodlayıcı {name} ayarlanamadı: {ex.Message}");
            return false;
        }
        finally
        {
            // The runtime wrapper holds a reference on the encoder; it is released here, not at a
            // later garbage collection.
            if (com != null) Marshal.ReleaseComObject(com);
        }
    }
}
