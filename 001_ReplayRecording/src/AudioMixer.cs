namespace Replay.Recording;

/// The single timebase every captured audio stream is folded into before it reaches the encoder.
///
/// The sources run on their own clocks, so the mixer owns the timestamps: sample N goes to ( N - t0 ) at
/// exactly 48 000 Hz, every source's contribution lands in its own ring slot, and output is produced only
/// once a slot can no longer receive anything — 120 ms behind the newest offered instant. Each stream is
/// also handed to the sink as it was before summing (same epoch, each frame exactly once), so the mix and
/// the per-source copies cannot diverge.
internal sealed class AudioMixer
{
    /// <summary>
    /// One ring per source holds 4 s of interleaved stereo (192 000 frames × 2 floats); a frame
    /// keeps its slot at frame % 192000.
    /// </summary>
    private readonly float[][] rings;
    private readonly long[] next;
    private readonly long t0;
    private long emitted;
    private readonly float[][] each;
    /// <summary>
    /// One emit pass covers at most 9600 frames (200 ms); longer backlogs are drained in several
    /// sink calls.
    /// </summary>
    private readonly float[] mix = new float[9600 * 2];

    public AudioMixer(int sources, long t0Hns, long startFrame)
    {
        rings = new float[sources][];
        next = new long[sources];
        each = new float[sources][];
        for (var source = 0; source < sources; source++)
        {
            rings[source] = new float[192000 * 2];
            // long.MinValue marks a source that has offered no block yet, so its first block is
            // always placed at face value.
            next[source] = long.MinValue;
            each[source] = new float[mix.Length];
        }
        t0 = t0Hns;
        emitted = startFrame;
    }

    /// Timebase frames folded in so far — the clock a new stream starts from.
    public long Emitted => emitted;

    /// Offers a stream's block at its clock instant (hectonanoseconds), continuing from the previous block
    /// when the clock agrees within 10 ms and otherwise taking it at face value.
    public void Add(int source, long timeHns, float[] samples, int frames)
    {
        // Hectonanoseconds to 48 kHz frames: 1 s after t0 (10 000 000) gives 48 000.
        var index = (long)Math.Round((timeHns - t0) * 48000d / 10_000_000);
        // 480 frames is 10 ms; within that drift the block is butted against the previous one, so
        // jitter leaves no gap or overlap.
        if (next[source] != long.MinValue && Math.Abs(index - next[source]) <= 480)
        {
            index = next[source];
        }
        next[source] = index + frames;
        var ring = rings[source];
        for (var i = 0; i < frames; i++)
        {
            var at = index + i;
            // Frames already emitted or more than one ring ahead are dropped, since their slot
            // holds a frame still waiting to be emitted.
            if (at >= emitted && at < emitted + 192000)
            {
                var slot = (int)(at % 192000) * 2;
                ring[slot] = samples[i * 2];
                ring[slot + 1] = samples[i * 2 + 1];
            }
        }
    }

    public void Emit(long nowHns, Action<long, float[], float[][], int, int> sink)
    {
        // 1 200 000 hns is 120 ms; a frame is emitted only once it is that far behind now, so late
        // blocks still land in their slot.
        var latest = (long)Math.Floor((nowHns - 1_200_000 - t0) * 48000d / 10_000_000);
        while (latest > emitted)
        {
            var frames = (int)Math.Min(latest - emitted, mix.Length / 2);
            for (var i = 0; i < frames; i++)
            {
                var slot = (int)((emitted + i) % 192000) * 2;
                float left = 0, right = 0;
                for (var source = 0; source < rings.Length; source++)
                {
                    var l = rings[source][slot];
                    var r = rings[source][slot + 1];
                    each[source][i * 2] = l;
                    each[source][i * 2 + 1] = r;
                    left += l;
                    right += r;
                    // Zeroing after the read clears the slot for the frame 192 000 later, so a
                    // silent source contributes nothing there.
                    rings[source][slot] = 0;
                    rings[source][slot + 1] = 0;
                }
                // Sums are clamped to [-1, 1]; the per-source copies in each stay unclamped.
                mix[i * 2] = (float)Math.Clamp(left, -1, 1);
                mix[i * 2 + 1] = (float)Math.Clamp(right, -1, 1);
            }
            // mix and each are reused on every call, so the sink must consume or copy them before
            // returning.
            sink(emitted, mix, each, 0, frames);
            emitted += frames;
        }
    }
}
