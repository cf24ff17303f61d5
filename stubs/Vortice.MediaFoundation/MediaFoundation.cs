// Stand-in for the Vortice.MediaFoundation package, which NuGet does not serve here. It holds only
// the types and members that Video/MF.cs, MfH264Encoder.cs and H264Decoder.cs call, on
// SharpGen.Runtime's Result and ComObject, with no Media Foundation behind it: MFStartup reports
// E_NOTIMPL, so callers take their existing fallback (JPEG tiles). Every other call fails the same
// way: members returning a Result return E_NOTIMPL, the rest throw SharpGenException with it.
using System.Collections;
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

internal static class Unavailable
{
    public static readonly Result Code = Result.NotImplemented;

    public static SharpGenException Error() => new(Code, "Media Foundation bu makinede yok.", null);
}

public static class MediaFactory
{
    public static Result MFStartup(bool useLightVersion = false) => Unavailable.Code;

    public static IMFActivateCollection MFTEnumEx(Guid category, uint flags, RegisterTypeInfo? inputType, RegisterTypeInfo? outputType)
        => throw Unavailable.Error();

    public static IMFMediaType MFCreateMediaType() => throw Unavailable.Error();

    public static IMFMediaBuffer MFCreateMemoryBuffer(int maxLength) => throw Unavailable.Error();

    public static IMFSample MFCreateSample() => throw Unavailable.Error();
}

/// <summary>MFT_MESSAGE_TYPE.</summary>
public enum TMessageType
{
    MessageNotifyBeginStreaming = 0x10000000,
    MessageNotifyEndStreaming = 0x10000001,
    MessageNotifyStartOfStream = 0x10000003,
}

public enum ProcessOutputFlags
{
    None = 0,
}

/// <summary>MFT_REGISTER_TYPE_INFO.</summary>
public struct RegisterTypeInfo
{
    public Guid GuidMajorType;
    public Guid GuidSubtype;
}

/// <summary>MFT_OUTPUT_STREAM_INFO (dwFlags, cbSize).</summary>
public struct OutputStreamInfo
{
    public int Flags;
    public int Size;
}

/// <summary>MFT_OUTPUT_DATA_BUFFER (dwStreamID, pSample).</summary>
public struct OutputDataBuffer
{
    public int StreamID;
#nullable disable annotations
    // Kodlayıcı örneği kendisi sağlıyorsa girişte null; paket gibi null-bilinçsiz bırakıldı.
    public IMFSample Sample;
#nullable restore annotations
}

/// <summary>MFTEnumEx sonucu; bırakılınca her etkinleştirici serbest kalır.</summary>
public sealed class IMFActivateCollection : IEnumerable<IMFActivate>, IDisposable
{
    private readonly IMFActivate[] _items;

    internal IMFActivateCollection(IMFActivate[] items) => _items = items;

    public IEnumerator<IMFActivate> GetEnumerator() => ((IEnumerable<IMFActivate>)_items).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public void Dispose()
    {
        foreach (var item in _items) item.Dispose();
    }
}

[Guid("2cd2d921-c447-44a7-a13c-4adabfc247e3")]
public class IMFAttributes : ComObject
{
    public IMFAttributes(nint nativePtr) : base(nativePtr) { }

    /// <summary>MFT_FRIENDLY_NAME_Attribute.</summary>
    public string FriendlyName => throw Unavailable.Error();

    public Result Set(Guid key, uint value) => Unavailable.Code;

    public Result Set(Guid key, ulong value) => Unavailable.Code;

    public Result Set(Guid key, Guid value) => Unavailable.Code;

    public Result GetUInt32(Guid key, out uint value)
    {
        value = 0;
        return Unavailable.Code;
    }

    public Result GetUInt64(Guid key, out ulong value)
    {
        value = 0;
        return Unavailable.Code;
    }

    public ulong GetUInt64(Guid key) => throw Unavailable.Error();

    public Guid GetGUID(Guid key) => throw Unavailable.Error();

    public byte[] GetBlob(Guid key) => throw Unavailable.Error();
}

