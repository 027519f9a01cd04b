using System.Buffers;
using System.Buffers.Binary;

namespace Replay.Recording;

// The HidP-parsed layout of a HID device: every input report usage, decoded
// from raw HIDP_BUTTON_CAPS / HIDP_VALUE_CAPS arrays. The sizes of those
// structs are ABI (HidP.h, 72 bytes each): a data index is a USHORT at
// offset 68, the logical range a LONG at 40/44, the range/not-range bit 12.
public sealed class HidLayout
{
    /// <summary>
    /// Every array is indexed by HID data index, so an index with no usable usage keeps kind 0 and
    /// is skipped during decoding.
    /// </summary>
    private readonly byte[] kind;              // 0 none, 1 button, 2 axis, 3 switch
    private readonly int[] slot;               // destination slot in the counter
    private readonly byte[] report;            // the report this usage rides
    private readonly int[] min, max;           // logical range, for normals and switches
    private readonly byte[] bits;              // wire width, for sign extension
    public ControllerCounter Counter { get; }
    /// <summary>
    /// Set when any counted cap carries a nonzero report ID (byte 2 of the cap).
    /// </summary>
    public bool UsesReportIds { get; }         // StateOffset 0 vs 1

    private HidLayout(int indices, int buttons, int axes, int hats, bool ids)
    {
        kind = new byte[indices];
        slot = new int[indices];
        report = new byte[indices];
        min = new int[indices]; max = new int[indices]; bits = new byte[indices];
        Counter = new(buttons, hats, axes);
        UsesReportIds = ids;
    }

    // Each span holds the caps back to back, 72 bytes per cap.
    public static HidLayout? From(ReadOnlySpan<byte> buttonCaps, ReadOnlySpan<byte> valueCaps)
    {
        // Two passes — measure, then fill — rather than growable lists.
        int indices = 0, buttons = 0, axes = 0, hats = 0; bool ids = false;
        // Pass 0 only counts the highest data index and the usages of each kind. Pass 1 allocates
        // with those counts and assigns slots in the same order, so the slot numbers always fit
        // the counter.
        for (int pass = 0; pass < 2; pass++)
        {
            var layout = pass == 1 ? new HidLayout(indices, buttons, axes, hats, ids) : null;
            int b = 0, a = 0, h = 0;
            for (int at = 0; at + 72 <= buttonCaps.Length; at += 72)
            {
                var c = buttonCaps[at..(at + 72)];
                // Only the Button page is kept; buttons on other pages get no slot.
                if (U16(c, 0) != 9) continue;              // UsagePage Button
                var (first, last) = DataIndices(c);
                for (int di = first; di <= last; di++)
                {
                    if (layout is null)
                    { indices = Math.Max(indices, di + 1); buttons++; ids |= c[2] != 0; }
                    else layout.Set(di, 1, b++, c[2], 0, 0, 0);
                }
            }
            for (int at = 0; at + 72 <= valueCaps.Length; at += 72)
            {
                var c = valueCaps[at..(at + 72)];
                int page = U16(c, 0);
                var (first, last) = DataIndices(c);
                int firstUsage = U16(c, 56);
                for (int di = first; di <= last; di++)
                {
                    // IsRange: every usage is its own decoded field; otherwise
                    // the report count decides.
                    int usage = c[12] != 0 ? firstUsage + (di - first) : firstUsage;
                    // Axes are Generic Desktop 48..56 (X through Wheel) and Simulation 196/197
                    // (Accelerator, Brake). A switch is Generic Desktop 57, the hat switch.
                    // Anything else is dropped.
                    byte what = page == 1 && usage is >= 48 and <= 56 ? (byte)2
                        : page == 2 && usage is 196 or 197 ? (byte)2
                        : page == 1 && usage == 57 ? (byte)3 : (byte)0;
                    if (what == 0) continue;
                    if (layout is null)
                    { indices = Math.Max(indices, di + 1); if (what == 2) axes++; else hats++; ids |= c[2] != 0; }
                    else layout.Set(di, what, what == 2 ? a++ : h++, c[2],
                        I32(c, 40), I32(c, 44), BinaryPrimitives.ReadUInt16LittleEndian(c[18..]));
                }
            }
            if (layout is not null) return layout;
            // If pass 0 found nothing usable, return null instead of a layout with no slots.
            if (buttons + axes + hats == 0) return null;
        }
        return null;
    }

