namespace Replay.Recording;

// A ring of the last 4096 timestamped trace lines, recorded only while On. Take() hands them back
// oldest first and empties the ring.
public static class FrameTrace
{
    private static readonly string[] lines = new string[4096];
    private static readonly object gate = new();
    private static int next;

    public static volatile bool On;

    // Every line leads with the local clock, in milliseconds.
    internal static void Note(string line)
    {
        if (!On) return;
        var now = System.Diagnostics.Stopwatch.GetTimestamp() * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
        lock (gate)
        {
            // When more than 4096 lines are noted, the oldest are overwritten.
            lines[next % lines.Length] = $"{now:F2} {line}";
            next++;
        }
    }

    public static string[] Take()
    {
        lock (gate)
        {
            var count = Math.Min(next, lines.Length);
            var taken = new string[count];
            // Example: with next 5000, the 4096 lines from 904 to 4999 come back in order.
            for (var i = 0; i < count; i++) taken[i] = lines[(next - count + i) % lines.Length];
            next = 0;
            return taken;
        }
    }
}
