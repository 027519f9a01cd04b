/*
 * Tests SegmentStore against real temp folders. Each test writes fake finished clips through the
 * Clip helpers: an .mp4 with a JSON sidecar and the other sidecar files. It then checks List,
 * Prune, DeleteUnfinished, PruneRecorded and the static PruneRecordedAcross by what is left on
 * disk and what List returns.
 */
namespace Replay.Recording.Tests;

public sealed class SegmentStoreTests : IDisposable
{
    private static readonly DateTimeOffset T0 = new(2024, 1, 1, 12, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// xUnit builds a new instance for each test case, so every case gets its own empty folder, and
    /// Dispose removes it with everything in it.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("segstore").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    // A finished clip as SegmentWriter.Finish leaves it: the .mp4 and its .json, plus the other sidecars.
    private static string Clip(string folder, string stem, string json, int bytes = 10)
    {
        var mp4 = Path.Combine(folder, stem + ".mp4");
        File.WriteAllBytes(mp4, new byte[bytes]);
        // An empty json argument leaves the clip without its .json sidecar, and List then skips
        // that clip.
        if (json.Length > 0) File.WriteAllText(Path.ChangeExtension(mp4, ".json"), json);
        foreach (var side in new[] { ".levels", ".input", ".thumbs" }) File.WriteAllBytes(Path.ChangeExtension(mp4, side), [1]);
        return mp4;
    }

    /// <summary>
    /// Names the clip after its UTC start to the millisecond. The sidecar carries the round-trip
    /// start, the duration and a 1920x1080, 60 fps format.
    /// </summary>
    private static string Clip(string folder, DateTimeOffset start, double durationMs) =>
        Clip(folder, start.UtcDateTime.ToString("yyyyMMdd-HHmmss-fff"),
            $"{{\"startUtc\":\"{start.UtcDateTime:yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'}\",\"durationMs\":{durationMs},\"width\":1920,\"height\":1080,\"fps\":60}}");

    [Fact]
    public void ListReadsSidecarsAndFallsBackToTheNamesTimestamp()
    {
        var store = new SegmentStore(folder);
        Clip(folder, "b", "{\"startUtc\":\"2024-01-01T12:00:10.0000000Z\",\"durationMs\":2500,\"width\":1280,\"height\":720}", 33);
        // There is no startUtc here, so the start comes from the name: 20240101-120005-250 is
        // 12:00:05.250, and the end is that plus 1000 ms.
        Clip(folder, "20240101-120005-250", "{\"durationMs\":1000}");
        Clip(folder, "nosidecar", "");
        Clip(folder, "noduration", "{\"startUtc\":\"2024-01-01T12:00:00Z\"}");
        Clip(folder, "badname", "{\"durationMs\":1000}");
        File.WriteAllText(Path.Combine(folder, "x.recording"), "");

        var list = store.List();

        // The clips without a sidecar or a duration, the one whose name gives no time, and
        // x.recording are all left out. The rest come ordered by start.
        Assert.Equal(2, list.Count);
        // Width and height are 0 because this sidecar gives none, and 10 is the .mp4's byte count.
        Assert.Equal(new Segment(Path.Combine(folder, "20240101-120005-250.mp4"), T0.AddSeconds(5.25), T0.AddSeconds(6.25), 10, 0, 0, 1000), list[0]);
        Assert.Equal(new Segment(Path.Combine(folder, "b.mp4"), T0.AddSeconds(10), T0.AddSeconds(12.5), 33, 1280, 720, 2500), list[1]);

        // A clip skipped for a missing sidecar is read again once the sidecar is there.
        File.WriteAllText(Path.Combine(folder, "nosidecar.json"), "{\"startUtc\":\"2024-01-01T11:00:00Z\",\"durationMs\":5}");
        // Its 11:00 start puts the newly readable clip ahead of the other two.
        Assert.Equal(Path.Combine(folder, "nosidecar.mp4"), store.List()[0].Path);
    }

    [Fact]
    public void PruneDeletesClipsEndedBeforeTheCutWithTheirSidecars()
    {
        var store = new SegmentStore(folder);
        var old = Clip(folder, T0, 10_000);
        var edge = Clip(folder, T0.AddSeconds(10), 10_000);
        var kept = Clip(folder, T0.AddSeconds(20), 10_000);
        File.WriteAllText(Path.Combine(folder, "x.recording"), "");

        // The cut is T0+20 s. The old clip ended at T0+10 s and goes. The edge clip ends exactly
        // at the cut and stays, so only ends strictly before the cut count.
        Assert.Equal(1, store.Prune(T0.AddSeconds(20)));

        // Prune leaves the unfinished x.recording alone; only DeleteUnfinished below removes it.
        Assert.Equal(new[] { edge, kept }.SelectMany(Files).Append(Path.Combine(folder, "x.recording")).Order(), Directory.GetFiles(folder).Order());
        Assert.Equal(new[] { edge, kept }, store.List().Select(s => s.Path));
        Assert.DoesNotContain(Files(old), File.Exists);

        store.DeleteUnfinished();
        Assert.False(File.Exists(Path.Combine(folder, "x.recording")));
        Assert.Equal(2, store.List().Count);
    }

    /// <summary>
    /// Every file a clip owns is its .mp4 plus one file per SegmentStore.Sidecars extension.
    /// </summary>
    private static IEnumerable<string> Files(string mp4) =>
        new[] { ".mp4" }.Concat(SegmentStore.Sidecars).Select(e => Path.ChangeExtension(mp4, e));

    // Durations oldest first, in seconds; how many of the oldest go.
    [Theory]
    [InlineData(45, 1, 10, 20, 30)]
    [InlineData(50, 1, 10, 20, 30)]
    [InlineData(51, 0, 10, 20, 30)]
    [InlineData(70, 0, 10, 20, 30)]
    [InlineData(0, 2, 10, 20, 30)]
    [InlineData(30, 2, 10, 20, 30)]
    [InlineData(35, 1, 10, 20, -5, 15)]
    public void PruneRecordedKeepsTheNewestClipsHoldingTheKeptTime(int keepSeconds, int deleted, params int[] seconds)
    {
        var store = new SegmentStore(folder);
        // The clips start a minute apart, oldest first, with durations taken from the seconds
        // parameters.
        var clips = seconds.Select((s, i) => Clip(folder, T0.AddMinutes(i), s * 1000.0)).ToList();

        // Take 10, 20 and 30 s with 45 s kept: 30 falls short, and 30+20=50 reaches 45, so only
        // the 10 s clip goes. At 51 s all three are needed, so none goes. At 0 s the newest clip
        // still stays. The -5 s clip adds nothing, so 15+0+20=35 keeps three.
        Assert.Equal(deleted, store.PruneRecorded(TimeSpan.FromSeconds(keepSeconds)));

        Assert.Equal(clips.Skip(deleted), store.List().Select(s => s.Path));
    }

    [Fact]
    public void PruneRecordedAcrossMergesTheStoresIntoOneTimeline()
    {
        var other = Directory.CreateTempSubdirectory("segstore").FullName;
        try
        {
            var a = new SegmentStore(folder);
            var b = new SegmentStore(other);
            // a: minutes 0 and 2; b: minutes 1 and 3; each clip 10 s.
            var clips = Enumerable.Range(0, 4).Select(i => Clip(i % 2 == 0 ? folder : other, T0.AddMinutes(i), 10_000)).ToList();

            // On the merged timeline the newest two clips hold 20 s, which covers 15 s. That
            // removes minutes 0 and 1, one from each store.
            Assert.Equal(2, SegmentStore.PruneRecordedAcross([a, b], TimeSpan.FromSeconds(15)));

            Assert.Equal(new[] { clips[2] }, a.List().Select(s => s.Path));
            Assert.Equal(new[] { clips[3] }, b.List().Select(s => s.Path));
            // The 20 s left falls short of 25 s, so nothing more goes.
            Assert.Equal(0, SegmentStore.PruneRecordedAcross([a, b], TimeSpan.FromSeconds(25)));
        }
        finally { Directory.Delete(other, true); }
    }
}
