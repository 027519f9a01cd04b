using System.Globalization;
using System.Runtime.InteropServices;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.MediaFoundation;

namespace Replay.Recording;

/// <summary>
/// Owns one sink writer producing video in an MP4 container. Created per segment and rotated: the
/// recorder switches its encoder to a new writer and finishes this one, so frames never stop
/// flowing into an open file. A segment is whole and individually playable when finished.
/// </summary>
internal sealed class SegmentWriter : IDisposable
{
    /// <summary>
    /// The encoder is shared across segments; this writer only attaches to it and detaches again,
    /// never owning it.
    /// </summary>
    private readonly VideoEncoder encoder;
    private readonly IMFSinkWriter writer;
    private readonly string tempPath;
    private readonly int videoStream;
    private readonly int sources;
    private readonly object gate = new();
    private readonly int audioStream = -1;
    public EncodeSettings Settings { get; }
    private bool finished;

    // The encoder hands every attached writer its zero; frame times are offset by it.
    private System.DateTimeOffset startUtc;
    /// <summary>
    /// Stays at long.MaxValue until Begin attaches, so a frame written before Begin overflows
    /// instead of landing near zero.
    /// </summary>
    internal long EncoderStart { get; private set; } = long.MaxValue;

    private string stem = "";
    private string folder = "";

    // Audio activity: loudest source per 100 ms, written into a .levels sidecar next to the finished file.
    private readonly double[] windowSum;
    /// <summary>
    /// Counts frames folded into the open 100 ms window; 4800 frames at 48 kHz closes it.
    /// </summary>
    private int windowFrames;
    private readonly List<byte> levels = [];
    /// <summary>
    /// Audio clock in 48 kHz frames written so far, silence included; every sample time is derived
    /// from it.
    /// </summary>
    private long audioWritten;

    // Thumbnails are encoded off the reader thread. Once the reader has asked for every one it will
    // need, the writer waits for the stragglers before writing the sidecar.
    private readonly object thumbsGate = new();
    private readonly List<(long ms, byte[] jpeg)> thumbs = [];
    /// <summary>
    /// Incremented per request and decremented per result, null JPEG included, so zero means
    /// nothing is outstanding.
    /// </summary>
    private int thumbsAsked;
    internal long NextThumbHns { get; set; }
    internal void ThumbAsked() { lock (thumbsGate) thumbsAsked++; }
    internal void ThumbMade(long ms, byte[] jpeg)
    {
        lock (thumbsGate)
        {
            if (jpeg != null)
                thumbs.Add((ms, jpeg));
            // A failed thumbnail still counts down, or WriteThumbs would sit out its full two
            // seconds.
            thumbsAsked--;
            Monitor.PulseAll(thumbsGate);
        }
    }
    private void WriteThumbs()
    {
        List<(long ms, byte[] jpeg)> ordered;
        lock (thumbsGate)
        {
            // Bounded so one wedged JPEG can't hold up finishing the segment.
            long giveUp = Environment.TickCount64 + 2000;
            // Waits in 100 ms slices so a pulse missed near the deadline costs at most one slice.
            while (thumbsAsked > 0 && Environment.TickCount64 < giveUp)
                Monitor.Wait(thumbsGate, 100);
            // Requests finish in any order on other threads; the sidecar lists them by time.
            ordered = [.. thumbs.OrderBy(t => t.ms)];
            thumbs.Clear();
            thumbs.TrimExcess();
        }
        if (ordered.Count == 0) return;
        using FileStream s = new(Path.Combine(folder, stem + ".thumbs"), FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024);
        using BinaryWriter w = new(s);
        // Layout: magic, count, then per entry the ms as a little-endian long, the JPEG length and
        // its bytes.
        w.Write("RPT2"u8);
        w.Write((uint)ordered.Count);
        foreach (var (ms, jpeg) in ordered) { w.Write(ms); w.Write((uint)jpeg.Length); w.Write(jpeg); }
    }

    /// <summary>
    /// Frames handed to the encoder for this segment.
    /// </summary>
    public long Frames { get; private set; }

    private SegmentWriter(VideoEncoder encoder, IMFSinkWriter writer, string tempPath,
        int videoStream, int audioStream, EncodeSettings settings, int sources)
    {
        this.encoder = encoder;
        this.writer = writer;
        this.tempPath = tempPath;
        this.videoStream = videoStream;
        this.audioStream = audioStream;
        Settings = settings;
        // At least one slot so CloseWindow always has a source to read, even with zero audio
        // sources.
        this.sources = Math.Max(1, sources);
        windowSum = new double[this.sources];
    }

