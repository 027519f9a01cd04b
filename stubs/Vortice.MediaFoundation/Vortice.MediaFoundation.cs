// Stand-in for the Vortice.MediaFoundation package, which no registry serves: only the types and members
// Replay.Recording calls, calling Windows' Media Foundation through its COM interfaces. Written from the
// callers, not copied from the package.
//
// Each interface is a SharpGen ComObject carrying the real IID, so typeof(T).GUID and QueryInterface<T>()
// work, and Dispose releases the COM reference. Methods call the object's vtable; the slot numbers follow
// the Windows SDK headers (mfobjects.h, mfidl.h, mfreadwrite.h). A failed HRESULT is thrown as a
// SharpGenException carrying it.
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

/// The MF_SOURCE_READERF_* flags ReadSample reports for a stream.
[Flags]
public enum SourceReaderFlag
{
    None = 0,
    Error = 0x1,
    EndOfStream = 0x2,
    NewStream = 0x4,
    NativeMediaTypeChanged = 0x10,
    CurrentMediaTypeChanged = 0x20,
    StreamTick = 0x100,
    AllEffectsRemoved = 0x200,
}

/// The Media Foundation functions exported by mfplat.dll and mfreadwrite.dll.
public static unsafe class MediaFactory
{
    // MF_VERSION: MF_SDK_VERSION 0x0002 in the high word, MF_API_VERSION 0x0070 in the low word.
    private const int Version = 0x00020070;
    private const int StartupFull = 0, StartupLite = 1;

    public static Result MFStartup(bool useLightVersion) =>
        NativeMethods.MFStartup(Version, useLightVersion ? StartupLite : StartupFull);

    public static IMFAttributes MFCreateAttributes(int initialSize)
    {
        Com.Check(NativeMethods.MFCreateAttributes(out var p, initialSize));
        return new IMFAttributes(p);
    }

    public static IMFMediaType MFCreateMediaType()
    {
        Com.Check(NativeMethods.MFCreateMediaType(out var p));
        return new IMFMediaType(p);
    }

    public static IMFSample MFCreateSample()
    {
        Com.Check(NativeMethods.MFCreateSample(out var p));
        return new IMFSample(p);
    }

    public static IMFMediaBuffer MFCreateMemoryBuffer(int maxLength)
    {
        Com.Check(NativeMethods.MFCreateMemoryBuffer(maxLength, out var p));
        return new IMFMediaBuffer(p);
    }

    public static IMFSinkWriter MFCreateSinkWriterFromURL(string outputUrl, ComObject? byteStream, IMFAttributes? attributes)
    {
        Com.Check(NativeMethods.MFCreateSinkWriterFromURL(outputUrl, Com.Ptr(byteStream), Com.Ptr(attributes), out var p));
        return new IMFSinkWriter(p);
    }

    public static IMFSourceReader MFCreateSourceReaderFromURL(string url)
    {
        Com.Check(NativeMethods.MFCreateSourceReaderFromURL(url, 0, out var p));
        return new IMFSourceReader(p);
    }

    /// The manager keeps the reset token the call hands back, which ResetDevice passes on.
    public static IMFDXGIDeviceManager MFCreateDXGIDeviceManager()
    {
        Com.Check(NativeMethods.MFCreateDXGIDeviceManager(out var token, out var p));
        return new IMFDXGIDeviceManager(p) { ResetToken = token };
    }

    /// The raw interface pointer for <paramref name="riid"/>; the caller wraps it.
    public static nint MFCreateVideoSampleAllocatorEx(Guid riid)
    {
        Com.Check(NativeMethods.MFCreateVideoSampleAllocatorEx(&riid, out var p));
        return p;
    }

    private static class NativeMethods
    {
        [DllImport("mfplat.dll", ExactSpelling = true)]
        public static extern int MFStartup(int version, int flags);

        [DllImport("mfplat.dll", ExactSpelling = true)]
        public static extern int MFCreateAttributes(out nint attributes, int initialSize);

        [DllImport("mfplat.dll", ExactSpelling = true)]
        public static extern int MFCreateMediaType(out nint mediaType);

        [DllImport("mfplat.dll", ExactSpelling = true)]
        public static extern int MFCreateSample(out nint sample);

        [DllImport("mfplat.dll", ExactSpelling = true)]
        public static extern int MFCreateMemoryBuffer(int maxLength, out nint buffer);

        [DllImport("mfplat.dll", ExactSpelling = true)]
        public static extern int MFCreateDXGIDeviceManager(out int resetToken, out nint manager);