[Guid("7fee9e9a-4a89-47a6-899c-b6a53a70fb67")]
public class IMFActivate : IMFAttributes
{
    public IMFActivate(nint nativePtr) : base(nativePtr) { }

    public T ActivateObject<T>() where T : ComObject => throw Unavailable.Error();
}

[Guid("44ae0fa8-ea31-4109-8d2e-4cae4997c555")]
public class IMFMediaType : IMFAttributes
{
    public IMFMediaType(nint nativePtr) : base(nativePtr) { }
}

[Guid("c40a00f2-b93a-4d80-ae8c-5a1c634f58e4")]
public class IMFSample : IMFAttributes
{
    public IMFSample(nint nativePtr) : base(nativePtr) { }

    public long SampleTime
    {
        get => throw Unavailable.Error();
        set => throw Unavailable.Error();
    }

    public long SampleDuration
    {
        get => throw Unavailable.Error();
        set => throw Unavailable.Error();
    }

    public void AddBuffer(IMFMediaBuffer buffer) => throw Unavailable.Error();

    public IMFMediaBuffer ConvertToContiguousBuffer() => throw Unavailable.Error();
}

[Guid("045fa593-8799-42b8-bc8d-8968c6453507")]
public class IMFMediaBuffer : ComObject
{
    public IMFMediaBuffer(nint nativePtr) : base(nativePtr) { }

    public int CurrentLength
    {
        get => throw Unavailable.Error();
        set => throw Unavailable.Error();
    }

    public void Lock(out nint buffer, out int maxLength, out int currentLength) => throw Unavailable.Error();

    public void Unlock() => throw Unavailable.Error();
}

[Guid("df598932-f10c-4e39-bba2-c308f101daa3")]
public class IMFMediaEvent : IMFAttributes
{
    public IMFMediaEvent(nint nativePtr) : base(nativePtr) { }

    /// <summary>MediaEventType numarası (ör. METransformNeedInput = 601).</summary>
    public int EventType => throw Unavailable.Error();
}

[Guid("2cd0bd52-bcd5-4b89-b62c-eadc0c031e7d")]
public class IMFMediaEventGenerator : ComObject
{
    public IMFMediaEventGenerator(nint nativePtr) : base(nativePtr) { }

    public IMFMediaEvent GetEvent(int flags) => throw Unavailable.Error();
}

[Guid("97ec2ea4-0e42-4937-97ac-9d6d328824e1")]
public class IMFShutdown : ComObject
{
    public IMFShutdown(nint nativePtr) : base(nativePtr) { }

    public void Shutdown() => throw Unavailable.Error();
}

[Guid("bf94c121-5b05-4e6f-8000-ba598961414d")]
public class IMFTransform : ComObject
{
    public IMFTransform(nint nativePtr) : base(nativePtr) { }

    public IMFAttributes Attributes => throw Unavailable.Error();

    public void SetInputType(int inputStreamID, IMFMediaType type, int flags) => throw Unavailable.Error();

    public void SetOutputType(int outputStreamID, IMFMediaType type, int flags) => throw Unavailable.Error();

    public IMFMediaType GetOutputAvailableType(int outputStreamID, int typeIndex) => throw Unavailable.Error();

    public IMFMediaType GetOutputCurrentType(int outputStreamID) => throw Unavailable.Error();

    public OutputStreamInfo GetOutputStreamInfo(int outputStreamID) => throw Unavailable.Error();

    public void ProcessMessage(TMessageType message, nuint param) => throw Unavailable.Error();

    public void ProcessInput(int inputStreamID, IMFSample sample, int flags) => throw Unavailable.Error();

    /// <summary>
    /// Unlike IMFTransform::ProcessOutput, which fills outputSamples and the status flags when it
    /// succeeds, this stub never touches outputSamples and always reports status 0 with E_NOTIMPL.
    /// </summary>
    public Result ProcessOutput(ProcessOutputFlags flags, int outputBufferCount, ref OutputDataBuffer outputSamples, out int status)
    {
        status = 0;
        return Unavailable.Code;
    }
}