    public static SegmentWriter Create(VideoEncoder encoder, string folder, int audioSources)
    {
        var settings = encoder.Settings;
        Directory.CreateDirectory(folder);
        // Random temporary name, so a second writer made for the next rotation never collides with
        // the open one.
        string temp = Path.Combine(folder, "next-" + Guid.NewGuid().ToString("N")[..8] + ".recording");

        using var attributes = MediaFactory.MFCreateAttributes(1);
        // The container is chosen explicitly: the temporary file's extension says nothing about it.
        attributes.Set(Native.TRANSCODE_CONTAINERTYPE, Native.TranscodeContainerType_MPEG4);

        IMFSinkWriter? sink = null;
        try
        {
            sink = MediaFactory.MFCreateSinkWriterFromURL(temp, null, attributes);

            using var videoOutput = encoder.OutputType();
            int videoStream = sink.AddStream(videoOutput);
            // The encoder already produces compressed video, so input and output types are the
            // same and the sink writer only muxes.
            sink.SetInputMediaType(videoStream, videoOutput, null);

            // One audio stream carrying every source summed.
            int audioStream = -1;
            if (settings.Audio)
            {
                using (var output = MediaFactory.MFCreateMediaType())
                {
                    output.Set(Native.MT_MAJOR_TYPE, Native.MediaType_Audio);
                    output.Set(Native.MT_SUBTYPE, Native.AudioFormat_AAC);
                    output.Set(Native.MT_AUDIO_BITS_PER_SAMPLE, 16u);
                    output.Set(Native.MT_AUDIO_SAMPLES_PER_SECOND, 48000u);
                    output.Set(Native.MT_AUDIO_NUM_CHANNELS, 2u);
                    // 24000 bytes/s is 192 kbit/s of AAC.
                    output.Set(Native.MT_AUDIO_AVG_BYTES_PER_SECOND, 24000u);
                    // Without this the MP4 carries no AudioSpecificConfig.
                    output.Set(Native.MT_AAC_PAYLOAD_TYPE, 0u);
                    // Profile-level indication 0x29, AAC Low Complexity.
                    output.Set(Native.MT_AAC_AUDIO_PROFILE_LEVEL_INDICATION, 41u);
                    audioStream = sink.AddStream(output);
                }
                using var input = MediaFactory.MFCreateMediaType();
                input.Set(Native.MT_MAJOR_TYPE, Native.MediaType_Audio);
                input.Set(Native.MT_SUBTYPE, Native.AudioFormat_PCM);
                input.Set(Native.MT_AUDIO_BITS_PER_SAMPLE, 16u);
                input.Set(Native.MT_AUDIO_SAMPLES_PER_SECOND, 48000u);
                input.Set(Native.MT_AUDIO_NUM_CHANNELS, 2u);
                input.Set(Native.MT_AUDIO_BLOCK_ALIGNMENT, 4u);
                // 48000 frames × 4 bytes (two 16-bit channels) = 192000 bytes/s.
                input.Set(Native.MT_AUDIO_AVG_BYTES_PER_SECOND, 48000u * 4);
                input.Set(Native.MT_ALL_SAMPLES_INDEPENDENT, 1u);
                sink.SetInputMediaType(audioStream, input, null);
            }

            sink.BeginWriting();
            return new SegmentWriter(encoder, sink, temp, videoStream, audioStream, settings, audioSources);
        }
        catch
        {
            // A half-built sink writer still holds the temp file; dispose it before deleting, then
            // rethrow.
            sink?.Dispose();
            TryDelete(temp);
            throw;
        }
    }

    /// <summary>
    /// Stamps the frame size, frame rate, square pixels, progressive scan and BT.709 colorimetry
    /// with studio range onto a video media type.
    /// </summary>
    internal static void SetPicture(IMFMediaType type, EncodeSettings settings)
    {
        type.Set(Native.MT_FRAME_SIZE, Native.Pack((uint)settings.Width, (uint)settings.Height));
        type.Set(Native.MT_FRAME_RATE, Native.Pack((uint)settings.FrameRate, 1));
        type.Set(Native.MT_PIXEL_ASPECT_RATIO, Native.Pack(1, 1));
        type.Set(Native.MT_INTERLACE_MODE, 2u); // progressive
        type.Set(Native.MT_VIDEO_PRIMARIES, 2u); // BT.709
        type.Set(Native.MT_TRANSFER_FUNCTION, 5u); // BT.709
        type.Set(Native.MT_YUV_MATRIX, 1u); // BT.709
        type.Set(Native.MT_VIDEO_NOMINAL_RANGE, 2u); // 16..235
    }

