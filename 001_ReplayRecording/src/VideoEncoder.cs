using System.Diagnostics;
using System.Runtime.InteropServices;
using Vortice.MediaFoundation;

namespace Replay.Recording;

/// The hardware H.264 or HEVC encoder: a Media Foundation transform working on the shared Direct3D 11
/// device, fed the NV12 samples ScreenRecorder's allocator hands out. One encoder runs on across
/// segments: each SegmentWriter attaches with its start and adds the base it gets back to its frame
/// times, and every packet goes to the writer whose span it falls in. Hardware transforms are
/// asynchronous: they ask for input and announce output through events, which a thread of the
/// encoder's own waits for.
internal sealed unsafe class VideoEncoder : IDisposable
{
    // MFT_MESSAGE_TYPE values (mftransform.h).
    const uint CommandDrain = 0x1, SetD3DManager = 0x2,
        BeginStreaming = 0x10000000, EndStreaming = 0x10000001, EndOfStream = 0x10000002, StartOfStream = 0x10000003;
    // MediaEventType values (mfobjects.h).
    const uint MEUnknown = 0, MEError = 1, NeedInput = 601, HaveOutput = 602, DrainComplete = 603;
    const int E_NOTIMPL = unchecked((int)0x80004001);
    const int MF_E_TRANSFORM_STREAM_CHANGE = unchecked((int)0xC00D6D61);
    const int MF_E_TRANSFORM_NEED_MORE_INPUT = unchecked((int)0xC00D6D72);
    // VARIANT types for ICodecAPI values.
    const ushort VT_BOOL = 11, VT_UI4 = 19;

    public EncodeSettings Settings { get; }

    nint activate, transform, events, codec;
    uint inputId, outputId;
    /// <summary>
    /// Set when the transform hands out its own output samples; otherwise one of outputSize bytes is
    /// made here for each packet.
    /// </summary>
    bool providesSamples;
    uint outputSize;
    Thread? pump;

    // Input requests, the drain and a failure, all under gate.
    readonly object gate = new();
    /// <summary>Frames the transform has asked for and not yet been given.</summary>
    int wanted;
    bool draining, drained, afterDrain, ended;
    Exception? fault;
    /// <summary>Serialises the calls into the transform from the frame, event and segment threads.</summary>
    readonly object calls = new();

    /// <summary>Writers by the start of their span on the encoder's clock, oldest first.</summary>
    readonly List<Route> routes = [];
    DateTimeOffset? origin;

    sealed class Route(SegmentWriter writer, long start)
    {
        public readonly SegmentWriter Writer = writer;
        public readonly long Start = start;
        /// <summary>Kept as a boundary after detaching, so late packets of its span are not handed to the writer before it.</summary>
        public bool Detached;
    }

    VideoEncoder(EncodeSettings settings) => Settings = settings;

    /// <summary>
    /// Makes the first hardware encoder of the codec that settings asks for that takes the shared
    /// device and the settings' picture; throws when the machine has none.
    /// </summary>
    public static VideoEncoder Create(Gpu gpu, EncodeSettings settings)
    {
        string name = settings.Hevc ? "HEVC" : "H.264";
        Guid* output = stackalloc Guid[2];
        output[0] = Native.MediaType_Video;
        output[1] = settings.Hevc ? Native.VideoFormat_HEVC : Native.VideoFormat_H264;
        // 0x44 enumerates hardware transforms, which are always asynchronous, sorted by merit.
        Native.Check(Native.MFTEnumEx(Native.MFT_CATEGORY_VIDEO_ENCODER, 0x44u /* HARDWARE | SORTANDFILTER */, 0, (nint)output, out var list, out var count), "MFTEnumEx");
        VideoEncoder? made = null;
        Exception? last = null;
        try
        {
            for (uint i = 0; i < count; i++)
            {
                nint a = Marshal.ReadIntPtr(list, (int)i * IntPtr.Size);
                if (made is not null) { Native.Release(a); continue; }
                // A transform of another adapter refuses the device: the next one is tried.
                var encoder = new VideoEncoder(settings);
                try { encoder.Open(gpu, a); made = encoder; }
                catch (Exception e) { last = e; encoder.Dispose(); }
            }
        }
        finally { if (list != 0) Native.CoTaskMemFree(list); }
        if (made is not null) return made;
        throw count == 0
            ? new NotSupportedException($"this machine has no hardware {name} encoder")
            : new NotSupportedException($"no hardware {name} encoder takes {settings.Width}x{settings.Height} at {settings.FrameRate} fps: {last?.Message}", last);
    }