    private void Set(int di, byte what, int at, byte reportId, int lo, int hi, int bitSize)
    {
        kind[di] = what; slot[di] = at; report[di] = reportId;
        // Bit size is clamped to 0..32 because Value and Normal shift by it.
        min[di] = lo; max[di] = hi; bits[di] = (byte)Math.Clamp(bitSize, 0, 32);
    }

    private static (int First, int Last) DataIndices(ReadOnlySpan<byte> cap) =>
        cap[12] == 0 ? (U16(cap, 68), U16(cap, 68)) : (U16(cap, 68), U16(cap, 70));

    private static int U16(ReadOnlySpan<byte> s, int at) => BinaryPrimitives.ReadUInt16LittleEndian(s[at..]);
    private static int I32(ReadOnlySpan<byte> s, int at) => BinaryPrimitives.ReadInt32LittleEndian(s[at..]);

    // One input report, decoded. Each entry is 8 bytes: the data index, then the
    // raw value at offset 4.
    public void Apply(byte reportId, ReadOnlySpan<byte> data, int count)
    {
        var d = Counter;
        for (int i = 0; i < kind.Length; i++)
            if (kind[i] == 1 && (!UsesReportIds || report[i] == reportId)) d.Buttons[slot[i]] = false;
        for (int i = 0; i < count && (i + 1) * 8 <= data.Length; i++)
        {
            int di = U16(data, i * 8);
            // Indices beyond the layout are ignored instead of throwing.
            if (di >= kind.Length) continue;
            uint raw = BinaryPrimitives.ReadUInt32LittleEndian(data[(i * 8 + 4)..]);
            switch (kind[di])
            {
                case 1: d.Buttons[slot[di]] = true; break;
                case 2: d.Axes[slot[di]] = Normal(di, raw); break;
                case 3:
                {
                    long value = Value(di, raw);
                    // Out-of-range hat values mean centred and give 0. In-range values are stored
                    // 1-based. With a range of 0..7, a value of 3 gives 4 and a value of 8 gives
                    // 0.
                    d.Switches[slot[di]] = value < min[di] || value > max[di] ? 0 : (int)(value - min[di]) + 1;
                    break;
                }
            }
        }
    }

    // Report values are raw wire bits; a signed logical range with a set top
    // bit means negative, and a 32-bit signed field is read as an int.
    private long Value(int di, uint raw)
    {
        int b = bits[di];
        // Sign-extend only when the logical range allows negatives. For example, an 8-bit field
        // with raw 0xFF reads as -1.
        if (min[di] < 0 && b is > 0 and < 32 && (raw & (1u << (b - 1))) != 0)
            return raw - (1L << b);
        return min[di] < 0 && b == 32 ? (int)raw : raw;
    }

    // The caps' own logical range normalises to 0..1; when the caps give no
    // usable range, the full width of the field is used instead.
    private double Normal(int di, uint raw)
    {
        long lo = min[di], hi = max[di];
        // With no usable range the field counts as unsigned over its full width. For example, 8
        // bits gives 0..255, so raw 128 maps to about 0.50.
        if (hi <= lo) { lo = 0; int b = bits[di]; hi = b is > 0 and < 32 ? (1L << bits[di]) - 1 : uint.MaxValue; }
        // With a range of -32768..32767, raw 0 maps to about 0.5. Results are clamped so
        // out-of-range values stay within 0..1.
        return Math.Clamp((double)(Value(di, raw) - lo) / (hi - lo), 0d, 1d);
    }
}
