using System.Buffers.Binary;
using System.Text;

namespace Replay.Recording.Tests;

public sealed class ClipJoinerTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("joiner").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    [Theory]
    [InlineData(0, 60)]
    [InlineData(1, 0)]
    public void SaveLastWithNothingToSaveWritesNothing(int segments, int seconds)
    {
        var start = new DateTimeOffset(2024, 1, 1, 12, 0, 0, TimeSpan.Zero);
        var list = Enumerable.Range(0, segments)
            .Select(i => new Segment(Path.Combine(folder, $"{i}.mp4"), start, start.AddSeconds(10), 1, 1920, 1080, 10_000)).ToList();
        var output = Path.Combine(folder, "clip.mp4");

        Assert.Equal(-1, ClipJoiner.SaveLast(list, TimeSpan.FromSeconds(seconds), output));
        Assert.Empty(Directory.GetFiles(folder));
    }

    // A box: 32-bit size (or size 0, "to the end", or 1 with a 64-bit size after the type), the type, the body.
    private static byte[] Box(string type, byte[] body, string size = "32")
    {
        var header = size == "64" ? 16 : 8;
        var box = new byte[header + body.Length];
        BinaryPrimitives.WriteUInt32BigEndian(box, size switch { "0" => 0u, "64" => 1u, _ => (uint)box.Length });
        Encoding.ASCII.GetBytes(type, box.AsSpan(4));
        if (size == "64") BinaryPrimitives.WriteUInt64BigEndian(box.AsSpan(8), (ulong)box.Length);
        body.CopyTo(box, header);
        return box;
    }

    private static byte[] Box(string type, params byte[][] children) => Box(type, children.SelectMany(c => c).ToArray());

    // A track whose stsd holds one sample entry of the given type: [version/flags][entry count][entry].
    // With size "0" the mdia box runs to the end of its trak.
    private static byte[] Trak(string entry, string mdiaSize)
    {
        var stsd = Box("stsd", [0, 0, 0, 0, 0, 0, 0, 1, .. Box(entry, new byte[16])]);
        var mdia = Box("mdia", [.. Box("mdhd", new byte[8]), .. Box("minf", Box("stbl", stsd, Box("stts", new byte[8])))], mdiaSize);
        return Box("trak", Box("tkhd", new byte[12]), mdia);
    }

    private static byte[] File(string moovSize, bool truncated, params string[] entries)
    {
        var moov = Box("moov", new[] { Box("mvhd", new byte[20]) }.Concat(entries.Select(e => Trak(e, moovSize == "0" ? "0" : "32"))).ToArray());
        moov = Box("moov", moov[8..], moovSize);
        if (truncated) BinaryPrimitives.WriteUInt32BigEndian(moov, (uint)moov.Length + 1);
        var head = Box("ftyp", Encoding.ASCII.GetBytes("isomhev1"));
        // A moov of size 0 must be the last box; a truncated one runs past the end of the file.
        var tail = moovSize == "0" || truncated ? Array.Empty<byte>() : Box("mdat", new byte[] { 1, 2, 3, 4 });
        return [.. head, .. moov, .. tail];
    }

    [Theory]
    [InlineData("32", false, "hev1,mp4a", "hvc1,mp4a")]
    [InlineData("32", false, "mp4a,hev1,hev1", "mp4a,hvc1,hvc1")]
    [InlineData("0", false, "hev1,mp4a", "hvc1,mp4a")]
    [InlineData("64", false, "hev1", "hvc1")]
    [InlineData("32", false, "avc1,mp4a", "avc1,mp4a")]
    [InlineData("32", true, "hev1", "hev1")]
    public void PatchRewritesEachHevcTracksSampleEntryOnly(string moovSize, bool truncated, string entries, string patched)
    {
        var path = Path.Combine(folder, "clip.mp4");
        System.IO.File.WriteAllBytes(path, File(moovSize, truncated, entries.Split(',')));

        ClipJoiner.PatchHev1ToHvc1(path);

        Assert.Equal(File(moovSize, truncated, patched.Split(',')), System.IO.File.ReadAllBytes(path));
    }
}