    /// <summary>Sets one activated transform up; on a throw the caller disposes what was made.</summary>
    void Open(Gpu gpu, nint activate)
    {
        this.activate = activate;
        Native.Check(Activate(activate, Native.IID_IMFTransform, out transform), "IMFActivate::ActivateObject");

        // An asynchronous transform refuses every call until it is unlocked.
        nint attributes;
        Native.Check(((delegate* unmanaged[Stdcall]<nint, nint*, int>)Fn(transform, 8))(transform, &attributes), "IMFTransform::GetAttributes");
        try
        {
            if (GetUInt32(attributes, Native.TRANSFORM_ASYNC, out uint async) < 0 || async == 0)
                throw new NotSupportedException("the encoder is not an asynchronous transform");
            Native.Check(SetUInt32(attributes, Native.TRANSFORM_ASYNC_UNLOCK, 1), "MF_TRANSFORM_ASYNC_UNLOCK");
        }
        finally { Native.Release(attributes); }
        Native.Check(QueryInterface(transform, Native.IID_IMFMediaEventGenerator, out events), "IMFMediaEventGenerator");

        // Stream identifiers are 0 when the transform does not number its streams itself.
        uint input, output;
        int hr = ((delegate* unmanaged[Stdcall]<nint, uint, uint*, uint, uint*, int>)Fn(transform, 5))(transform, 1, &input, 1, &output);
        if (hr == E_NOTIMPL) { input = 0; output = 0; }
        else Native.Check(hr, "IMFTransform::GetStreamIDs");
        inputId = input; outputId = output;

        Native.Check(Message(SetD3DManager, (nuint)gpu.Manager.NativePointer), "MFT_MESSAGE_SET_D3D_MANAGER");

        // Best effort: an encoder without these keeps its defaults. Low latency gives one packet
        // per frame without reordering, so a segment's last packets come as soon as its frames go in.
        if (QueryInterface(transform, Native.IID_ICodecAPI, out var api) >= 0) codec = api;
        SetCodecValue(Native.CODECAPI_AVLowLatencyMode, VT_BOOL, 0xFFFF);
        SetCodecValue(Native.CODECAPI_AVEncCommonRateControlMode, VT_UI4, 2); // eAVEncCommonRateControlMode_UnconstrainedVBR
        SetCodecValue(Native.CODECAPI_AVEncCommonMeanBitRate, VT_UI4, (uint)Settings.Bitrate);

        // An encoder takes its output type first, then its input type.
        using (var type = MediaFactory.MFCreateMediaType())
        {
            type.Set(Native.MT_MAJOR_TYPE, Native.MediaType_Video);
            type.Set(Native.MT_SUBTYPE, Settings.Hevc ? Native.VideoFormat_HEVC : Native.VideoFormat_H264);
            type.Set(Native.MT_AVG_BITRATE, (uint)Settings.Bitrate);
            SegmentWriter.SetPicture(type, Settings);
            Native.Check(((delegate* unmanaged[Stdcall]<nint, uint, nint, uint, int>)Fn(transform, 16))(transform, outputId, type.NativePointer, 0), "IMFTransform::SetOutputType");
        }
        using (var type = MediaFactory.MFCreateMediaType())
        {
            type.Set(Native.MT_MAJOR_TYPE, Native.MediaType_Video);
            type.Set(Native.MT_SUBTYPE, Native.VideoFormat_NV12);
            SegmentWriter.SetPicture(type, Settings);
            Native.Check(((delegate* unmanaged[Stdcall]<nint, uint, nint, uint, int>)Fn(transform, 15))(transform, inputId, type.NativePointer, 0), "IMFTransform::SetInputType");
        }

        OutputStreamInfo info;
        Native.Check(((delegate* unmanaged[Stdcall]<nint, uint, OutputStreamInfo*, int>)Fn(transform, 7))(transform, outputId, &info), "IMFTransform::GetOutputStreamInfo");
        providesSamples = (info.Flags & 0x300) != 0; // MFT_OUTPUT_STREAM_PROVIDES_SAMPLES | CAN_PROVIDE_SAMPLES
        outputSize = Math.Max(info.Size, (uint)(Settings.Width * Settings.Height * 3 / 2));

        pump = new Thread(Pump) { IsBackground = true, Name = "video encoder events", Priority = ThreadPriority.AboveNormal };
        pump.Start();
        // Only after the start of the stream does the transform ask for input.
        Native.Check(Message(BeginStreaming, 0), "MFT_MESSAGE_NOTIFY_BEGIN_STREAMING");
        Native.Check(Message(StartOfStream, 0), "MFT_MESSAGE_NOTIFY_START_OF_STREAM");
    }

