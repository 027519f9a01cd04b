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
