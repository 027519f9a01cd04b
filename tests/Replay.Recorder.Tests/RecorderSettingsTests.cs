
/*
 * Checks how RecorderSettings reads settings.json: defaults for a missing, broken or empty file;
 * clamping of numbers into range; frame rates snapped down; and the parsing of consent, codec and
 * quality. ReadCached returns the same instance while the file is unchanged, picks up a rewrite,
 * and keeps the last good settings when a rewrite fails to parse.
 */
namespace Replay.Recorder.Tests;

public class RecorderSettingsTests
{
    private static string Write(string json, string? path = null)
    {
        // Without a path, each call gets a file in a new temp folder, so tests do not share files.
        path ??= Path.Combine(Directory.CreateTempSubdirectory("replay-settings").FullName, "settings.json");
        File.WriteAllText(path, json);
        return path;
    }

    [Fact]
    public void MissingOrBrokenFilesGiveTheDefaults()
    {
        var missing = Path.Combine(Directory.CreateTempSubdirectory("replay-settings").FullName, "settings.json");
        Assert.Equal(RecorderSettings.Default, RecorderSettings.ReadCached(missing));
        Assert.Equal(RecorderSettings.Default, RecorderSettings.Read(Write("{ not json")));
        var d = RecorderSettings.Read(Write("{}"));
        // The defaults are disabled, a 120-minute window, 20 GiB (20L << 30 = 21,474,836,480
        // bytes), HEVC, 30 fps, high quality, 30 seconds, and no consent.
        Assert.Equal((false, 120.0, 20L << 30, "HEVC", 30, "high", 30, false),
            (d.Enabled, d.Window.TotalMinutes, d.MaxBytes, d.Codec, d.FrameRate, d.Quality, d.LastSeconds, d.Consented));
    }

    [Theory]
    [InlineData("windowMinutes", 3, 5)]
    [InlineData("windowMinutes", 5000, 1440)]
    [InlineData("lastSeconds", 1, 5)]
    [InlineData("lastSeconds", 900, 600)]
    [InlineData("maxHeight", -1, 0)]
    [InlineData("maxHeight", 9999, 4320)]
    [InlineData("maxGB", -4, 0)]
    [InlineData("maxGB", 300, 300)]
    public void NumbersAreHeldInRange(string name, int value, int expected)
    {
        // For example, this writes {"windowMinutes":3}, which reads back as 5. Limits shown:
        // window 5–1440 minutes, lastSeconds 5–600, maxHeight 0–4320, maxGB at least 0.
        var s = RecorderSettings.Read(Write($"{{\"{name}\":{value}}}"));
        // maxGB is compared in whole GiB by shifting MaxBytes right by 30.
        long actual = name switch
        {
            "windowMinutes" => (long)s.Window.TotalMinutes,
            "lastSeconds" => s.LastSeconds,
            "maxHeight" => s.MaxHeight,
            _ => s.MaxBytes >> 30,
        };
        Assert.Equal(expected, actual);
    }

    /// <summary>
    /// The rate drops to the highest of 120, 90, 60 and 30 not above it, so 100 gives 90 and 75
    /// gives 60. Anything under 60, including 0 and negatives, gives 30.
    /// </summary>
    [Theory]
    [InlineData(144, 120)]
    [InlineData(120, 120)]
    [InlineData(100, 90)]
    [InlineData(75, 60)]
    [InlineData(59, 30)]
    [InlineData(0, 30)]
    [InlineData(-60, 30)]
    public void FrameRatesSnapDown(int fps, int expected) =>
        Assert.Equal(expected, RecorderSettings.Read(Write($"{{\"fps\":{fps}}}")).FrameRate);

    /// <summary>
    /// Consent counts only as an object whose version is the number 1. "h264" is upper-cased, while
    /// unknown "av1" falls back to HEVC. Quality is lower-cased, and a non-string quality gives
    /// high.
    /// </summary>
    [Theory]
    [InlineData("{\"consent\":{\"version\":1},\"codec\":\"h264\",\"quality\":\"ultra\"}", true, "H264", "ultra")]
    [InlineData("{\"consent\":{\"version\":0},\"codec\":\"H264\",\"quality\":\"High\"}", false, "H264", "high")]
    [InlineData("{\"consent\":true,\"codec\":\"av1\",\"quality\":3}", false, "HEVC", "high")]
    [InlineData("{\"consent\":{\"version\":\"2\"}}", false, "HEVC", "high")]
    public void ConsentCodecAndQuality(string json, bool consented, string codec, string quality)
    {
        var s = RecorderSettings.Read(Write(json));
        Assert.Equal((consented, codec, quality), (s.Consented, s.Codec, s.Quality));
    }

    [Fact]
    public void CachedReadSeesARewriteAndKeepsTheLastGoodOne()
    {
        var path = Write("{\"enabled\":true,\"fps\":60}");
        var first = RecorderSettings.ReadCached(path);
        Assert.True(first.Enabled);
        // An unchanged file returns the very same object.
        Assert.Same(first, RecorderSettings.ReadCached(path));

        // The rewrite must be seen, and the bufferDir value comes back with its surrounding spaces
        // trimmed.
        Write("{\"enabled\":false,\"fps\":120,\"bufferDir\":\"  D:\\\\Buffer  \"}", path);
        var second = RecorderSettings.ReadCached(path);
        Assert.Equal((false, 120, "D:\\Buffer"), (second.Enabled, second.FrameRate, second.BufferDir));

        // Half written: the last good settings stand.
        Write("{\"enabled\":tr", path);
        // Unparsable content returns the previous instance, not the defaults.
        Assert.Same(second, RecorderSettings.ReadCached(path));
    }
}
