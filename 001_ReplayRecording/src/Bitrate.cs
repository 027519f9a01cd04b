using System.Text.Json.Serialization;

namespace Replay.Recording;

/// Target video bitrate, from the clip's pixel count, frame rate, quality setting and the codec's compression efficiency.
public static class Bitrate
{
    public static int For(int width, int height, int frameRate, string quality, string codec)
    {
        // Dimensions are floored at 2 so a zero size still gives a positive pixel count.
        var megapixels = (double)Math.Max(2, width) * Math.Max(2, height) / 1_000_000;
        var factor = quality switch { "low" => 0.5, "medium" => 0.75, "ultra" => 1.6, _ => 1.0 };
        var codecFactor = string.Equals(codec, "HEVC", StringComparison.OrdinalIgnoreCase) ? 1.0 : 1.5;
        // E.g. 1920×1080 at 60 fps, default quality, non-HEVC: 3 000 000 × 2.07^0.8 × 2^0.6 × 1.5
        // ≈ 12 Mbps, then kept within 1–150 Mbps.
        return (int)Math.Round(Math.Clamp(3_000_000 * Math.Pow(megapixels, 0.8) * Math.Pow(Math.Max(1, frameRate) / 30.0, 0.6) * factor * codecFactor, 1_000_000, 150_000_000));
    }
}
