/*
 * Drives a Media Foundation H.264 encoder transform that turns BGRA frames into H.264 output
 * samples. TryCreateHardware tries each enumerated hardware encoder by constructing it and
 * encoding a zero-filled probe frame; the first one that returns output is kept. The constructor
 * sets codec options, the output type and then the input type, reads stream info, and sends the
 * streaming-start messages. Hardware transforms use an event generator: a background thread queues
 * event types, and Encode consumes them, counting need-input events as credits and reading output
 * on have-output events. The software transform is fed and then drained synchronously.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using Vortice.MediaFoundation;

namespace RemoteDesk.App.Video;

/// <summary>
/// Media Foundation H.264/AVC kodlayıcısı. Donanım kodlayıcı (async MFT)
/// olay sürüşüyle, yazılım Microsoft H.264 MFT'si ise eşzamanlı olarak
/// çalıştırılır.
/// </summary>
internal sealed class MfH264Encoder : IDisposable
{
    /// <summary>
    /// Timestamps are in 100-nanosecond units. Each frame lasts 10,000,000/60 = 166,666 units, and
    /// frame 3 starts at 500,000.
    /// </summary>
    private const int FrameRate = 60;
    private const int METransformNeedInput = 601;
    private const int METransformHaveOutput = 602;
    private const uint RateControlQuality = 3;
    private const uint InterlaceProgressive = 2;
    private const uint H264ProfileMain = 77;
    /// <summary>
    /// The longest wait for a single queued event; when it is exceeded, Encode throws
    /// TimeoutException.
    /// </summary>
    private static readonly TimeSpan HardwareTimeout = TimeSpan.FromMilliseconds(250);

    private readonly IMFTransform _transform;
    private readonly byte[] _nv12;
    private readonly int _width;
    private readonly int _height;
    private long _frameIndex;
    /// <summary>
    /// Starts true so the first encoded frame asks the codec for a key frame.
    /// </summary>
    private bool _forceKeyFrame = true;
    private int _outputBufferSize;
    private bool _providesSamples;
    /// <summary>
    /// Prepended to key frames whose data has no SPS near the start.
    /// </summary>
    private byte[]? _sequenceHeader;

    // Donanım (async) modu: olaylar arka plan iş parçacığında okunup
    // kuyruğa alınır, kodlama iş parçacığı kuyruktan tüketir.
    private readonly IMFMediaEventGenerator? _events;
    private readonly BlockingCollection<int> _eventQueue;
    private readonly Thread? _eventThread;
    /// <summary>
    /// Counts need-input events not yet used. In hardware mode one input is submitted per credit.
    /// </summary>
    private int _inputCredits;
    /// <summary>
    /// Volatile because the event thread reads it to decide whether to keep waiting.
    /// </summary>
    private volatile bool _disposed;

    public bool IsHardware => _events != null;
    public string Name { get; }

    /// <summary>
    /// Donanımlı (ekran kartı / sabit fonksiyonlu) H.264 kodlayıcı üretir;
    /// sistemde yoksa <c>null</c>. Üretimden sonra gerçek bir kare denenir —
    /// yalnızca test, donanım arızasını hemen göstersin diye.
    /// </summary>
    public static MfH264Encoder? TryCreateHardware(int width, int height, int quality)
    {
        MF.EnsureStarted();

        var input = new RegisterTypeInfo
        {
            GuidMajorType = MF.MediaTypeVideo,
            GuidSubtype = MF.FormatNV12
        };
        var output = new RegisterTypeInfo
        {
            GuidMajorType = MF.MediaTypeVideo,
            GuidSubtype = MF.FormatH264
        };

        // Only hardware encoders that accept NV12 and produce H.264 are listed.
        IMFActivateCollection? activates = MediaFactory.MFTEnumEx(
            MF.CategoryVideoEncoder,
            MF.EnumHardware | MF.EnumSortAndFilter,
            input,
            output);

        try
        {
            // Her donanım kodlayıcıya sırayla tam bir kare ver; ilk başarılı olan kullanılır.
            foreach (IMFActivate activate in activates)
            {
                // Keeps a placeholder so the failure log still has a name when FriendlyName
                // throws.
                var name = "?";
                try
                {
                    name = activate.FriendlyName;
                }
                catch
                {
                }

                IMFTransform? transform = null;
                MfH264Encoder? encoder = null;
                try
                {
                    transform = activate.ActivateObject<IMFTransform>();
                    encoder = new MfH264Encoder(width, height, quality, transform, name);
                    // A zero-filled BGRA frame with stride width*4, used only to prove the encoder
                    // produces output.
                    var probe = new byte[width * 4 * height];
                    if (encoder.Encode(probe, width * 4).Count == 0)
                    {
                        throw new InvalidOperationException("ilk kare üretilmedi");
                    }

                    // The probe used up the initial key-frame request, so a new one is set for the
                    // first real frame.
                    encoder.RequestKeyFrame();
                    AppLog.Write("Media Foundation: donanım kodlayıcı = " + name);
                    return encoder;
                }
                catch (Exception ex)
                {
                    AppLog.Write($"Donanım kodlayıcı kullanılamadı ({name}): {ex.Message} [{ex.TargetSite?.Name}]");
                    // An encoder disposes its own transform, so the bare transform is disposed
                    // only when construction failed. Cleanup errors are swallowed so the next
                    // candidate is still tried.
                    try
                    {
                        if (encoder is not null)
                        {
                            encoder.Dispose();
                        }
                        else
                        {
                            transform?.Dispose();
                        }
                    }
                    catch
                    {
                    }
                }
            }

            // Reached when the list is empty or every candidate threw.
            return null;
        }
        finally
        {
            // The activation list is released on every path. A returned encoder keeps only its
            // activated transform.
            activates?.Dispose();
        }
    }

    public MfH264Encoder(int width, int height, int quality, IMFTransform? hardwareTransform, string? name = null)
    {
        _width = width;
        _height = height;
        MF.EnsureStarted();

        if (hardwareTransform is null)
        {
            _transform = MF.CreateTransform(
                MF.CategoryVideoEncoder,
                MF.FormatNV12,
                MF.FormatH264,
                MF.EnumSyncMft | MF.EnumSortAndFilter)
                ?? throw new NotSupportedException("H.264 kodlayıcı bulunamadı (Windows N sürümünde Media Feature Pack gerekir).");
            Name = "yazılım";
        }
        else
        {
            _transform = hardwareTransform;
            Name = string.IsNullOrEmpty(name) ? "ekran kartı" : name;
        }

        try
        {
            if (hardwareTransform is not null)
            {
                // Donanım kodlayıcılar async çalışabilir: kilidi açılır ve olay sürüşü gerekir.
                IMFAttributes attrs = _transform.Attributes;
                // An async transform must be unlocked before it accepts calls.
                if (attrs.GetUInt32(MF.TransformAsync, out uint isAsync).Success && isAsync != 0)
                {
                    attrs.Set(MF.TransformAsyncUnlock, 1u).CheckError();
                }

                // Async olaylar bu arabirimden okunur.
                _events = _transform.QueryInterface<IMFMediaEventGenerator>();
            }

            // Düşük gecikme kipi; desteklemeyen MFT'lerde hata yok sayılır.
            try
            {
                _transform.Attributes.Set(MF.LowLatency, 1u);
            }
            catch
            {
            }

            // Kodlayıcı ayarları: düşük gecikme, kalite tabanlı hız kontrolü,
            // kalite düzeyi ve kalite/hız dengesi. Destek yoksa atlanır.
            MF.TrySetCodecValue(_transform, MF.CodecLowLatencyMode, true, "düşük gecikme");
            // Each codec setting is attempted separately, so an unsupported one does not stop the
            // rest.
            MF.TrySetCodecValue(_transform, MF.CodecRateControlMode, RateControlQuality, "hız kontrolü");
            MF.TrySetCodecValue(_transform, MF.CodecQuality, (uint)quality, "kalite");
            MF.TrySetCodecValue(_transform, MF.CodecQualityVsSpeed, 0u, "kalite/hız");

            // GOP aralığı: 600 kare (60 fps'de ~10 sn); gerektiğinde anahtar kare
            // ayrıca istenir.
            MF.TrySetCodecValue(_transform, MF.CodecGopSize, 600u, "GOP");

            // B-kareler yalnızca donanım kodlayıcıda kapatılır.
            if (hardwareTransform is not null)
            {
                MF.TrySetCodecValue(_transform, MF.CodecBPictureCount, 0u, "B-kare");
            }

            using (IMFMediaType output = MediaFactory.MFCreateMediaType())
            {
                output.Set(MF.MajorType, MF.MediaTypeVideo).CheckError();
                output.Set(MF.Subtype, MF.FormatH264).CheckError();
                // Bitrate ölçekle: 720p ≈ 3 Mbps, 1080p ≈ 6 Mbps, en fazla 20 Mbps.
                output.Set(MF.AvgBitrate, (uint)Math.Clamp(width * height * 3, 2_000_000, 20_000_000)).CheckError();
                MF.SetSize(output, MF.FrameRate, FrameRate, 1);
                MF.SetSize(output, MF.FrameSize, width, height);
                MF.SetSize(output, MF.PixelAspectRatio, 1, 1);
                output.Set(MF.InterlaceMode, InterlaceProgressive).CheckError();
                output.Set(MF.Mpeg2Profile, H264ProfileMain).CheckError();
                // The output type is set before the input type, and both sides use the same size,
                // rate and progressive mode.
                _transform.SetOutputType(0, output, 0);
            }

            using (IMFMediaType input = MediaFactory.MFCreateMediaType())
            {
                input.Set(MF.MajorType, MF.MediaTypeVideo).CheckError();
                input.Set(MF.Subtype, MF.FormatNV12).CheckError();
                MF.SetSize(input, MF.FrameRate, FrameRate, 1);
                MF.SetSize(input, MF.FrameSize, width, height);
                MF.SetSize(input, MF.PixelAspectRatio, 1, 1);
                input.Set(MF.InterlaceMode, InterlaceProgressive).CheckError();
                _transform.SetInputType(0, input, 0);
            }

            // Must run after the types are set, because stream info and the sequence header depend
            // on the negotiated output.
            ReadOutputInfo();
            if (_events is not null)
            {
                // The queue and event thread exist only when the transform exposes an event
                // generator.
                _eventQueue = new BlockingCollection<int>();
                _eventThread = new Thread(EventLoop) { IsBackground = true, Name = "MisaFen H.264 olayları" };
                _eventThread.Start();
            }

            // Both notifications are sent before the first ProcessInput.
            _transform.ProcessMessage(TMessageType.MessageNotifyBeginStreaming, UIntPtr.Zero);
            _transform.ProcessMessage(TMessageType.MessageNotifyStartOfStream, UIntPtr.Zero);
        }
        catch
        {
            // Dispose releases whatever was set up so far, including the event thread, before the
            // error propagates.
            Dispose();
            throw;
        }

        // NV12 is a full-size Y plane plus interleaved UV at quarter resolution. 1920x1080 needs
        // 3,110,400 bytes.
        _nv12 = new byte[width * height * 3 / 2];
    }

    private void ReadOutputInfo()
    {
        try
        {
            using (IMFMediaType current = _transform.GetOutputCurrentType(0))
            {
                // The blob may be missing; any failure here is ignored and the previous header is
                // kept.
                byte[]? header = current.GetBlob(MF.MpegSequenceHeader);
                if (header is { Length: > 0 })
                {
                    _sequenceHeader = header;
                }
            }
        }
        catch
        {
        }

        OutputStreamInfo info = _transform.GetOutputStreamInfo(0);
        // Either flag means ReadOutput passes no sample and lets the transform supply one.
        _providesSamples = (info.Flags & (MF.OutputStreamProvidesSamples | MF.OutputStreamCanProvideSamples)) != 0;
        // Never smaller than one raw NV12 frame, even if the transform reports a smaller or zero
        // size.
        _outputBufferSize = Math.Max(info.Size, _width * _height * 3 / 2);
    }

    /// <summary>Kodlayıcı akış değişikliği bildirince çıkış tipini yeniden seçer.</summary>
    private void Renegotiate()
    {
        // Takes the first type offered at index 0 and re-reads the header, sample mode and buffer
        // size.
        using (IMFMediaType available = _transform.GetOutputAvailableType(0, 0))
        {
            _transform.SetOutputType(0, available, 0);
            ReadOutputInfo();
        }
    }

    private void EventLoop()
    {
        try
        {
            while (!_disposed)
            {
                using IMFMediaEvent mediaEvent = _events!.GetEvent(0);
                // Only the event type is queued; the event object is released right after.
                _eventQueue.Add((int)mediaEvent.EventType);
            }
        }
        catch
        {
            // Shutdown/dispose: GetEvent hata verir, iş parçacığı sessizce biter.
        }
        finally
        {
            try
            {
                // After CompleteAdding, TryTake on an empty queue returns false at once, so a
                // pending Encode fails instead of waiting.
                _eventQueue.CompleteAdding();
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Kodlayıcının kalite düzeyini (0–100) çalışırken değiştirir.
    /// </summary>
    /// <returns>Kalite ayarı uygulanabildiyse <b>true</b>.</returns>
    public bool SetQuality(int quality)
    {
        // Out-of-range values are clamped, so 150 is applied as 100.
        return MF.TrySetCodecValue(_transform, MF.CodecQuality, (uint)Math.Clamp(quality, 0, 100), "kalite");
    }

    public void RequestKeyFrame()
    {
        _forceKeyFrame = true;
    }

    /// <summary>
    /// BGRA kareyi NV12'ye çevirip kodlar ve üretilen H.264 kesitlerini döndürür.
    /// Donanım yolunda en az bir kesit gelene kadar olaylar işlenir; yazılım
    /// yolunda çıkış tamamen boşaltılır.
    /// </summary>
    public List<EncodedFrame> Encode(byte[] bgra, int bgraStride)
    {
        // Conversion writes into the reused _nv12 buffer, so a frame's data lives only until the
        // next call.
        ColorConverter.BgraToNv12(bgra, bgraStride, _width, _height, _nv12);

        if (_forceKeyFrame)
        {
            MF.TrySetCodecValue(_transform, MF.CodecForceKeyFrame, 1u, "anahtar kare");
            // The flag is cleared even if the codec rejected the request.
            _forceKeyFrame = false;
        }

        var frames = new List<EncodedFrame>();
        if (_events is not null) // donanım (async) yolu
        {
            // Output events that arrive while waiting are read into frames too, so output from
            // earlier inputs is not lost.
            while (_inputCredits == 0) // giriş hakkı gelene kadar olayları işle
            {
                HandleEvent(NextEvent(), frames);
            }
            _inputCredits--;
        }

        using (IMFMediaBuffer buffer = MediaFactory.MFCreateMemoryBuffer(_nv12.Length))
        using (IMFSample sample = MediaFactory.MFCreateSample())
        {
            // The NV12 bytes are copied into a native buffer, and CurrentLength marks how much of
            // it is valid.
            buffer.Lock(out nint pointer, out _, out _);
            Marshal.Copy(_nv12, 0, pointer, _nv12.Length);
            buffer.Unlock();
            buffer.CurrentLength = _nv12.Length;
            sample.AddBuffer(buffer);
            sample.SampleTime = _frameIndex * 10_000_000L / FrameRate;
            sample.SampleDuration = 10_000_000L / FrameRate;
            _frameIndex++;

            // In hardware mode this consumes the credit taken just above.
            _transform.ProcessInput(0, sample, 0);
        }

        if (_events is null)
        {
            // Yazılım H.264 MFT'si yalnızca çıkışı tüketince kabul eder: yakalayıp dön.
            DrainSync(frames);
        }
        else
        {
            // Waits until at least one output arrives; each wait is bounded by HardwareTimeout.
            while (frames.Count == 0)
            {
                HandleEvent(NextEvent(), frames);
            }
        }

        return frames;
    }

    private int NextEvent()
    {
        if (!_eventQueue.TryTake(out int type, HardwareTimeout))
        {
            throw new TimeoutException("donanım kodlayıcı zamanında cevap vermedi");
        }

        return type;
    }

    private void HandleEvent(int type, List<EncodedFrame> frames)
    {
        if (type == METransformNeedInput)
        {
            _inputCredits++;
        }
        else if (type == METransformHaveOutput)
        {
            ReadOutput(frames);
        }
    }

    private void DrainSync(List<EncodedFrame> frames)
    {
        // Reads until the transform asks for more input. A stream change returns true, so reading
        // resumes after renegotiation.
        while (ReadOutput(frames))
        {
        }
    }

    /// <summary>Bir çıkış kesiti okunur; kodlayıcı daha fazla giriş isterse false döner.</summary>
    private bool ReadOutput(List<EncodedFrame> frames)
    {
        IMFSample? provided = null;
        IMFMediaBuffer? allocated = null;
        // When the transform supplies its own samples, provided stays null and only the sample in
        // output is used.
        if (!_providesSamples) // kodlayıcı örnek sağlamıyorsa çıkış örneği burada ayrılır
        {
            provided = MediaFactory.MFCreateSample();
            allocated = MediaFactory.MFCreateMemoryBuffer(_outputBufferSize);
            provided.AddBuffer(allocated);
        }

        var output = new OutputDataBuffer { StreamID = 0, Sample = provided };
        // The result is inspected instead of thrown, because need-more-input and stream-change are
        // expected codes.
        Result result = _transform.ProcessOutput(ProcessOutputFlags.None, 1, ref output, out _);
        var negotiated = false;
        try
        {
            if (result.Code == MF.E_TransformNeedMoreInput)
            {
                return false;
            }

            // On a stream change no usable sample came back, so the release step is skipped and
            // the types are renegotiated after cleanup.
            if (result.Code == MF.E_TransformStreamChange)
            {
                negotiated = true;
                return true;
            }

            result.CheckError();

            IMFSample sample = output.Sample;
            using (IMFMediaBuffer contiguous = sample.ConvertToContiguousBuffer())
            {
                contiguous.Lock(out nint pointer, out _, out int length);
                var data = new byte[length];
                Marshal.Copy(pointer, data, 0, length);
                contiguous.Unlock();

                // The clean-point attribute marks the sample as a key frame; when the attribute is
                // missing, the sample is not treated as one.
                var keyFrame = sample.GetUInt32(MF.SampleCleanPoint, out uint clean).Success && clean != 0;
                if (keyFrame && _sequenceHeader is not null && !ContainsSps(data))
                {
                    // Anahtar kare SPS/PPS içermiyorsa dizi başlığı başa eklenir.
                    var withHeader = new byte[_sequenceHeader.Length + data.Length];
                    Buffer.BlockCopy(_sequenceHeader, 0, withHeader, 0, _sequenceHeader.Length);
                    Buffer.BlockCopy(data, 0, withHeader, _sequenceHeader.Length, data.Length);
                    data = withHeader;
                }

                frames.Add(new EncodedFrame(data, keyFrame));
                return true;
            }
        }
        finally
        {
            // Releases this method's own buffer and sample. Renegotiate runs last, once nothing
            // from this output is held.
            allocated?.Dispose();
            if (!negotiated)
            {
                MF.ReleaseReturnedSample(output.Sample, provided);
            }

            provided?.Dispose();
            if (negotiated)
            {
                Renegotiate();
            }
        }
    }

    private static bool ContainsSps(byte[] data)
    {
        // Looks for an Annex B start code 00 00 01 followed by NAL unit type 7 (SPS). A four-byte
        // start code is matched one byte later.
        for (var i = 0; i + 3 < data.Length; i++)
        {
            if (data[i] == 0 && data[i + 1] == 0 && data[i + 2] == 1 && (data[i + 3] & 0x1F) == 7)
            {
                return true;
            }

            // Offsets 0 through 257 are checked, so an SPS placed later counts as absent.
            if (i > 256)
            {
                break; // SPS yalnızca kare başında aranır
            }
        }

        return false;
    }

    public void Dispose()
    {
        // Repeat calls do nothing, including the call from a failed constructor followed by a user
        // call.
        if (_disposed)
        {
            return;
        }

        // Set first so the event thread stops looping once its current GetEvent returns or fails.
        _disposed = true;
        try
        {
            _transform.ProcessMessage(TMessageType.MessageNotifyEndStreaming, UIntPtr.Zero);
        }
        catch
        {
        }

        if (_events is not null)
        {
            try
            {
                using (IMFShutdown shutdown = _transform.QueryInterface<IMFShutdown>())
                {
                    shutdown.Shutdown();
                }
            }
            catch
            {
            }

            // Waits at most 500 ms for the event thread before the generator it reads is disposed.
            _eventThread?.Join(500);
            _events.Dispose();
        }

        // The transform is released last, after streaming has ended and event handling has
        // stopped.
        _transform.Dispose();
    }
}
