/*
 * Checks the sizing arithmetic against fixed tables: SegmentWriter.LevelByte from RMS,
 * SegmentWriter.Buckets from a duration in 100 ns units, Bitrate.For and VideoSize.Fit.
 */
namespace Replay.Recording.Tests;

public sealed class SizingTests
{
    // -50 dBFS and below is 0, full scale 255, one byte over fifty decibels.
    [Theory]
    [InlineData(0.0, 0)]
    [InlineData(-0.5, 0)]
    [InlineData(0.001, 0)]
    [InlineData(0.0031622776601683794, 0)]
    [InlineData(0.1, 153)]
    [InlineData(0.31622776601683794, 204)]
    [InlineData(1.0, 255)]
    [InlineData(4.0, 255)]
    public void LevelByteMapsRmsOntoFiftyDecibels(double rms, byte level) => Assert.Equal(level, SegmentWriter.LevelByte(rms));

    // One activity sample per started 100 ms.
    [Theory]
    [InlineData(0L, 0)]
    [InlineData(1L, 1)]
    [InlineData(1_000_000L, 1)]
    [InlineData(10_000_000L, 10)]
    [InlineData(10_000_001L, 11)]
    [InlineData(600_000_000L, 600)]
    public void BucketsCountEachStarted100ms(long durationHns, int buckets) => Assert.Equal(buckets, SegmentWriter.Buckets(durationHns));

    /// <summary>
    /// HEVC gets two thirds of the H.264 rate, 8,149,280 against 12,223,920 at 1080p60 high, and
    /// the codec name matches in any letter case. A zero size still gets 1,000,000, and 8K at 240
    /// fps ultra gets 150,000,000.
    /// </summary>
    [Theory]
    [InlineData(1920, 1080, 60, "high", "H264", 12_223_920)]
    [InlineData(1920, 1080, 60, "high", "hevc", 8_149_280)]
    [InlineData(1920, 1080, 30, "low", "HEVC", 2_688_260)]
    [InlineData(1280, 720, 30, "medium", "H264", 3_161_606)]
    [InlineData(2560, 1440, 60, "ultra", "H264", 30_990_777)]
    [InlineData(0, 0, 0, "low", "H264", 1_000_000)]
    [InlineData(7680, 4320, 240, "ultra", "H264", 150_000_000)]
    public void BitrateFollowsPixelsRateQualityAndCodec(int width, int height, int frameRate, string quality, string codec, int bitrate) =>
        Assert.Equal(bitrate, Bitrate.For(width, height, frameRate, quality, codec));

    /// <summary>
    /// Heights over maxHeight scale down with the aspect kept, and both sides end even. So
    /// 3840x2160 fitted to 1079 gives 1918x1078. A maxHeight of 0 only evens the size, and 0x0
    /// comes out 2x2.
    /// </summary>
    [Theory]
    [InlineData(1920, 1080, 720, 1280, 720)]
    [InlineData(1366, 768, 720, 1280, 720)]
    [InlineData(3840, 2160, 1079, 1918, 1078)]
    [InlineData(2560, 1080, 1080, 2560, 1080)]
    [InlineData(1919, 1079, 0, 1918, 1078)]
    [InlineData(0, 0, 0, 2, 2)]
    public void FitScalesDownToMaxHeightAndKeepsSizesEven(int width, int height, int maxHeight, int w, int h) =>
        Assert.Equal(new VideoSize(w, h), VideoSize.Fit(width, height, maxHeight));
}