    /// <summary>The compressed type of the packets, which the sink writer muxes as it is.</summary>
    public IMFMediaType OutputType()
    {
        nint current;
        lock (calls)
            Native.Check(((delegate* unmanaged[Stdcall]<nint, uint, nint*, int>)Fn(transform, 18))(transform, outputId, &current), "IMFTransform::GetOutputCurrentType");
        try
        {
            // A copy, so stamping the picture leaves the transform's own type alone; the copy keeps
            // what the encoder added, such as the sequence header.
            var type = MediaFactory.MFCreateMediaType();
            try
            {
                Native.Check(((delegate* unmanaged[Stdcall]<nint, nint, int>)Fn(current, 32))(current, type.NativePointer), "IMFAttributes::CopyAllItems");
                SegmentWriter.SetPicture(type, Settings);
                return type;
            }
            catch { type.Dispose(); throw; }
        }
        finally { Native.Release(current); }
    }

    /// <summary>
    /// The writer's span starts at startUtc; the returned base is where that instant lies on the
    /// encoder's clock, which starts at the first writer's start.
    /// </summary>
    public long Attach(SegmentWriter writer, DateTimeOffset startUtc)
    {
        lock (routes)
        {
            origin ??= startUtc;
            long start = (startUtc - origin.Value).Ticks;
            routes.RemoveAll(r => r.Writer == writer);
            int at = routes.FindLastIndex(r => r.Start <= start) + 1;
            routes.Insert(at, new Route(writer, start));
            return start;
        }
    }

    public void Detach(SegmentWriter writer)
    {
        lock (routes)
        {
            var route = routes.Find(r => r.Writer == writer);
            if (route is null) return;
            route.Detached = true;
            // Detached writers at the front bound nothing any more; one behind an open writer stays.
            while (routes.Count > 0 && routes[0].Detached) routes.RemoveAt(0);
        }
    }

    /// <summary>Whether the encoder asks for a frame within the time given.</summary>
    public bool ReadyWithin(TimeSpan wait)
    {
        long until = Stopwatch.GetTimestamp() + (long)(wait.TotalSeconds * Stopwatch.Frequency);
        lock (gate)
            while (wanted == 0 || draining)
            {
                // A failed or ended encoder says ready, so that Encode reports why instead of every
                // frame being left out.
                if (fault is not null || ended) return true;
                int left = MillisecondsUntil(until);
                if (left <= 0) return false;
                Monitor.Wait(gate, left);
            }
        return true;
    }

    /// <summary>Hands one NV12 sample to the encoder at time on its clock; key asks for a key frame.</summary>
    public void Encode(IMFSample sample, long time, long duration, bool key)
    {
        nint s = sample.NativePointer;
        long until = Stopwatch.GetTimestamp() + 5 * Stopwatch.Frequency;
        while (true)
        {
            bool discontinuity;
            lock (gate)
            {
                // The first frame of a segment comes without asking ReadyWithin, so it waits here.
                while (fault is null && !ended && (wanted == 0 || draining))
                {
                    int left = MillisecondsUntil(until);
                    if (left <= 0) throw new TimeoutException("the video encoder took no frame in 5 s");
                    Monitor.Wait(gate, left);
                }
                if (fault is not null) throw new InvalidOperationException("the video encoder failed: " + fault.Message, fault);
                ObjectDisposedException.ThrowIf(ended, this);
                wanted--;
                discontinuity = afterDrain;
            }
            lock (calls)
            {
                // A drain that began after the request was counted voids it: the transform takes
                // nothing until the stream starts again.
                lock (gate) if (draining) continue;
                Native.Check(((delegate* unmanaged[Stdcall]<nint, long, int>)Fn(s, 36))(s, time), "IMFSample::SetSampleTime");
                Native.Check(((delegate* unmanaged[Stdcall]<nint, long, int>)Fn(s, 38))(s, duration), "IMFSample::SetSampleDuration");
                // Set on every frame, because the pooled samples come back with what was set on them.
                Native.Check(SetUInt32(s, Native.SampleExtension_Discontinuity, discontinuity ? 1u : 0u), "MFSampleExtension_Discontinuity");
                if (key) SetCodecValue(Native.CODECAPI_AVEncVideoForceKeyFrame, VT_UI4, 1);
                Native.Check(((delegate* unmanaged[Stdcall]<nint, uint, nint, uint, int>)Fn(transform, 24))(transform, inputId, s, 0), "IMFTransform::ProcessInput");
            }
            if (discontinuity) lock (gate) afterDrain = false;
            return;
        }
    }

