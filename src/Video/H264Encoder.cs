namespace RemoteDesk.App.Video;

using System.Diagnostics;

/// <summary>Bir kodlanmış yayın karesi.</summary>
/// <param name="Data">H.264 Annex B formatında bit akışı.</param>
/// <param name="IsKeyFrame">Çözücünün tam bağlam için aradığı I-karesi mi.</param>
public sealed record EncodedFrame(byte[] Data, bool IsKeyFrame);

/// <summary>
/// Ekran görüntüsünü kodlayan kodlayıcı (BGRA girişi, H.264 çıkışı). Varsayılan
/// olarak yazılım (Media Foundation) kodlayıcısıyla başlanır; yazılım kodlaması
/// sürekli yavaş kalırsa ekran kartı kodlayıcısına geçilir. Donanım kodlayıcı hata
/// verirse yazılım kodlayıcısına dönülür. Zorlamak için ortam değişkeni:
/// MISAFEN_HW_ENCODER (1 donanım, 0 yazılım).
/// </summary>
public sealed class H264Encoder : IDisposable
{
    /// <summary>Yazılım kodlaması bu süreyi sürekli aşarsa donanım denenir (ms).</summary>
    private const double SlowFrameMs = 20;
    /// <summary>
    /// The average is not used for the switch until 60 frames, so startup spikes do not trigger it.
    /// </summary>
    private const int MeasureFrames = 60;

    /// <summary>
    /// Shared by all instances, so after one failed hardware open no other encoder retries.
    /// </summary>
    private static volatile bool _hardwareUnavailable;

    public int Width { get; }
    public int Height { get; }
    public bool IsHardware => _impl.IsHardware;
    public string Name => _impl.Name;

    private readonly int _quality;
    private MfH264Encoder _impl;
    private double _avgMs;
    private int _measured;
    private bool _hardwareTried;

    public H264Encoder(int width, int height, int quality = 85, bool? hardware = null)
    {
        Width = width;
        Height = height;
        _quality = quality;

        MfH264Encoder? impl = null;

        hardware ??= Environment.GetEnvironmentVariable("MISAFEN_HW_ENCODER") switch
        {
            "1" => true,
            "0" => false,
            _ => default(bool?),
        };

        // A forced software choice counts as already tried, which turns off measuring and
        // switching.
        _hardwareTried = hardware == false;
        if (hardware == true)
        {
            impl = TryHardware();
        }

        _impl = impl ?? new MfH264Encoder(width, height, quality, null, null);
    }

    /// <summary>Donanım H.264 kodlayıcısını açmayı dener; açılamazsa bir daha denenmez.</summary>
    private MfH264Encoder? TryHardware()
    {
        _hardwareTried = true;
        if (_hardwareUnavailable) return null;

        try
        {
            var impl = MfH264Encoder.TryCreateHardware(Width, Height, _quality);
            if (impl is null)
            {
                // A null result is also treated as permanent unavailability.
                _hardwareUnavailable = true;
            }
            return impl;
        }
        catch (Exception ex)
        {
            _hardwareUnavailable = true;
            AppLog.Write("Donanım H.264 kodlayıcı açılamadı: " + ex.Message);
            return null;
        }
    }

    /// <summary>Kalite ayarını kodlayıcıya iletir.</summary>
    public bool SetQuality(int quality) => _impl.SetQuality(quality);

    public void RequestKeyFrame() => _impl.RequestKeyFrame();

    /// <summary>Bir BGRA kareyi, örgülü (bufferable) bayt dizileri olarak dönen karelere kodlar.</summary>
    public List<EncodedFrame> Encode(byte[] bgra, int bgraStride)
    {
        try
        {
            var ts = Stopwatch.GetTimestamp();
            var frames = _impl.Encode(bgra, bgraStride);

            // Ölçüm yalnız donanım henüz denenmemişken (yazılım yolunda) yapılır.
            if (!_hardwareTried)
            {
                MeasureSoftware(Stopwatch.GetElapsedTime(ts).TotalMilliseconds);
            }
            return frames;
        }
        catch (Exception ex) when (_impl.IsHardware)
        {
            AppLog.Write("Donanım kodlayıcı (" + _impl.Name + ") hata verdi, yazılım kodlayıcıya geçiliyor: " + ex.Message);
            _impl.Dispose();
            _impl = new MfH264Encoder(Width, Height, _quality, null, null);
            // The new encoder starts with a key frame so the decoder can resume without earlier
            // context.
            _impl.RequestKeyFrame();
            return _impl.Encode(bgra, bgraStride);
        }
    }

    /// <summary>Yazılım kodlama sürekli yavaşsa donanıma geçer (tek seferlik).</summary>
    private void MeasureSoftware(double ms)
    {
        _measured++;
        // Exponential average with weight 0.05 for each new frame, e.g. 20 ms average and a 40 ms
        // frame give 21 ms.
        _avgMs = _measured == 1 ? ms : _avgMs * 0.95 + ms * 0.05;

        if (_measured < MeasureFrames || _avgMs < SlowFrameMs) return;

        var hw = TryHardware();
        // TryHardware has already set _hardwareTried, so the switch is attempted only once.
        if (hw is null) return; // Donanım yoksa yazılım devam eder (_hardwareTried = true)

        AppLog.Write($"Yazılım kodlayıcı yavaş (ort. {_avgMs:0} ms/kare); ekran kartı kodlayıcısına geçildi ({hw.Name}).");
        // The old encoder is disposed only after the hardware encoder has opened.
        _impl.Dispose();
        _impl = hw;
    }

    public void Dispose() => _impl.Dispose();
}
