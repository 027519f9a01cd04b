using System.Runtime.InteropServices;

namespace Replay.Recording;

/// Which codecs this machine has a hardware video decoder for — asked of Media Foundation rather
/// than read off the hardware encoder probe, which only proves an encoder exists. Enumerated decoders are released.
public static unsafe class Decoders
{
    public static bool Hevc => hevc.Value;

    static readonly Lazy<bool> hevc = new(() => Has(Native.VideoFormat_HEVC));

    static bool Has(Guid subtype)
    {
        try
        {
            Guid* input = stackalloc Guid[2];
            input[0] = Native.MediaType_Video;
            input[1] = subtype;
            // 0x57 enumerates local hardware decoders, sync or async, sorted; a failing HRESULT
            // reports no decoder.
            if (Native.MFTEnumEx(Native.MFT_CATEGORY_VIDEO_DECODER, 0x57u /* SYNCMFT | ASYNCMFT | HARDWARE | LOCALMFT | SORTANDFILTER */, (nint)input, 0, out var list, out var count) < 0) return false;
            // Each returned activation object is released and the array freed, so only the count
            // is kept; 8 bytes is the pointer size on 64-bit.
            for (ulong i = 0; i < count; i++) Native.Release(Marshal.ReadIntPtr(list, (int)i * 8));
            Native.CoTaskMemFree(list);
            return count > 0;
        }
        catch (Exception) { return false; }
    }
}