    /// <summary>Pushes out what the encoder holds, then lets it go on with the next frames.</summary>
    public void Drain()
    {
        lock (gate)
        {
            if (ended || fault is not null || draining) return;
            draining = true;
            drained = false;
        }
        int hr;
        lock (calls) hr = Message(CommandDrain, inputId);
        lock (gate)
        {
            if (hr < 0)
            {
                // Refused: the transform goes on as it was, its requests still standing.
                draining = false;
                Monitor.PulseAll(gate);
                return;
            }
            long until = Stopwatch.GetTimestamp() + 2 * Stopwatch.Frequency;
            while (!drained && fault is null && !ended)
            {
                int left = MillisecondsUntil(until);
                if (left <= 0) break;
                Monitor.Wait(gate, left);
            }
            // Requests from before the drain are void; the first frame after it is marked.
            wanted = 0;
            draining = false;
            afterDrain = true;
            Monitor.PulseAll(gate);
            if (ended) return;
        }
        // After a drain the transform asks for nothing until the stream is started again.
        lock (calls) Message(StartOfStream, 0);
    }

    /// <summary>Waits for the transform's events and acts on them, until it is shut down.</summary>
    void Pump()
    {
        Native.CoInitializeEx(0, 0);
        while (true)
        {
            nint ev;
            int hr = ((delegate* unmanaged[Stdcall]<nint, uint, nint*, int>)Fn(events, 3))(events, 0, &ev);
            if (hr < 0)
            {
                // After Dispose the queue is shut down and that is the end; before it, a fault.
                lock (gate) if (!ended) Fail(new COMException("the video encoder's events stopped", hr));
                return;
            }
            try
            {
                uint type;
                int status;
                Native.Check(((delegate* unmanaged[Stdcall]<nint, uint*, int>)Fn(ev, 33))(ev, &type), "IMFMediaEvent::GetType");
                Native.Check(((delegate* unmanaged[Stdcall]<nint, int*, int>)Fn(ev, 35))(ev, &status), "IMFMediaEvent::GetStatus");
                if (status < 0 || type == MEError)
                    Fail(new COMException("the video encoder reported an error", status < 0 ? status : unchecked((int)0x80004005)));
                else if (type == NeedInput)
                    lock (gate) { wanted++; Monitor.PulseAll(gate); }
                else if (type == HaveOutput)
                    Output();
                else if (type == DrainComplete)
                    lock (gate) { drained = true; Monitor.PulseAll(gate); }
            }
            catch (Exception e) { Fail(e); }
            finally { Native.Release(ev); }
            lock (gate) if (ended) return;
        }
    }

    /// <summary>Takes one packet from the transform and hands it to its writer.</summary>
    void Output()
    {
        IMFSample? sample = null;
        try
        {
            var data = new OutputData { StreamId = outputId };
            if (!providesSamples)
            {
                sample = MediaFactory.MFCreateSample();
                using var buffer = MediaFactory.MFCreateMemoryBuffer((int)outputSize);
                sample.AddBuffer(buffer);
                data.Sample = sample.NativePointer;
            }
            int hr;
            uint status;
            lock (calls)
                hr = ((delegate* unmanaged[Stdcall]<nint, uint, uint, OutputData*, uint*, int>)Fn(transform, 25))(transform, 0, 1, &data, &status);
            if (data.Events != 0) Native.Release(data.Events);
            // A sample the transform made is ours to release.
            if (providesSamples && data.Sample != 0) sample = new IMFSample(data.Sample);
            if (hr == MF_E_TRANSFORM_STREAM_CHANGE) { Renegotiate(); return; }
            if (hr == MF_E_TRANSFORM_NEED_MORE_INPUT) return;
            Native.Check(hr, "IMFTransform::ProcessOutput");
            if (sample is not null) Deliver(sample);
        }
        finally { sample?.Dispose(); }
    }

