namespace Replay.Recording.Tests;

public sealed class AudioMixerTests
{
    private const long T0 = 123_456_789_000;

    // The QPC instant of a 48 kHz frame; frame counts divisible by 3 land on whole hectonanoseconds.
    private static long At(long frame) => T0 + frame * 10_000_000 / 48_000;

    // Emits every frame before `frame`: the recorder's audio loop calls Emit with its clock, 120 ms behind.
    private static void EmitTo(AudioMixer mixer, long frame, Sink sink) => mixer.Emit(At(frame) + 1_200_000, sink.Take);

    // Interleaved stereo: left rises from `from`, right is its negative.
    private static float[] Ramp(int frames, float from)
    {
        var samples = new float[frames * 2];
        for (var i = 0; i < frames; i++) { samples[i * 2] = from + i * 1e-4f; samples[i * 2 + 1] = -(from + i * 1e-4f); }
        return samples;
    }

    // What the segments receive, frame by frame: the mix and each source's own copy.
    private sealed class Sink(int sources)
    {
        public readonly List<float> Mix = [];
        public readonly List<float>[] Each = Enumerable.Range(0, sources).Select(_ => new List<float>()).ToArray();

        public void Take(long at, float[] mix, float[][] each, int offset, int frames)
        {
            // Every frame is handed on exactly once, in order, in batches of at most 200 ms.
            Assert.Equal(Mix.Count / 2, at);
            Assert.InRange(frames, 1, 9600);
            Mix.AddRange(mix.Skip(offset * 2).Take(frames * 2));
            for (var s = 0; s < Each.Length; s++) Each[s].AddRange(each[s].Skip(offset * 2).Take(frames * 2));
        }
    }

    // The expected stream: silence with each block laid in at its frame.
    private static float[] Expect(long frames, params (long At, float[] Samples)[] blocks)
    {
        var expected = new float[frames * 2];
        foreach (var (at, samples) in blocks) samples.AsSpan().CopyTo(expected.AsSpan((int)at * 2));
        return expected;
    }

    [Theory]
    [InlineData(0, 480)]
    [InlineData(240, 480)]
    [InlineData(-240, 480)]
    [InlineData(480, 480)]
    [InlineData(-480, 480)]
    [InlineData(481, 961)]
    [InlineData(900, 1380)]
    public void BlocksWithin10msAreButtedAgainstThePreviousOne(int drift, int placed)
    {
        var mixer = new AudioMixer(1, T0, 0);
        var sink = new Sink(1);
        var a = Ramp(480, 0.1f);
        var b = Ramp(480, 0.5f);

        mixer.Add(0, At(0), a, 480);
        mixer.Add(0, At(480 + drift), b, 480);
        EmitTo(mixer, 2400, sink);

        Assert.Equal(2400, mixer.Emitted);
        Assert.Equal(Expect(2400, (0, a), (placed, b)), sink.Mix);
        Assert.Equal(sink.Mix, sink.Each[0]);
    }

    // A block reaching back before what was emitted keeps only its new frames; one reaching past the
    // 4 s ring keeps only the frames that fit, never overwriting a slot that still waits to be emitted.
    [Theory]
    [InlineData(960, 480, 960, 480, 960)]
    [InlineData(0, 191_760, 480, 0, 240)]
    public void FramesOutsideTheRingWindowAreDropped(int emittedFirst, int blockAt, int blockFrames, int keptFrom, int keptTo)
    {
        var mixer = new AudioMixer(1, T0, 0);
        var sink = new Sink(1);
        var block = Ramp(blockFrames, 0.2f);
        EmitTo(mixer, emittedFirst, sink);

        mixer.Add(0, At(blockAt), block, blockFrames);
        // Far enough that a dropped frame left in its slot would come out a lap later.
        EmitTo(mixer, 193_440, sink);

        Assert.Equal(Expect(193_440, (blockAt + keptFrom, block[(keptFrom * 2)..(keptTo * 2)])), sink.Mix);
    }

    [Fact]
    public void TheMixIsClampedWhileEachSourcesCopyIsNot()
    {
        var mixer = new AudioMixer(2, T0, 0);
        var sink = new Sink(2);
        var loud = Enumerable.Repeat(new[] { 0.7f, -0.8f }, 480).SelectMany(x => x).ToArray();
        var mic = Enumerable.Repeat(new[] { 0.6f, 0.3f }, 480).SelectMany(x => x).ToArray();

        mixer.Add(0, At(0), loud, 480);
        mixer.Add(1, At(0), mic, 480);
        EmitTo(mixer, 480, sink);

        Assert.Equal(Enumerable.Repeat(new[] { 1f, -0.5f }, 480).SelectMany(x => x), sink.Mix.Select(x => MathF.Round(x, 5)));
        Assert.Equal(loud, sink.Each[0]);
        Assert.Equal(mic, sink.Each[1]);
    }
}
