/*
 * Wraps a synchronous Media Foundation H.264 decoder transform that takes H.264 input and produces
 * NV12 output, and returns frames as BGRA. The constructor sets the input type and selects NV12
 * output before it starts streaming. Decode wraps each frame in a memory sample and feeds it to
 * the decoder. It then drains outputs until the decoder asks for more input, and converts each
 * output with ColorConverter.Nv12ToBgra. On a stream change, ConfigureOutput runs again, so the
 * stride, size and buffer fields always describe the current output type.
 */
namespace RemoteDesk.App.Video;

using System.Runtime.InteropServices;
using Vortice.MediaFoundation;

/// <summary>
/// Windows'un işlemci-içi H.264 çözücüsü (NV12 çıkış), BGRA'ya dönüştürülür.
/// Düşük gecikme özniteliği ayarlanır; çıkış istenen boyuta daraltılarak yazılır.
/// </summary>
public sealed class H264Decoder : IDisposable
{
    private readonly IMFTransform _transform;
    private int _outputBufferSize;
    /// <summary>
    /// When true, the decoder allocates its own output samples, so Decode passes a null sample
    /// instead of allocating one.
    /// </summary>
    private bool _providesSamples;

    // Çıkış görüntüsünün ham yüzey gerçekleri.
    private int _stride;
    private int _paddedWidth;
    private int _paddedHeight;
    /// <summary>
    /// Only used to build increasing timestamps for the input samples.
    /// </summary>
    private long _frameIndex;

    public H264Decoder()
    {
        MF.EnsureStarted();
        _transform = MF.CreateTransform(MF.CategoryVideoDecoder, MF.FormatH264, null, MF.EnumSyncMft | MF.EnumSortAndFilter)
            ?? throw new NotSupportedException("H.264 çözücü bulunamadı.");

        try
        {
            // Any failure to set the low-latency attribute is ignored, and decoding proceeds
            // without it.
            try { _transform.Attributes.Set(MF.LowLatency, 1u); } catch { /* destek yok */ }

            using (var inputType = MediaFactory.MFCreateMediaType())
            {
                inputType.Set(MF.MajorType, MF.MediaTypeVideo).CheckError();
                inputType.Set(MF.Subtype, MF.FormatH264).CheckError();

                // The decoder offers output types only after an input type is set, so this must
                // precede ConfigureOutput.
                _transform.SetInputType(0, inputType, 0);
            }

            ConfigureOutput();
            _transform.ProcessMessage(TMessageType.MessageNotifyBeginStreaming, nuint.Zero);
            _transform.ProcessMessage(TMessageType.MessageNotifyStartOfStream, nuint.Zero);
        }
        catch
        {
            // Releases the transform on any setup failure and rethrows, so a half-built decoder is
            // never left open.
            _transform.Dispose();
            throw;
        }
    }

    /// <summary>H.264 çözücünün bu makinede kullanılabilir olup olmadığı.</summary>
    public static bool IsAvailable()
    {
        // Builds and disposes a full decoder, so any exception, including missing NV12 support,
        // yields false.
        try { using var _ = new H264Decoder(); return true; }
        catch { return false; }
    }

    private void ConfigureOutput()
    {
        // Önce NV12 olan çıkış türü.
        for (int i = 0; ; i++)
        {
            IMFMediaType candidate;
            // Running past the last offered type also throws, which is reported here as having no
            // NV12 support.
            try { candidate = _transform.GetOutputAvailableType(0, i); }
            catch { throw new NotSupportedException("Çözücü NV12 çıkış desteklemiyor."); }

            using (candidate)
            {
                if (candidate.GetGUID(MF.Subtype) != MF.FormatNV12)
                {
                    continue;
                }
                _transform.SetOutputType(0, candidate, 0);
            }
            break;
        }

        // Yüzeyin fiili ölçüsü ve satır aralığı.
        using (var current = _transform.GetOutputCurrentType(0))
        {
            // If FrameSize is absent, the padded size keeps its earlier value, which is 0 on the
            // first call.
            if (current.GetUInt64(MF.FrameSize, out _).Success)
            {
                (_paddedWidth, _paddedHeight) = MF.GetSize(current, MF.FrameSize);
            }
            // Falls back to the padded width when no DefaultStride is set.
            _stride = current.GetUInt32(MF.DefaultStride, out var s).Success ? (int)s : _paddedWidth;
        }

        var info = _transform.GetOutputStreamInfo(0);
        _providesSamples = (info.Flags & (MF.OutputStreamProvidesSamples | MF.OutputStreamCanProvideSamples)) != 0;
        // The reported size can be 0, so a buffer of at least 1 byte is allocated.
        _outputBufferSize = Math.Max(info.Size, 1);
    }