    /// <summary>The encoder changed its output format: the type it offers now is taken.</summary>
    void Renegotiate()
    {
        nint type;
        lock (calls)
        {
            Native.Check(((delegate* unmanaged[Stdcall]<nint, uint, uint, nint*, int>)Fn(transform, 14))(transform, outputId, 0, &type), "IMFTransform::GetOutputAvailableType");
            try { Native.Check(((delegate* unmanaged[Stdcall]<nint, uint, nint, uint, int>)Fn(transform, 16))(transform, outputId, type, 0), "IMFTransform::SetOutputType"); }
            finally { Native.Release(type); }
        }
    }

    /// <summary>The packet goes to the writer whose span holds its time, made relative to that span.</summary>
    void Deliver(IMFSample sample)
    {
        nint s = sample.NativePointer;
        long time;
        Native.Check(((delegate* unmanaged[Stdcall]<nint, long*, int>)Fn(s, 35))(s, &time), "IMFSample::GetSampleTime");
        SegmentWriter? writer = null;
        long start = 0;
        lock (routes)
            for (int i = routes.Count - 1; i >= 0; i--)
            {
                if (routes[i].Start > time) continue;
                // A packet of a finished writer's span has nowhere to go.
                if (!routes[i].Detached) { writer = routes[i].Writer; start = routes[i].Start; }
                break;
            }
        if (writer is null) return;
        Native.Check(((delegate* unmanaged[Stdcall]<nint, long, int>)Fn(s, 36))(s, time - start), "IMFSample::SetSampleTime");
        writer.WriteEncoded(sample);
    }

    void Fail(Exception e)
    {
        lock (gate)
        {
            fault ??= e;
            Monitor.PulseAll(gate);
        }
    }

    public void Dispose()
    {
        lock (gate)
        {
            if (ended) return;
            ended = true;
            Monitor.PulseAll(gate);
        }
        if (transform != 0)
        {
            lock (calls)
            {
                Message(EndOfStream, inputId);
                Message(EndStreaming, 0);
            }
            // Shutting the transform down ends its event queue, which wakes the event thread;
            // without IMFShutdown an event of its own is queued to wake it.
            if (QueryInterface(transform, Native.IID_IMFShutdown, out var shutdown) >= 0)
            {
                ((delegate* unmanaged[Stdcall]<nint, int>)Fn(shutdown, 3))(shutdown);
                Native.Release(shutdown);
            }
            else if (events != 0)
            {
                Guid none = Guid.Empty;
                ((delegate* unmanaged[Stdcall]<nint, uint, Guid*, int, nint, int>)Fn(events, 6))(events, MEUnknown, &none, 0, 0);
            }
        }
        // A thread still inside the transform keeps it: it is left rather than released under it.
        if (pump is null || pump.Join(TimeSpan.FromSeconds(2))) Close();
        Route[] all;
        lock (routes) { all = [.. routes]; routes.Clear(); }
        foreach (var route in all)
            if (!route.Detached) route.Writer.EncoderGone();
    }

    /// <summary>Releases the transform and its interfaces and shuts the activation object down.</summary>
    void Close()
    {
        if (codec != 0) { Native.Release(codec); codec = 0; }
        if (events != 0) { Native.Release(events); events = 0; }
        if (transform != 0) { Native.Release(transform); transform = 0; }
        if (activate != 0)
        {
            ((delegate* unmanaged[Stdcall]<nint, int>)Fn(activate, 34))(activate); // IMFActivate::ShutdownObject
            Native.Release(activate);
            activate = 0;
        }
    }

    int Message(uint message, nuint param) =>
        ((delegate* unmanaged[Stdcall]<nint, uint, nuint, int>)Fn(transform, 23))(transform, message, param);

    /// <summary>Sets one ICodecAPI value; false when the encoder has no such setting or refuses it.</summary>
    bool SetCodecValue(Guid api, ushort type, uint value)
    {
        if (codec == 0) return false;
        var v = new Variant { Type = type, Value = value };
        return ((delegate* unmanaged[Stdcall]<nint, Guid*, Variant*, int>)Fn(codec, 9))(codec, &api, &v) >= 0;
    }

    static int MillisecondsUntil(long timestamp) =>
        (int)Math.Ceiling(Math.Max(0, timestamp - Stopwatch.GetTimestamp()) * 1000.0 / Stopwatch.Frequency);

