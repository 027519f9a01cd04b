using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Replay.Recording;

/// One Windows audio endpoint captured directly, as stereo 48 kHz frames in either float32 or 16-bit integer samples.
internal sealed unsafe partial class AudioSource : IDisposable
{
    nint client, capture, wake;
    readonly bool asFloat;
    readonly AudioKind ai;
    float[] scratch = new float[4096];

    public string DeviceId { get; }

    AudioSource(AudioKind kind, nint client, bool asFloat, string deviceId)
    {
        ai = kind;
        this.client = client;
        this.asFloat = asFloat;
        DeviceId = deviceId;
    }

    /// <summary>
    /// Reads entry index of the COM vtable: the object's first pointer-sized word points to the
    /// table.
    /// </summary>
    static T Slot<T>(nint obj, int index) where T : unmanaged =>
    ((T*)*(nint*)obj)[index];

    /// <summary>
    /// Tag 3 is IEEE float and 1 is PCM; BlockAlign is 2 channels × bytes per sample, e.g. 8 for
    /// float32, and AvgBytesPerSec is 48000 × 8 = 384 000.
    /// </summary>
    static WaveFormat Format(bool asFloat) => new()
    {
        Tag = (ushort)(asFloat ? 3 : 1),
        Channels = 2,
        SamplesPerSec = 48000,
        BitsPerSample = (ushort)(asFloat ? 32 : 16),
        BlockAlign = (ushort)(2 * (asFloat ? 4 : 2)),
        AvgBytesPerSec = (uint)(48000 * 2 * (asFloat ? 4 : 2)),
    };

    /// <summary>The endpoint id the system reports now for dataFlow (0 = ERender, 1 = ECapture), or empty.</summary>
    public static string DefaultDeviceId(int flow)
    {
        var device = DefaultDevice(flow);
        // A zero device pointer yields an empty id rather than an exception.
        if (device == 0) return "";
        try { return IdOf(device); }
        finally { Marshal.Release(device); }
    }

    /// <summary>
    /// Shared-mode buffer of one second, so a late drain on the audio thread loses nothing.
    /// </summary>
    const long BufferHns = 10_000_000;
    /// <summary>AUDCLNT_S_BUFFER_EMPTY: GetBuffer found no packet.</summary>
    const int BufferEmpty = 0x08890001;

    /// <summary>
    /// The default endpoint for the system sound (the render device, read back as loopback) or the
    /// microphone (the capture device); null when there is none.
    /// </summary>
    public static AudioSource? OpenDevice(AudioKind kind)
    {
        var device = DefaultDevice(kind == AudioKind.Microphone ? 1 : 0);
        if (device == 0) return null;
        try
        {
            var id = IdOf(device);
            var iid = Native.IID_IAudioClient;
            nint client;
            // IMMDevice::Activate is slot 3: (iid, class context, activation params, out interface).
            Native.Check(((delegate* unmanaged[Stdcall]<nint, Guid*, uint, nint, nint*, int>)Slot<nint>(device, 3))(
                device, &iid, Native.CLSCTX_ALL, 0, &client), "IMMDevice.Activate");
            // The shared engine converts to float without loss, so devices are read as float.
            return new AudioSource(kind, client, true, id);
        }
        finally { Marshal.Release(device); }
    }

    /// <summary>
    /// The sound of one process and its children, through the process loopback virtual device;
    /// null without a process. Activation completes asynchronously, signalling CompletionHandler's
    /// event.
    /// </summary>
    public static AudioSource? OpenProcess(uint pid)
    {
        if (pid == 0) return null;
        StartCom();
        // AUDIOCLIENT_ACTIVATION_PARAMS: type 1 is process loopback, then the process id and mode 0,
        // which includes the target's process tree.
        uint* parameters = stackalloc uint[3] { 1, pid, 0 };
        // A PROPVARIANT of type VT_BLOB (65): the type in the first word, the blob's size at byte 8
        // and its pointer at byte 16.
        byte* variant = stackalloc byte[24];
        new Span<byte>(variant, 24).Clear();
        *(ushort*)variant = 65;
        *(uint*)(variant + 8) = 12;
        *(nint*)(variant + 16) = (nint)parameters;

        nint done = Native.CreateEvent(0, false, false, 0);
        nint handler = CompletionHandler.Create(done);
        nint operation = 0;
        bool completed = false;
        try
        {
            Native.Check(Native.ActivateAudioInterfaceAsync(Native.VIRTUAL_AUDIO_DEVICE_PROCESS_LOOPBACK,
                Native.IID_IAudioClient, (nint)variant, handler, out operation), "ActivateAudioInterfaceAsync");
            completed = Native.WaitForSingleObject(done, 10_000) == 0;
            if (!completed) throw new TimeoutException("the process loopback activation did not complete");
            int result;
            nint client = 0;
            // IActivateAudioInterfaceAsyncOperation::GetActivateResult is slot 3: (out hr, out interface).
            Native.Check(((delegate* unmanaged[Stdcall]<nint, int*, nint*, int>)Slot<nint>(operation, 3))(
                operation, &result, &client), "GetActivateResult");
            if (result < 0) Native.Release(client);
            Native.Check(result, "process loopback activation");
            // The virtual device takes plain 16-bit PCM in the format asked for.
            return new AudioSource(AudioKind.Process, client, false, "");
        }
        finally
        {
            Native.Release(operation);
            CompletionHandler.Release(handler);
            // An activation still running keeps the event, so its late signal can't reach a handle
            // reused since; one that never started (no operation) has nothing left to signal it.
            if (completed || operation == 0) Native.CloseHandle(done);
        }
    }