    /// <summary>
    /// Örgülü kareyi çözer ve <paramref name="bgra"/> (<paramref name="width"/> x
    /// <paramref name="height"/>) tamponuna yazar. Bir çıkış üretildiyse true döner.
    /// </summary>
    public bool Decode(byte[] frame, int width, int height, byte[] bgra)
    {
        using (var buffer = MediaFactory.MFCreateMemoryBuffer(frame.Length))
        using (var sample = MediaFactory.MFCreateSample())
        {
            buffer.Lock(out var data, out _, out _);
            Marshal.Copy(frame, 0, data, frame.Length);
            buffer.Unlock();
            // The decoder reads only CurrentLength bytes, so it must match the copied frame
            // length.
            buffer.CurrentLength = frame.Length;
            sample.AddBuffer(buffer);
            // 333_333 units of 100 ns is about 1/30 s, so frame 3 is stamped 999_999.
            sample.SampleTime = _frameIndex++ * 333_333; // 30 fps sözde zaman damgası
            _transform.ProcessInput(0, sample, 0);
        }

        var produced = false;

        // One input can yield zero or several outputs, and each one overwrites bgra.
        while (true)
        {
            IMFSample? outSample = null;
            IMFMediaBuffer? outBuffer = null;

            if (!_providesSamples)
            {
                outSample = MediaFactory.MFCreateSample();
                outBuffer = MediaFactory.MFCreateMemoryBuffer(_outputBufferSize);
                outSample.AddBuffer(outBuffer);
            }

            var outputBuffer = new OutputDataBuffer { StreamID = 0, Sample = outSample };
            var hr = _transform.ProcessOutput(ProcessOutputFlags.None, 1, ref outputBuffer, out _);

            try
            {
                if (hr.Code == MF.E_TransformNeedMoreInput)
                {
                    break;
                }
                if (hr.Code == MF.E_TransformStreamChange)
                {
                    // The continue still runs the finally block, and the retry uses the new output
                    // settings.
                    ConfigureOutput();
                    continue;
                }

                hr.CheckError();

                using (var contiguous = outputBuffer.Sample.ConvertToContiguousBuffer())
                {
                    contiguous.Lock(out var data, out _, out int currentLength);
                    try
                    {
                        // A non-positive stride falls back to width. NV12 takes stride*h*3/2
                        // bytes, so h = len*2/(3*stride); for example, 3,133,440 bytes at stride
                        // 1920 gives 1088 rows. That row count locates the UV plane.
                        var stride = _stride > 0 ? _stride : width;
                        var bufHeight = currentLength * 2 / (3 * stride);

                        // An output that is smaller than requested is skipped and leaves bgra
                        // untouched.
                        if (bufHeight >= height && stride >= width)
                        {
                            ColorConverter.Nv12ToBgra(data, stride, bufHeight, width, height, bgra);
                            produced = true;
                        }
                    }
                    finally
                    {
                        contiguous.Unlock();
                    }
                }
            }
            finally
            {
                outBuffer?.Dispose();
                MF.ReleaseReturnedSample(outputBuffer.Sample, outSample);
                outSample?.Dispose();
            }
        }

        return produced;
    }

    public void Dispose()
    {
        // Errors from the end-of-streaming message are ignored so the transform is still disposed.
        try { _transform.ProcessMessage(TMessageType.MessageNotifyEndStreaming, nuint.Zero); } catch { }
        _transform.Dispose();
    }
}
