namespace Replay.Recording.Tests;

public sealed class InputActivityTests
{
    // Events three seconds back are read for a clip starting then: every 100 ms step averages the second
    // around it, so they show in the steps up to 450 ms after, and not in those from 500 ms on.
    [Theory]
    [InlineData("presses", 6, 0, 0, 0)]
    [InlineData("clicks", 0, 3, 0, 0)]
    [InlineData("wheel", 0, 0, 2, 0)]
    [InlineData("axes", 0, 0, 0, 0.5)]
    public void EventsAreReadBackAsIntensityAroundTheirTime(string kind, double keys, double clicks, double notches, double travel)
    {
        var input = new InputActivity();
        var start = Native.NowHns() - 30_000_000;
        switch (kind)
        {
            case "presses": input.Presses(4, 3000); input.Key(3000); input.Key(3000); break;
            case "clicks": input.Click(3, 3000); break;
            case "wheel": input.Wheel(-120, 3000); input.Wheel(120, 3000); break;
            case "axes": input.Axes(0.25, 3000); input.Axes(0.25, 3000); break;
        }

        var steps = input.Read(start, 8);

        var busy = InputActivity.Intensity(keys, clicks, notches, travel);
        Assert.InRange(busy, (byte)1, (byte)254);
        Assert.Equal(new byte[] { busy, busy, busy, busy, busy, 0, 0, 0 }, steps);
        Assert.InRange(input.LastHns, start, Native.NowHns());
    }

    // A step whose second reaches past now is averaged over the part seen so far.
    [Fact]
    public void TheNewestStepAveragesOnlyTheTimeObserved()
    {
        var input = new InputActivity();
        var start = Native.NowHns() - 2_000_000;
        input.Presses(3, 200);

        var step = input.Read(start, 1)[0];

        // 450 ms before the start plus the 200 ms since: three presses in 0.65 s, not in a full second.
        Assert.InRange(step, InputActivity.Intensity(3 / 0.9, 0, 0), InputActivity.Intensity(3 / 0.6, 0, 0));
    }

    // Keys, clicks and half-weighted notches share a curve full at twelve a second, stick travel one full
    // at twenty; either alone reaches the top, the two combine, and any input at all gives at least 1.
    [Theory]
    [InlineData(0, 0, 0, 0, 0)]
    [InlineData(12, 0, 0, 0, 255)]
    [InlineData(5, 4, 6, 0, 255)]
    [InlineData(0, 0, 0, 20, 255)]
    [InlineData(0, 0, 0, 0.0001, 1)]
    [InlineData(3, 0, 0, 0, 138)]
    [InlineData(0, 0, 2, 0, 69)]
    [InlineData(2.6055512754639896, 0, 0, 2, 191)]
    public void IntensityCombinesKeysAndTravel(double keys, double clicks, double notches, double travel, byte intensity) =>
        Assert.Equal(intensity, InputActivity.Intensity(keys, clicks, notches, travel));
}