    /// <summary>
    /// Names the segment after its start instant and switches the shared encoder to this writer.
    /// </summary>
    public void Begin(string folder, DateTimeOffset startUtc)
    {
        this.folder = folder;
        this.startUtc = startUtc;
        stem = startUtc.UtcDateTime.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture)
            + "-" + Guid.NewGuid().ToString("N")[..8];
        // The encoder returns the timestamp base this writer's frame times are added to.
        EncoderStart = encoder.Attach(this, startUtc);
    }

    public void WriteVideo(IMFSample sample, long time, long duration, bool key)
    {
        var engaged = gate;
        bool taken = false;
        try
        {
            Monitor.Enter(engaged, ref taken);
            if (finished)
                return;
            // Counted before encoding, so AllEncoded knows a packet is owed even if it arrives
            // before Encode returns.
            Frames++;
        }
        finally
        {
            if (taken)
                Monitor.Exit(engaged);
        }
        // Encoding runs outside the lock, so WriteEncoded can take the lock for packets this call
        // produces.
        try
        {
            // Frame times are offset by the zero the encoder handed this writer.
            encoder.Encode(sample, EncoderStart + time, duration, key);
        }
        catch
        {
            // The frame was counted before the encoder took it; a refused one is uncounted so
            // finishing does not wait for a packet that will never come.
            engaged = gate;
            taken = false;
            try
            {
                Monitor.Enter(engaged, ref taken);
                Frames--;
            }
            finally
            {
                if (taken)
                    Monitor.Exit(engaged);
            }
            throw;
        }
    }

    // Audio never goes through the encoder: it is written here straight from the capture side.
    public void WriteAudio(long at, ReadOnlySpan<float> mix, IReadOnlyList<float[]> each, int offset, int frames)
    {
        if (audioStream < 0 || frames <= 0)
            return;
        lock (gate)
        {
            if (finished)
                return;
            // The hole before this batch is written as silence so the audio timeline stays
            // continuous. A capped hole — past 60 s padding on would only compound the problem.
            if (at > audioWritten)
            {
                // 48_000 × 60 frames caps a single fill at one minute of silence.
                long gap = Math.Min(at - audioWritten, 48_000L * 60);
                WriteSilence(gap);
                if (at > audioWritten)
                {
                    // capped: rejoin the clock instead of padding forever, the skipped frames
                    // still counted as silent so the levels stay on the video's timeline
                    for (long i = audioWritten; i < at; i++)
                        Level(null, 0, 0);
                    audioWritten = at;
                }
            }
            // Frames already covered by earlier audio are dropped, so overlapping batches are
            // never written twice.
            int skip = (int)Math.Max(0, audioWritten - at);
            if (skip >= frames)
                return; // wholly behind the segment clock
            // The mix is interleaved stereo, so frame offsets are doubled into sample offsets.
            WritePcm(mix.Slice((offset + skip) * 2, (frames - skip) * 2), frames - skip);
            for (int i = skip; i < frames; i++)
                Level(each, offset, i);
        }
    }

    /// <summary>
    /// Writes silence up to a point on the segment's audio clock.
    ///
    /// It must hold the same lock as every audio write, or a pad could claim a span that a
    /// concurrent write is about to fill.
    /// </summary>
    public void PadAudio(long until)
    {
        if (audioStream < 0)
            return;
        lock (gate)
        {
            if (finished || audioWritten >= until)
                return;
            WriteSilence(until - audioWritten);
        }
    }

    /// <summary>
    /// Writes literal silence onto the segment's audio clock, marking those frames silent in the
    /// level sidecar.
    /// </summary>
    private unsafe void WriteSilence(long frames)
    {
        while (frames > 0)
        {
            // Chunks of 9600 frames, 200 ms, keep each silence buffer small however long the gap.
            int count = (int)Math.Min(frames, 48_000L / 5);
            int bytes = count * 4; // 16-bit, stereo
            using var buffer = MediaFactory.MFCreateMemoryBuffer(bytes);
            buffer.Lock(out nint data, out _, out _);
            new Span<byte>((void*)data, bytes).Clear();
            buffer.Unlock();
            buffer.CurrentLength = bytes;
            using var sample = MediaFactory.MFCreateSample();
            sample.AddBuffer(buffer);
            // Both edges come from the running frame count, so rounding never accumulates: frame 1
            // starts at 208 hns, frame 2 at 416.
            sample.SampleTime = audioWritten * 10_000_000L / 48_000;
            sample.SampleDuration = (audioWritten + count) * 10_000_000L / 48_000 - sample.SampleTime;
            writer.WriteSample(audioStream, sample);
            audioWritten += count;
            for (int i = 0; i < count; i++)
                Level(null, 0, i);
            frames -= count;
        }
    }

    /// <summary>
    /// Folds one frame into the activity timeline: the loudest source in each 100 ms window.
    /// </summary>
    private void Level(IReadOnlyList<float[]>? each, int offset, int i)
    {
        if (each is not null)
            for (int s = 0; s < each.Count && s < sources; s++)
            {
                // Reads the same interleaved position in each source buffer as in the mix.
                float l = each[s][(offset + i) * 2], r = each[s][(offset + i) * 2 + 1];
                // Mean of the two channels' squared amplitude; its root over the window is the
                // RMS.
                windowSum[s] += (l * l + r * r) * 0.5;
            }
        if (++windowFrames == 4800)
            CloseWindow();
    }

    private void CloseWindow()
    {
        if (windowFrames == 0)
            return;
        double max = 0;
        for (int s = 0; s < sources; s++)
        {
            // Per-source mean power; the loudest source, not their sum, sets the window's level.
            max = Math.Max(max, windowSum[s] / windowFrames);
            windowSum[s] = 0;
        }
        windowFrames = 0;
        levels.Add(LevelByte(Math.Sqrt(max)));
    }

    /// <summary>
    /// Maps an RMS amplitude onto the 0..255 activity scale: -50 dBFS and below is 0, full scale is
    /// 255, so one byte spans fifty decibels.
    /// </summary>
    public static byte LevelByte(double rms) => rms <= 0 ? (byte)0
        : (byte)Math.Clamp(Math.Round((20 * Math.Log10(rms) + 50) / 50 * 255), 0, 255);

    private unsafe void WritePcm(ReadOnlySpan<float> samples, int frames)
    {
        int bytes = frames * 4; // 16-bit, stereo
        using var buffer = MediaFactory.MFCreateMemoryBuffer(bytes);
        buffer.Lock(out nint data, out _, out _);
        var pcm = new Span<short>((void*)data, frames * 2);
        for (int i = 0; i < frames * 2; i++)
        {
            float x = samples[i];
            // Values outside ±1 clip to the 16-bit range instead of wrapping.
            pcm[i] = (short)Math.Clamp((int)MathF.Round(x * 32767f), short.MinValue, short.MaxValue);
        }
        buffer.Unlock();
        buffer.CurrentLength = bytes;
        using var sample = MediaFactory.MFCreateSample();
        sample.AddBuffer(buffer);
        sample.SampleTime = audioWritten * 10_000_000L / 48_000;
        sample.SampleDuration = (audioWritten + frames) * 10_000_000L / 48_000 - sample.SampleTime;
        writer.WriteSample(audioStream, sample);
        audioWritten += frames;
    }

    /// <summary>
    /// How many activity samples a timeline of this length holds. Finishing tops the sidecar up to
    /// this many and trims any tail back down, so a file's levels are always present and always the
    /// same length as its video.
    /// </summary>
    public static int Buckets(long durationHns) => (int)Math.Ceiling(durationHns / 10_000.0 / 100.0);

    /// <summary>
    /// durationHns is the media time the segment spans, in 100 ns units.
    /// </summary>
    public Segment? Finish(long durationHns, byte[]? input = null)
    {
        var engaged = gate;
        bool taken = false;
        try
        {
            Monitor.Enter(engaged, ref taken);
            if (finished)
                return null;
            // A segment with no frames has nothing playable; it is deleted instead of published.
            if (Frames == 0)
            {
                Abort();
                return null;
            }
        }
        finally
        {
            if (taken)
                Monitor.Exit(engaged);
        }
        // Waits outside the lock, since WriteEncoded needs it to deliver the awaited packets.
        if (!AllEncoded(250))
        {
            encoder.Drain();
            AllEncoded(1000);
        }
        engaged = gate;
        taken = false;
        try
        {
            Monitor.Enter(engaged, ref taken);
            // Re-checked because Abort may have run while the lock was released for the wait.
            if (finished)
                return null;
            finished = true;
            // Detached before Finalize so the encoder stops routing packets into this writer.
            encoder.Detach(this);
            if (videoFault is not null)
            {
                // The file cannot be finished truthfully — its video track is incomplete. Dispose
                // without Finalize and throw, or the caller publishes a broken segment.
                writerGone = true;
                writer.Dispose();
                TryDelete(tempPath);
                throw new InvalidOperationException(
                    "the segment's video could not be written: " + videoFault.Message, videoFault);
            }
            if (audioStream >= 0)
            {
                // Pad the audio clock out to the segment's length; the cap bounds a pathological gap.
                long spanFrames = durationHns * 48_000L / 10_000_000; // 10 MHz clock → 48 kHz frames
                if (spanFrames > audioWritten)
                    WriteSilence(Math.Min(spanFrames - audioWritten, 48_000L * 2));
            }
            writer.Finalize();
            writerGone = true;
            writer.Dispose();
        }
        finally
        {
            if (taken)
                Monitor.Exit(engaged);
        }
        // Runs after Finalize and outside the lock; writing and padding have stopped now that
        // finished is set.
        CloseWindow();
        double duration = durationHns / 10_000.0;
        int wanted = Buckets(durationHns);
        while (levels.Count < wanted)
            levels.Add(0);
        if (levels.Count > wanted)
            levels.RemoveRange(wanted, levels.Count - wanted);
        string final = Path.Combine(folder, stem + ".mp4");
        // Sidecars are written before the rename, so the file appears with them already in place.
        if (audioStream >= 0)
            File.WriteAllBytes(Path.Combine(folder, stem + ".levels"), [.. levels]);
        if (input is not null)
            File.WriteAllBytes(Path.Combine(folder, stem + ".input"), input);
        WriteThumbs();
        string meta = startUtc.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture);
        File.WriteAllText(Path.Combine(folder, stem + ".json"),
            $"{{\"startUtc\":\"{meta}\",\"durationMs\":{duration.ToString("0.###", CultureInfo.InvariantCulture)}," +
            $"\"width\":{Settings.Width},\"height\":{Settings.Height},\"fps\":{Settings.FrameRate}}}");
        // The rename comes last; until then only the .recording name exists, so a .mp4 is always
        // complete.
        File.Move(tempPath, final, overwrite: true);
        // Duration in hns equals .NET ticks, both 100 ns.
        return new Segment(final, startUtc, startUtc + TimeSpan.FromTicks(durationHns),
            new FileInfo(final).Length, Settings.Width, Settings.Height, duration);
    }

    public void Abort()
    {
        lock (gate)
        {
            // Checked against writerGone too, so an Abort after a failed Finish still tears down
            // and deletes.
            if (finished && writerGone)
                return;
            finished = true;
            writerGone = true;
            encoder.Detach(this);
            try
            {
                writer.Dispose();
            }
            catch (Exception)
            {
            }
            TryDelete(tempPath);
        }
    }

    // Frames still in the encoder must land in this file before it is finished — otherwise the last
    // second or so is missing. A short wait covers the queue; Drain then asks the encoder to flush
    // whatever it buffered and the tail is waited for.
    private long encoded;
    private Exception? videoFault;
    private bool encoderGone;
    // Set under the segment lock the moment a writer is finalized or torn down, so no packet is
    // written into a destroyed sink writer.
    private bool writerGone;
    internal void WriteEncoded(IMFSample sample)
    {
        lock (gate)
        {
            // After Finalize or Dispose the sink writer must not be touched; late packets are
            // dropped.
            if (finished)
                return; // a torn-down writer must never be written to
            try { writer.WriteSample(videoStream, sample); }
            // Contract: do not throw. An error here would escape the encoder's packet callback;
            // the fault is kept and reported when the segment is finished.
            catch (Exception e) { videoFault ??= e; }
            // Counted even on failure, so finishing is not left waiting for a packet that was
            // already handled.
            encoded++;
            Monitor.PulseAll(gate);
        }
    }

    internal void EncoderGone()
    {
        lock (gate)
        {
            encoderGone = true;
            Monitor.PulseAll(gate);
        }
    }

    private bool AllEncoded(int ms)
    {
        long deadline = Environment.TickCount64 + ms;
        lock (gate)
            while (encoded < Frames && !encoderGone)
            {
                long left = deadline - Environment.TickCount64;
                if (left <= 0)
                    return false;
                Monitor.Wait(gate, (int)left);
            }
        return true;
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); } catch (Exception) { }
    }

    public void Dispose()
    {
        if (!finished)
            Abort();
    }
}
