using System.Runtime.CompilerServices;

namespace Replay.Recording;

// Keyboard, mouse and controller activity, counted into a ring of 10 ms buckets
// covering three minutes, and read back for a clip as a 0..255 intensity per
// 100 ms step.
public sealed class InputActivity
{
    private const long TenThousandsPerMs = 10_000;
    private const long BucketHns = 100_000;
    private const long Size = 18_000;
    private const long FrameHns = 1_000_000;
    private const long CoverageBeforeHns = 4_500_000;
    private const long CoverageAfterHns = 5_500_000;

    private long last;              // newest event time, in 100 ns units
    // One mark per 10 ms bucket, keyed by it: a stamp that has lapped the ring
    // is for another bucket, so the reading code can never count it twice.
    private readonly long[] stamp = new long[18000];
    private readonly int[] keys = new int[18000];        // 3 minutes of 10 ms buckets
    private readonly int[] clicks = new int[18000];
    private readonly int[] wheel = new int[18000];       // wheel delta, counted up
    private readonly int[] axes = new int[18000];        // travel, in thousandths

    // The one instance the input hooks feed, shared by every recorder not given its own.
    public static InputActivity Default { get; } = new();

    public InputActivity() => Array.Fill(stamp, -1);

    // Each call adds its events to the bucket lagMs before now.
    public void Key(int lagMs) => keys[At(lagMs)]++;
    public void Presses(int n, int lagMs) => keys[At(lagMs)] += n;
    public void Click(int n, int lagMs) => clicks[At(lagMs)] += n;
    public void Wheel(int delta, int lagMs) => wheel[At(lagMs)] += Math.Abs(delta);
    // Stick and trigger travel.
    public void Axes(double travel, int lagMs) =>
        axes[At(lagMs)] += (int)Math.Round(travel * 1000);

    // The newest stamp the hooks have recorded — what the idle watcher asks for.
    public long LastHns => Volatile.Read(ref last);

    private int At(int lagMs)
    {
        // The lag moves the event back in time. A 30 ms lag is 300,000 units of 100 ns.
        long t = Native.NowHns() - lagMs * TenThousandsPerMs;
        // This check-then-write is not atomic, so a racing writer can leave an older time. It only
        // ever moves forward from this thread's view.
        if (t > Volatile.Read(ref last))
            Volatile.Write(ref last, t);
        long bucket = t / BucketHns;
        // Bucket 18,000 lands on slot 0 again, so a slot is reused every three minutes.
        int at = (int)(bucket % Size);
        // A slot stamped with another bucket holds stale counts: clear them and
        // claim the slot. A writer interleaving here can lose one event.
        if (Interlocked.Read(ref stamp[at]) != bucket)
        {
            keys[at] = clicks[at] = wheel[at] = axes[at] = 0;
            Volatile.Write(ref stamp[at], bucket);
        }
        return at;
    }

    // One intensity per 100 ms step from startHns, each averaged over the input
    // from 450 ms before to 550 ms after that instant. Buckets after now are not
    // counted, and the average covers only the time observed so far.
    public byte[] Read(long startHns, int count)
    {
        var result = new byte[Math.Max(0, count)];
        if (count <= 0) return result;

        // Running sums over the covered buckets, so each step is a difference.
        long now = Native.NowHns() / BucketHns;
        long baseBucket = (startHns - CoverageBeforeHns) / BucketHns;
        // The buckets needed by the window, measured from baseBucket. Each prefix array has one
        // extra entry so that index i+1 holds the sum of buckets 0..i.
        int lastBucket = (int)((startHns + count * FrameHns + CoverageAfterHns) / BucketHns - baseBucket);
        long[] posted = new long[lastBucket + 1], buttons = new long[lastBucket + 1],
            notches = new long[lastBucket + 1], motion = new long[lastBucket + 1];
        for (int i = 0; i < lastBucket; i++)
        {
            long bucket = baseBucket + i;
            // Bucket numbers can be negative when the window starts near time zero, so the
            // remainder is folded into 0..Size-1.
            int k = (int)(((bucket % Size) + Size) % Size);
            long keys = 0, clicks = 0, ticks = 0, move = 0;
            // A slot counts only while its stamp is this bucket; the stamp is
            // checked again after the read, which guards against a writer
            // reclaiming the slot midway.
            if (bucket <= now && Interlocked.Read(ref stamp[k]) == bucket)
            {
                keys = this.keys[k]; clicks = this.clicks[k];
                ticks = wheel[k]; move = axes[k];
                if (Interlocked.Read(ref stamp[k]) != bucket) keys = clicks = ticks = move = 0;
            }
            // Prefix sums let any span be computed as one subtraction, for example posted[to] -
            // posted[from].
            posted[i + 1] = posted[i] + keys;
            buttons[i + 1] = buttons[i] + clicks;
            notches[i + 1] = notches[i] + ticks;
            motion[i + 1] = motion[i] + move;
        }

        for (int frame = 0; frame < count; frame++)
        {
            long instant = startHns + frame * FrameHns;
            int from = (int)((instant - CoverageBeforeHns) / BucketHns - baseBucket);
            int to = (int)Math.Clamp((instant + CoverageAfterHns) / BucketHns - baseBucket,
                from + 1, lastBucket);
            // The end of the average is clamped to the newest bucket, so a step that reaches into
            // the future is averaged only over the time already seen.
            int observed = (int)Math.Clamp(now + 1 - baseBucket, from + 1, to);
            // Each bucket is 0.01 s. A full window of 100 buckets is 1 s, so 6 key presses in it
            // give 6 per second.
            double seconds = (observed - from) * 0.01;
            result[frame] = Intensity((posted[observed] - posted[from]) / seconds,
                (buttons[observed] - buttons[from]) / seconds,
                (notches[observed] - notches[from]) / 120.0 / seconds,
                (motion[observed] - motion[from]) / 1000.0 / seconds);
        }
        return result;
    }

    // How busy the hands are, as a 0..255 weight. Keys, clicks and half-weighted
    // wheel notches share one logarithmic curve that saturates at twelve events a
    // second; stick travel has its own curve that saturates at twenty units a
    // second. The two combine so either alone can reach the top, and any input
    // at all yields at least 1.
    public static byte Intensity(double keysPerSecond, double clicksPerSecond,
        double notchesPerSecond, double axesPerSecond = 0)
    {
        double motion = keysPerSecond + clicksPerSecond + notchesPerSecond * 0.5;
        if (motion <= 0 && axesPerSecond <= 0) return 0;
        // Twelve events a second makes log2(13) / log2(13) = 1. Three a second gives about 0.54.
        double keyboard = Math.Min(1, Math.Log2(1 + motion) / Math.Log2(13));
        // Twenty units a second gives 1 + 20 / 0.25 = 81, which is full scale.
        double stick = Math.Min(1, Math.Log2(1 + axesPerSecond / 0.25) / Math.Log2(81));
        // Combined as 1 minus the product of the remainders. For example, 0.5 and 0.5 give 0.75,
        // or 191. The floor of 1 keeps faint input distinct from none.
        return (byte)Math.Clamp((int)Math.Round((1 - (1 - keyboard) * (1 - stick)) * 255), 1, 255);
    }
}
