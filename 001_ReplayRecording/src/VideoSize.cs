namespace Replay.Recording;

/// The encoded frame size: the content's, scaled down in proportion when taller than maxHeight, and always even.
public readonly record struct VideoSize(int Width, int Height)
{
    public static VideoSize Fit(int width, int height, int maxHeight)
    {
        double w = Math.Max(2, width), h = Math.Max(2, height);
        if (maxHeight > 0 && h > maxHeight) { w = w * maxHeight / h; h = maxHeight; }
        // Rounds down to an even value, at least 2, e.g. 1279.6 becomes 1278.
        static int Even(double v) => Math.Max(2, (int)Math.Floor(v / 2) * 2);
        return new VideoSize(Even(w), Even(h));
    }
}