    /// <summary>
    /// Initialises the client in shared, event-driven mode at Format(asFloat) and starts it. The
    /// system sound and a process are loopback streams; devices are converted to the format by
    /// the audio engine. A failed start releases what it made.
    /// </summary>
    public void Start()
    {
        try
        {
            var format = Format(asFloat);
            uint flags = Native.AUDCLNT_STREAMFLAGS_EVENTCALLBACK;
            if (ai != AudioKind.Microphone) flags |= Native.AUDCLNT_STREAMFLAGS_LOOPBACK;
            if (ai != AudioKind.Process) flags |= Native.AUDCLNT_STREAMFLAGS_AUTOCONVERTPCM | Native.AUDCLNT_STREAMFLAGS_SRC_DEFAULT_QUALITY;
            // IAudioClient: Initialize is slot 3 (share mode 0 = shared, flags, buffer, periodicity
            // 0 in shared mode, format, session), Start 10, SetEventHandle 13, GetService 14.
            Native.Check(((delegate* unmanaged[Stdcall]<nint, int, uint, long, long, WaveFormat*, Guid*, int>)Slot<nint>(client, 3))(
                client, 0, flags, BufferHns, 0, &format, null), "IAudioClient.Initialize");
            wake = Native.CreateEvent(0, false, false, 0);
            Native.Check(((delegate* unmanaged[Stdcall]<nint, nint, int>)Slot<nint>(client, 13))(client, wake), "IAudioClient.SetEventHandle");
            var iid = Native.IID_IAudioCaptureClient;
            nint service;
            Native.Check(((delegate* unmanaged[Stdcall]<nint, Guid*, nint*, int>)Slot<nint>(client, 14))(client, &iid, &service), "IAudioClient.GetService");
            capture = service;
            Native.Check(((delegate* unmanaged[Stdcall]<nint, int>)Slot<nint>(client, 10))(client), "IAudioClient.Start");
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// Hands every packet waiting to take: its QPC time in 100 ns units, its interleaved stereo
    /// samples as float (16-bit ones scaled to ±1, silent packets as zeros) and its frame count.
    /// The sample array is reused, so take must copy what it keeps.
    /// </summary>
    public void Drain(Action<long, float[], int> take)
    {
        // IAudioCaptureClient: GetBuffer is slot 3, ReleaseBuffer 4, GetNextPacketSize 5.
        var getBuffer = (delegate* unmanaged[Stdcall]<nint, byte**, uint*, uint*, ulong*, ulong*, int>)Slot<nint>(capture, 3);
        var releaseBuffer = (delegate* unmanaged[Stdcall]<nint, uint, int>)Slot<nint>(capture, 4);
        var nextPacket = (delegate* unmanaged[Stdcall]<nint, uint*, int>)Slot<nint>(capture, 5);
        uint packet;
        Native.Check(nextPacket(capture, &packet), "IAudioCaptureClient.GetNextPacketSize");
        while (packet > 0)
        {
            byte* data;
            uint frames, flags;
            ulong position, qpc;
            int hr = getBuffer(capture, &data, &frames, &flags, &position, &qpc);
            Native.Check(hr, "IAudioCaptureClient.GetBuffer");
            if (hr == BufferEmpty) break;
            try
            {
                int count = (int)frames * 2;
                if (scratch.Length < count) scratch = new float[count];
                if ((flags & Native.AUDCLNT_BUFFERFLAGS_SILENT) != 0) Array.Clear(scratch, 0, count);
                else if (asFloat) new ReadOnlySpan<float>(data, count).CopyTo(scratch);
                else
                {
                    var pcm = (short*)data;
                    for (int i = 0; i < count; i++) scratch[i] = pcm[i] / 32768f;
                }
                // The QPC position is already in 100 ns units; where the device could not stamp
                // the packet, the time it is read stands in.
                long time = (flags & Native.AUDCLNT_BUFFERFLAGS_TIMESTAMP_ERROR) != 0 ? Native.NowHns() : (long)qpc;
                if (frames > 0) take(time, scratch, (int)frames);
            }
            finally { Native.Check(releaseBuffer(capture, frames), "IAudioCaptureClient.ReleaseBuffer"); }
            Native.Check(nextPacket(capture, &packet), "IAudioCaptureClient.GetNextPacketSize");
        }
    }

    public void Dispose()
    {
        // IAudioClient::Stop is slot 11; a client that never started just reports so.
        if (client != 0) ((delegate* unmanaged[Stdcall]<nint, int>)Slot<nint>(client, 11))(client);
        Native.Release(capture); capture = 0;
        Native.Release(client); client = 0;
        if (wake != 0) { Native.CloseHandle(wake); wake = 0; }
    }

    /// <summary>
    /// The default endpoint for dataFlow (0 = ERender, 1 = ECapture) in the console role, or 0 when
    /// there is none. The caller releases it.
    /// </summary>
    static nint DefaultDevice(int flow)
    {
        StartCom();
        if (Native.CoCreateInstance(Native.CLSID_MMDeviceEnumerator, 0, Native.CLSCTX_ALL, Native.IID_IMMDeviceEnumerator, out var enumerator) < 0)
            return 0;
        try
        {
            nint device = 0;
            // IMMDeviceEnumerator::GetDefaultAudioEndpoint is slot 4: (flow, role 0 = eConsole, out device).
            int hr = ((delegate* unmanaged[Stdcall]<nint, int, int, nint*, int>)Slot<nint>(enumerator, 4))(enumerator, flow, 0, &device);
            return hr < 0 ? 0 : device;
        }
        finally { Marshal.Release(enumerator); }
    }

    /// <summary>The endpoint id string of an IMMDevice.</summary>
    static string IdOf(nint device)
    {
        nint id;
        // IMMDevice::GetId is slot 5; the string is the caller's to free.
        Native.Check(((delegate* unmanaged[Stdcall]<nint, nint*, int>)Slot<nint>(device, 5))(device, &id), "IMMDevice.GetId");
        try { return Marshal.PtrToStringUni(id) ?? ""; }
        finally { Native.CoTaskMemFree(id); }
    }

    static void StartCom()
    {
        // The flag is per thread because COM initialisation is per thread; the return value is not
        // checked.
        if (!comStarted) { comStarted = true; Native.CoInitializeEx(0, 0); } // COINIT_MULTITHREADED
    }
    [ThreadStatic] static bool comStarted;

    static partial class CompletionHandler
    {
        static readonly nint Table = MakeTable();

        public static nint Create(nint done)
        {
            // Three pointer slots: vtable, reference count starting at 1, and the event signalled
            // on completion.
            var slots = (nint*)NativeMemory.Alloc(3 * 8u);
            slots[0] = Table;
            slots[1] = 1;
            slots[2] = done;
            return (nint)slots;
        }

        [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
        static unsafe int QueryInterface(nint self, Guid* iid, nint* result)
        {
            if (*iid == Native.IID_IUnknown || *iid == Native.IID_IActivateAudioInterfaceCompletionHandler || *iid == Native.IID_IAgileObject)
            {
                AddRef(self);
                *result = self;
                return 0;
            }
            *result = 0;
            // 0x80004002 is E_NOINTERFACE, with the out pointer cleared as COM requires.
            return unchecked((int)0x80004002);
        }

        [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
        static uint AddRefExport(nint self) => AddRef(self);

        [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
        static uint ReleaseExport(nint self) => Release(self);

        /// <summary>
        /// IUnknown's QueryInterface, AddRef and Release, then ActivateCompleted: the one table
        /// every handler points to, kept for the life of the process.
        /// </summary>
        static nint MakeTable()
        {
            var table = (nint*)NativeMemory.Alloc(4 * 8u);
            table[0] = (nint)(delegate* unmanaged[Stdcall]<nint, Guid*, nint*, int>)&QueryInterface;
            table[1] = (nint)(delegate* unmanaged[Stdcall]<nint, uint>)&AddRefExport;
            table[2] = (nint)(delegate* unmanaged[Stdcall]<nint, uint>)&ReleaseExport;
            table[3] = (nint)(delegate* unmanaged[Stdcall]<nint, nint, int>)&ActivateCompleted;
            return (nint)table;
        }

        static uint AddRef(nint self) => (uint)Interlocked.Increment(ref *(long*)((nint*)self + 1));

        /// <summary>Drops one reference; the last frees the object (the event stays the creator's).</summary>
        public static uint Release(nint self)
        {
            var left = (uint)Interlocked.Decrement(ref *(long*)((nint*)self + 1));
            if (left == 0) NativeMemory.Free((void*)self);
            return left;
        }

        [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
        static unsafe int ActivateCompleted(nint self, nint operation)
        {
            // Slot 2 holds the event handle given to Create; completion only signals it.
            Native.SetEvent(*((nint*)self + 2));
            return 0;
        }
    }

    /// <summary>
    /// Pack 2 matches the packed native WAVEFORMATEX layout, 18 bytes with Size last.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    struct WaveFormat
    {
        public ushort Tag, Channels;
        public uint SamplesPerSec, AvgBytesPerSec;
        public ushort BlockAlign, BitsPerSample, Size;
    }
}