        [DllImport("mfplat.dll", ExactSpelling = true)]
        public static extern int MFCreateVideoSampleAllocatorEx(Guid* riid, out nint allocator);

        [DllImport("mfreadwrite.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
        public static extern int MFCreateSinkWriterFromURL(string outputUrl, nint byteStream, nint attributes, out nint sinkWriter);

        [DllImport("mfreadwrite.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
        public static extern int MFCreateSourceReaderFromURL(string url, nint attributes, out nint sourceReader);
    }
}

internal static class Com
{
    public static void Check(int hr) => new Result(hr).CheckError();

    public static nint Ptr(CppObject? o) => o?.NativePointer ?? 0;
}

/// IMFAttributes: IUnknown 0-2, then GetItem 3 … CopyAllItems 32.
[Guid("2cd2d921-c447-44a7-a13c-4adabfc247e3")]
public unsafe class IMFAttributes : ComObject
{
    public IMFAttributes(nint nativePtr) : base(nativePtr) { }

    public Guid GetGUID(Guid key)
    {
        Guid value;
        Com.Check(((delegate* unmanaged[Stdcall]<nint, Guid*, Guid*, int>)this[10])(NativePointer, &key, &value));
        return value;
    }

    public void Set(Guid key, uint value) =>
        Com.Check(((delegate* unmanaged[Stdcall]<nint, Guid*, uint, int>)this[21])(NativePointer, &key, value));

    public void Set(Guid key, ulong value) =>
        Com.Check(((delegate* unmanaged[Stdcall]<nint, Guid*, ulong, int>)this[22])(NativePointer, &key, value));

    public void Set(Guid key, Guid value) =>
        Com.Check(((delegate* unmanaged[Stdcall]<nint, Guid*, Guid*, int>)this[24])(NativePointer, &key, &value));
}

/// IMFMediaType: IMFAttributes, then GetMajorType 33 … FreeRepresentation 37 (none called).
[Guid("44ae0fa8-ea31-4109-8d2e-4cae4997c555")]
public class IMFMediaType : IMFAttributes
{
    public IMFMediaType(nint nativePtr) : base(nativePtr) { }
}

/// IMFSample: IMFAttributes, then GetSampleFlags 33, SetSampleFlags 34, GetSampleTime 35, SetSampleTime 36,
/// GetSampleDuration 37, SetSampleDuration 38, GetBufferCount 39, GetBufferByIndex 40,
/// ConvertToContiguousBuffer 41, AddBuffer 42 … CopyToBuffer 46.
[Guid("c40a00f2-b93a-4d80-ae8c-5a1c634f58e4")]
public unsafe class IMFSample : IMFAttributes
{
    public IMFSample(nint nativePtr) : base(nativePtr) { }

    public long SampleTime
    {
        get
        {
            long value;
            Com.Check(((delegate* unmanaged[Stdcall]<nint, long*, int>)this[35])(NativePointer, &value));
            return value;
        }
        set => Com.Check(((delegate* unmanaged[Stdcall]<nint, long, int>)this[36])(NativePointer, value));
    }

    public long SampleDuration
    {
        get
        {
            long value;
            Com.Check(((delegate* unmanaged[Stdcall]<nint, long*, int>)this[37])(NativePointer, &value));
            return value;
        }
        set => Com.Check(((delegate* unmanaged[Stdcall]<nint, long, int>)this[38])(NativePointer, value));
    }

    public IMFMediaBuffer GetBufferByIndex(int index)
    {
        nint p;
        Com.Check(((delegate* unmanaged[Stdcall]<nint, int, nint*, int>)this[40])(NativePointer, index, &p));
        return new IMFMediaBuffer(p);
    }

    public void AddBuffer(IMFMediaBuffer buffer) =>
        Com.Check(((delegate* unmanaged[Stdcall]<nint, nint, int>)this[42])(NativePointer, buffer.NativePointer));
}

/// IMFMediaBuffer: Lock 3, Unlock 4, GetCurrentLength 5, SetCurrentLength 6, GetMaxLength 7.
[Guid("045fa593-8799-42b8-bc8d-8968c6453507")]
public unsafe class IMFMediaBuffer : ComObject
{
    public IMFMediaBuffer(nint nativePtr) : base(nativePtr) { }

    public void Lock(out nint buffer, out int maxLength, out int currentLength)
    {
        nint data;
        int max, current;
        Com.Check(((delegate* unmanaged[Stdcall]<nint, nint*, int*, int*, int>)this[3])(NativePointer, &data, &max, &current));
        buffer = data;
        maxLength = max;
        currentLength = current;
    }

    public void Unlock() => Com.Check(((delegate* unmanaged[Stdcall]<nint, int>)this[4])(NativePointer));

    public int CurrentLength
    {
        get
        {
            int value;
            Com.Check(((delegate* unmanaged[Stdcall]<nint, int*, int>)this[5])(NativePointer, &value));
            return value;
        }
        set => Com.Check(((delegate* unmanaged[Stdcall]<nint, int, int>)this[6])(NativePointer, value));
    }
}

/// IMF2DBuffer: Lock2D 3, Unlock2D 4, GetScanline0AndPitch 5, IsContiguousFormat 6, GetContiguousLength 7,
/// ContiguousCopyTo 8, ContiguousCopyFrom 9.
[Guid("7dc9d5f9-9ed9-44ec-9bbf-0600bb589fbb")]
public unsafe class IMF2DBuffer : ComObject
{
    public IMF2DBuffer(nint nativePtr) : base(nativePtr) { }

    public int ContiguousLength
    {
        get
        {
            int value;
            Com.Check(((delegate* unmanaged[Stdcall]<nint, int*, int>)this[7])(NativePointer, &value));
            return value;
        }
    }
}

/// IMFDXGIBuffer: GetResource 3, GetSubresourceIndex 4, GetUnknown 5, SetUnknown 6.
[Guid("e7174cfa-1c9e-48b1-8866-626226bfc258")]
public unsafe class IMFDXGIBuffer : ComObject
{
    public IMFDXGIBuffer(nint nativePtr) : base(nativePtr) { }

    /// The resource behind the buffer as <paramref name="riid"/>, with a reference the caller owns.
    public nint GetResource(Guid riid)
    {
        nint p;
        Com.Check(((delegate* unmanaged[Stdcall]<nint, Guid*, nint*, int>)this[3])(NativePointer, &riid, &p));
        return p;
    }

    public uint SubresourceIndex
    {
        get
        {
            uint value;
            Com.Check(((delegate* unmanaged[Stdcall]<nint, uint*, int>)this[4])(NativePointer, &value));
            return value;
        }
    }
}

/// IMFDXGIDeviceManager: CloseDeviceHandle 3, GetVideoService 4, LockDevice 5, OpenDeviceHandle 6,
/// ResetDevice 7, TestDevice 8, UnlockDevice 9.
[Guid("eb533d5d-2db6-40f8-97a9-494692014f07")]
public unsafe class IMFDXGIDeviceManager : ComObject
{
    public IMFDXGIDeviceManager(nint nativePtr) : base(nativePtr) { }

    /// The token MFCreateDXGIDeviceManager returned with this manager.
    public int ResetToken { get; internal set; }

    public Result ResetDevice(ComObject device) =>
        ((delegate* unmanaged[Stdcall]<nint, nint, int, int>)this[7])(NativePointer, device.NativePointer, ResetToken);
}

/// IMFVideoSampleAllocatorEx: IMFVideoSampleAllocator's SetDirectXManager 3, UninitializeSampleAllocator 4,
/// InitializeSampleAllocator 5, AllocateSample 6, then InitializeSampleAllocatorEx 7.
[Guid("545b3a48-3283-4f62-866f-a62d8f598f9f")]
public unsafe class IMFVideoSampleAllocatorEx : ComObject
{
    public IMFVideoSampleAllocatorEx(nint nativePtr) : base(nativePtr) { }

    public void SetDirectXManager(ComObject? manager) =>
        Com.Check(((delegate* unmanaged[Stdcall]<nint, nint, int>)this[3])(NativePointer, Com.Ptr(manager)));

    public void UninitializeSampleAllocator() =>
        Com.Check(((delegate* unmanaged[Stdcall]<nint, int>)this[4])(NativePointer));

    /// Throws MF_E_SAMPLEALLOCATOR_EMPTY (0xC00D4A3E) while every pooled sample is in use.
    public IMFSample AllocateSample()
    {
        nint p;
        Com.Check(((delegate* unmanaged[Stdcall]<nint, nint*, int>)this[6])(NativePointer, &p));
        return new IMFSample(p);
    }

    public void InitializeSampleAllocatorEx(int initialSamples, int maximumSamples, IMFAttributes? attributes, IMFMediaType mediaType) =>
        Com.Check(((delegate* unmanaged[Stdcall]<nint, int, int, nint, nint, int>)this[7])(
            NativePointer, initialSamples, maximumSamples, Com.Ptr(attributes), mediaType.NativePointer));
}

/// IMFSinkWriter: AddStream 3, SetInputMediaType 4, BeginWriting 5, WriteSample 6, SendStreamTick 7,
/// PlaceMarker 8, NotifyEndOfSegment 9, Flush 10, Finalize 11, GetServiceForStream 12, GetStatistics 13.
[Guid("3137f1cd-fe5e-4805-a5d8-fb477448cb3d")]
public unsafe class IMFSinkWriter : ComObject
{
    public IMFSinkWriter(nint nativePtr) : base(nativePtr) { }

    public int AddStream(IMFMediaType targetMediaType)
    {
        int index;
        Com.Check(((delegate* unmanaged[Stdcall]<nint, nint, int*, int>)this[3])(NativePointer, targetMediaType.NativePointer, &index));
        return index;
    }

    public void SetInputMediaType(int streamIndex, IMFMediaType inputMediaType, IMFAttributes? encodingParameters) =>
        Com.Check(((delegate* unmanaged[Stdcall]<nint, int, nint, nint, int>)this[4])(
            NativePointer, streamIndex, inputMediaType.NativePointer, Com.Ptr(encodingParameters)));

    public void BeginWriting() => Com.Check(((delegate* unmanaged[Stdcall]<nint, int>)this[5])(NativePointer));

    public void WriteSample(int streamIndex, IMFSample sample) =>
        Com.Check(((delegate* unmanaged[Stdcall]<nint, int, nint, int>)this[6])(NativePointer, streamIndex, sample.NativePointer));

    // IMFSinkWriter::Finalize, not a destructor: the runtime finalizes through object.Finalize's slot, which
    // this new method does not take.
#pragma warning disable CS0465
    public void Finalize() => Com.Check(((delegate* unmanaged[Stdcall]<nint, int>)this[11])(NativePointer));
#pragma warning restore CS0465
}

/// IMFSourceReader: GetStreamSelection 3, SetStreamSelection 4, GetNativeMediaType 5, GetCurrentMediaType 6,
/// SetCurrentMediaType 7, SetCurrentPosition 8, ReadSample 9, Flush 10, GetServiceForStream 11,
/// GetPresentationAttribute 12.
[Guid("70ae66f2-c809-4e4f-8915-bdcb406b7993")]
public unsafe class IMFSourceReader : ComObject
{
    public IMFSourceReader(nint nativePtr) : base(nativePtr) { }

    /// <paramref name="streamIndex"/> -2 is MF_SOURCE_READER_ALL_STREAMS.
    public void SetStreamSelection(int streamIndex, bool selected) =>
        Com.Check(((delegate* unmanaged[Stdcall]<nint, int, int, int>)this[4])(NativePointer, streamIndex, selected ? 1 : 0));

    /// Throws MF_E_INVALIDSTREAMNUMBER past the last stream and MF_E_NO_MORE_TYPES past the last type.
    public IMFMediaType GetNativeMediaType(int streamIndex, int mediaTypeIndex)
    {
        nint p;
        Com.Check(((delegate* unmanaged[Stdcall]<nint, int, int, nint*, int>)this[5])(NativePointer, streamIndex, mediaTypeIndex, &p));
        return new IMFMediaType(p);
    }

    /// Seeks to <paramref name="position"/> in 100 ns units (time format GUID_NULL, a VT_I8 PROPVARIANT).
    public void SetCurrentPosition(long position)
    {
        var format = Guid.Empty;
        // PROPVARIANT: vt at offset 0, the value at offset 8; 24 bytes covers its size on every platform.
        var variant = stackalloc byte[24];
        new Span<byte>(variant, 24).Clear();
        *(ushort*)variant = 20; // VT_I8
        *(long*)(variant + 8) = position;
        Com.Check(((delegate* unmanaged[Stdcall]<nint, Guid*, void*, int>)this[8])(NativePointer, &format, variant));
    }

    /// Reads the next sample synchronously; null when the flags carry no sample (end of stream, a stream tick).
    public IMFSample? ReadSample(int streamIndex, int controlFlags, out int actualStreamIndex, out SourceReaderFlag streamFlags, out long timestamp)
    {
        int index = 0, flags = 0;
        long time = 0;
        nint p = 0;
        Com.Check(((delegate* unmanaged[Stdcall]<nint, int, int, int*, int*, long*, nint*, int>)this[9])(
            NativePointer, streamIndex, controlFlags, &index, &flags, &time, &p));
        actualStreamIndex = index;
        streamFlags = (SourceReaderFlag)flags;
        timestamp = time;
        return p == 0 ? null : new IMFSample(p);
    }
}