    /// <summary>Entry index of the COM vtable: the object's first pointer-sized word points to the table.</summary>
    static nint Fn(nint obj, int index) => (*(nint**)obj)[index];

    static int QueryInterface(nint obj, Guid iid, out nint result)
    {
        nint r;
        int hr = ((delegate* unmanaged[Stdcall]<nint, Guid*, nint*, int>)Fn(obj, 0))(obj, &iid, &r);
        result = hr >= 0 ? r : 0;
        return hr;
    }

    static int Activate(nint activate, Guid iid, out nint result)
    {
        nint r;
        int hr = ((delegate* unmanaged[Stdcall]<nint, Guid*, nint*, int>)Fn(activate, 33))(activate, &iid, &r);
        result = hr >= 0 ? r : 0;
        return hr;
    }

    // IMFAttributes::GetUINT32 and SetUINT32.
    static int GetUInt32(nint attributes, Guid key, out uint value)
    {
        uint v;
        int hr = ((delegate* unmanaged[Stdcall]<nint, Guid*, uint*, int>)Fn(attributes, 7))(attributes, &key, &v);
        value = hr >= 0 ? v : 0;
        return hr;
    }

    static int SetUInt32(nint attributes, Guid key, uint value) =>
        ((delegate* unmanaged[Stdcall]<nint, Guid*, uint, int>)Fn(attributes, 21))(attributes, &key, value);

    /// <summary>MFT_OUTPUT_STREAM_INFO.</summary>
    [StructLayout(LayoutKind.Sequential)]
    struct OutputStreamInfo
    {
        public uint Flags, Size, Alignment;
    }

    /// <summary>MFT_OUTPUT_DATA_BUFFER, laid out as in C with the pointers naturally aligned.</summary>
    [StructLayout(LayoutKind.Sequential)]
    struct OutputData
    {
        public uint StreamId;
        public nint Sample;
        public uint Status;
        public nint Events;
    }

    /// <summary>
    /// VARIANT with the type tag first and the value at offset 8; 24 bytes covers the 64-bit layout.
    /// VT_UI4 reads all four bytes, VT_BOOL the low two (0xFFFF is VARIANT_TRUE).
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 24)]
    struct Variant
    {
        [FieldOffset(0)] public ushort Type;
        [FieldOffset(8)] public uint Value;
    }
}

internal static partial class Native
{
    public static readonly Guid MFT_CATEGORY_VIDEO_ENCODER = new("f79eac7d-e545-4387-bdee-d647d7bde42a");
    // FourCC 'H264'.
    public static readonly Guid VideoFormat_H264 = new("34363248-0000-0010-8000-00aa00389b71");
    public static readonly Guid MT_AVG_BITRATE = new("20332624-fb0d-4d9e-bd0d-cbf6786c102e");
    public static readonly Guid TRANSFORM_ASYNC = new("f81a699a-649a-497d-8c73-29f8fed6ad7a");
    public static readonly Guid TRANSFORM_ASYNC_UNLOCK = new("e5666d6b-3422-4eb6-a421-da7db1f8e207");
    public static readonly Guid SampleExtension_Discontinuity = new("9cdf01d9-a0f0-43ba-b077-eaa06cbd728a");
    public static readonly Guid IID_IMFTransform = new("bf94c121-5b05-4e6f-8000-ba598961414d");
    public static readonly Guid IID_IMFMediaEventGenerator = new("2cd0bd52-bcd5-4b89-b62c-eadc0c031e7d");
    public static readonly Guid IID_IMFShutdown = new("97ec2ea4-0e42-4937-97ac-9d6d328824e1");
    public static readonly Guid IID_ICodecAPI = new("901db4c7-31ce-41a2-85dc-8fa0bf41b8da");
    public static readonly Guid CODECAPI_AVLowLatencyMode = new("9c27891a-ed7a-40e1-88e8-b22727a024ee");
    public static readonly Guid CODECAPI_AVEncCommonRateControlMode = new("1c0608e9-370c-4710-8a58-cb6181c42423");
    public static readonly Guid CODECAPI_AVEncCommonMeanBitRate = new("f7222374-2144-4815-b550-a37f8e12ee52");
    public static readonly Guid CODECAPI_AVEncVideoForceKeyFrame = new("398c1b98-8353-475a-9ef2-8f265d260345");
}
