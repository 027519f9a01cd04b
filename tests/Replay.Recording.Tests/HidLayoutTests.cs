using System.Buffers.Binary;

namespace Replay.Recording.Tests;

public sealed class HidLayoutTests
{
    // One HIDP_BUTTON_CAPS or HIDP_VALUE_CAPS (72 bytes): UsagePage @0, ReportID @2, IsRange @12,
    // BitSize @18, LogicalMin/Max @40/44, Usage(Min) @56, DataIndex(Min) @68, DataIndexMax @70.
    private static byte[] Cap(int page, byte report, int usage, int index, int lastIndex = -1, int lo = 0, int hi = 0, int bits = 1)
    {
        var c = new byte[72];
        BinaryPrimitives.WriteUInt16LittleEndian(c, (ushort)page);
        c[2] = report;
        c[12] = lastIndex >= 0 ? (byte)1 : (byte)0;
        BinaryPrimitives.WriteUInt16LittleEndian(c.AsSpan(18), (ushort)bits);
        BinaryPrimitives.WriteInt32LittleEndian(c.AsSpan(40), lo);
        BinaryPrimitives.WriteInt32LittleEndian(c.AsSpan(44), hi);
        BinaryPrimitives.WriteUInt16LittleEndian(c.AsSpan(56), (ushort)usage);
        if (lastIndex >= 0) BinaryPrimitives.WriteUInt16LittleEndian(c.AsSpan(58), (ushort)(usage + lastIndex - index));
        BinaryPrimitives.WriteUInt16LittleEndian(c.AsSpan(68), (ushort)index);
        BinaryPrimitives.WriteUInt16LittleEndian(c.AsSpan(70), (ushort)Math.Max(index, lastIndex));
        return c;
    }

    // HidP_GetData's HIDP_DATA list: data index @0, raw value @4, eight bytes each; a button listed is down.
    private static byte[] Report(params (int Index, uint Raw)[] data)
    {
        var bytes = new byte[data.Length * 8];
        for (var i = 0; i < data.Length; i++)
        {
            BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(i * 8), (ushort)data[i].Index);
            BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(i * 8 + 4), data[i].Raw);
        }
        return bytes;
    }

    private static void Apply(HidLayout layout, byte report, params (int, uint)[] data) => layout.Apply(report, Report(data), data.Length);

    // A pad: buttons 1-6 on indices 0-5 and a consumer button (skipped); X 0..255 on 8 bits, Y signed 16-bit,
    // a hat 0..7, a vendor value (skipped), an accelerator with no logical range on 10 bits,
    // and a range of usages 47-48 of which only the second (X again) is an axis.
    private static HidLayout Pad(byte report = 0) => HidLayout.From(
        [.. Cap(9, report, 1, 0, 5), .. Cap(12, report, 0xCD, 6)],
        [.. Cap(1, report, 48, 8, bits: 8, hi: 255), .. Cap(1, report, 49, 9, bits: 16, lo: -32768, hi: 32767),
         .. Cap(1, report, 57, 10, bits: 4, hi: 7), .. Cap(0xFF00, report, 1, 11, bits: 8, hi: 255),
         .. Cap(2, report, 196, 12, bits: 10), .. Cap(1, report, 47, 13, 14, bits: 8, hi: 255)])!;

    [Fact]
    public void CapsAreDecodedIntoTheCountersSlots()
    {
        var layout = Pad();

        Assert.Equal(6, layout.Counter.Buttons.Length);
        Assert.Single(layout.Counter.Switches);
        Assert.Equal(4, layout.Counter.Axes.Length);
        Assert.False(layout.UsesReportIds);
        Assert.True(Pad(3).UsesReportIds);
        Assert.Null(HidLayout.From(Cap(12, 0, 0xCD, 0), Cap(0xFF00, 0, 1, 1, bits: 8, hi: 255)));
    }

    [Theory]
    [InlineData(0u, 0u, 0u, 0.0, 32768 / 65535.0, 1)]
    [InlineData(255u, 0x8000u, 7u, 1.0, 0.0, 8)]
    [InlineData(128u, 0xFFFFu, 8u, 128 / 255.0, 32767 / 65535.0, 0)]
    [InlineData(300u, 0x7FFFu, 15u, 1.0, 1.0, 0)]
    public void ReportsSetButtonsAxesAndTheHat(uint x, uint y, uint hat, double xs, double ys, int position)
    {
        var layout = Pad();
        Apply(layout, 0, (1, 1), (4, 1), (6, 1), (8, x), (9, y), (10, hat), (11, 200), (12, 512), (13, 51), (14, 204), (99, 1));

        var pad = layout.Counter;
        Assert.Equal(new[] { false, true, false, false, true, false }, pad.Buttons);
        Assert.Equal(position, pad.Switches[0]);
        Assert.Equal(new[] { xs, ys, 512 / 1023.0, 0.8 }, pad.Axes, new Tolerance());
        // The next report lists the buttons now down; the others are up again.
        Apply(layout, 0, (5, 1));
        Assert.Equal(new[] { false, false, false, false, false, true }, pad.Buttons);
    }

    [Fact]
    public void WithReportIdsAReportReleasesOnlyItsOwnButtons()
    {
        var layout = HidLayout.From([.. Cap(9, 1, 1, 0, 1), .. Cap(9, 2, 3, 2, 3)], [])!;

        Apply(layout, 1, (0, 1));
        Apply(layout, 2, (3, 1));
        Apply(layout, 1, (1, 1));

        Assert.Equal(new[] { false, true, false, true }, layout.Counter.Buttons);
    }

    // The counter as the recorder drives it: after each report, Take() gives the presses and the travel.
    [Fact]
    public void PressesAndTravelAreCountedBetweenReports()
    {
        var layout = Pad();
        var moves = new List<(int, double)>();
        void Step(params (int, uint)[] data) { Apply(layout, 0, data); moves.Add(layout.Counter.Take()); }

        Step((0, 1), (8, 100), (10, 8));             // resting state: nothing counted
        Step((0, 1), (1, 1), (8, 100), (10, 2));     // button 2 down, hat pushed
        Step((0, 1), (1, 1), (8, 151), (10, 2));     // held; X moves 0.2
        Step((8, 153), (10, 8));                     // released, hat centred, X drifts 0.008
        Step((8, 157), (10, 3));                     // drift reaches 0.02 against the last count; hat pushed
        Step((0, 1), (2, 1), (8, 157), (10, 4));     // two buttons down, hat moved on

        Assert.Equal(new[] { 0, 2, 0, 0, 1, 3 }, moves.Select(m => m.Item1));
        Assert.Equal(new[] { 0, 0, 51 / 255.0, 0, 6 / 255.0, 0 }, moves.Select(m => m.Item2).ToArray(), new Tolerance());
    }

    private sealed class Tolerance : IEqualityComparer<double>
    {
        public bool Equals(double a, double b) => Math.Abs(a - b) < 1e-9;
        public int GetHashCode(double d) => 0;
    }
}
