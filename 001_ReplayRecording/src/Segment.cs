using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Replay.Recording;

/// <summary>A finished clip on disk — an `.mp4` plus its sidecar — with the metadata the library shows.</summary>
public sealed record Segment(string Path, DateTimeOffset StartUtc, DateTimeOffset EndUtc, long Bytes, int Width, int Height, double DurationMs);

/// <summary>The library on disk: reads each finished clip's metadata and deletes clips that were never kept.</summary>
public sealed class SegmentStore
{
    /// <summary>A segment's on-disk file-name companions, one per kind of sidecar it keeps.</summary>
    public static readonly string[] Sidecars = { ".json", ".levels", ".input", ".thumbs" };

    private readonly Dictionary<string, Segment> _cache = new(StringComparer.OrdinalIgnoreCase);

    public SegmentStore(string folder) => Folder = folder;

    public string Folder { get; }

    /// <summary>Every finished clip in the folder, oldest first. The metadata is parsed once per file and remembered.</summary>
    public IReadOnlyList<Segment> List()
    {
        var segments = new List<Segment>();
        if (!Directory.Exists(Folder)) return segments;
        lock (_cache)
        {
            var there = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var file in Directory.EnumerateFiles(Folder, "*.mp4"))
            {
                // EnumerateFiles with "*.mp4" can also match longer extensions that merely start
                // with ".mp4", so the exact extension is checked again here.
                if (!string.Equals(Path.GetExtension(file), ".mp4", StringComparison.OrdinalIgnoreCase)) continue;
                there.Add(file);
                if (!_cache.TryGetValue(file, out var segment))
                {
                    var read = Read(file);
                    // A clip whose sidecar is missing or unreadable is skipped but not cached, so
                    // it is read again on the next listing.
                    if (read is null) continue;
                    _cache[file] = segment = read;
                }
                segments.Add(segment);
            }
            // Entries for files no longer in the folder are dropped, so the cache never outgrows
            // the folder.
            foreach (var gone in _cache.Keys.Where(k => !there.Contains(k)).ToList()) _cache.Remove(gone);
        }
        // Sorting happens outside the lock on the local list; callers rely on index 0 being the
        // oldest start.
        segments.Sort((a, b) => a.StartUtc.CompareTo(b.StartUtc));
        return segments;
    }

    /// <summary>A clip's metadata from its sidecar, falling back to the name's timestamp when the sidecar has no start.</summary>
    private static Segment? Read(string mp4)
    {
        try
        {
            // The sidecar is the `.mp4` path with `.json` in place of the extension; any parse
            // failure or a missing durationMs ends in the catch and null.
            using var document = JsonDocument.Parse(File.ReadAllText(Path.ChangeExtension(mp4, ".json")));
            var root = document.RootElement;
            var durationMs = root.GetProperty("durationMs").GetDouble();
            DateTimeOffset start;
            if (root.TryGetProperty("startUtc", out var s) && s.ValueKind == JsonValueKind.String &&
                DateTimeOffset.TryParse(s.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsed))
                start = parsed;
            else if (!TryStartOfName(Path.GetFileName(mp4), out start)) return null;
            // Missing or non-integer dimensions become 0 rather than failing the whole clip.
            var width = root.TryGetProperty("width", out var w) && w.TryGetInt32(out var pw) ? pw : 0;
            var height = root.TryGetProperty("height", out var h) && h.TryGetInt32(out var ph) ? ph : 0;
            return new Segment(mp4, start, start + TimeSpan.FromMilliseconds(durationMs), new FileInfo(mp4).Length, width, height, durationMs);
        }
        catch (Exception) { return null; }
    }

    /// <summary>When a clip begins, read straight from its `yyyyMMdd-HHmmss-fff` name.</summary>
    public static bool TryStartOfName(string name, out DateTimeOffset start)
    {
        start = default;
        // The timestamp takes exactly the first 19 characters, e.g. "20240101-120000-000" from
        // "20240101-120000-000.mp4".
        if (name.Length < 19) return false;
        if (!DateTime.TryParseExact(name[..19], "yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var when)) return false;
        start = new DateTimeOffset(when, TimeSpan.Zero);
        return true;
    }

    /// <summary>Deletes the clips that ended before <paramref name="before"/>.</summary>
    public int Prune(DateTimeOffset before)
    {
        var deleted = 0;
        foreach (var segment in List())
            if (segment.EndUtc < before && DeleteSegment(segment)) deleted++;
        return deleted;
    }

    /// <summary>
    /// Deletes whole clips, oldest first, keeping the newest clips that together hold at least
    /// <paramref name="keep"/> of recorded time. Nothing is deleted while the total is below it.
    /// </summary>
    public int PruneRecorded(TimeSpan keep)
    {
        IReadOnlyList<Segment> segments = List();
        double keepMs = Math.Max(0, keep.TotalMilliseconds);
        double sum = 0;
        int first = 0;
        // Walks newest to oldest, adding durations until the kept total reaches keepMs; with clips
        // of 10, 20 and 30 s and keep 45 s, the newest two (50 s) are kept and the oldest is
        // deleted.
        for (int i = segments.Count - 1; i >= 0; i--)
        {
            // Negative durations count as zero, so a bad sidecar cannot shrink the kept total.
            sum += Math.Max(0, segments[i].DurationMs);
            if (sum >= keepMs)
            {
                first = i;
                break;
            }
        }
        // If even all clips together fall short, nothing is deleted; a keep of zero stops at the
        // newest clip and deletes everything older.
        if (sum < keepMs) return 0;
        int deleted = 0;
        for (int i = 0; i < first; i++)
            if (DeleteSegment(segments[i])) deleted++;
        return deleted;
    }

    /// <summary>
    /// Deletes whole clips across every store, oldest first, keeping the newest clips that together hold
    /// at least <paramref name="keep"/> of recorded time.
    /// </summary>
    public static int PruneRecordedAcross(IReadOnlyList<SegmentStore> stores, TimeSpan keep)
    {
        var all = new List<(SegmentStore Store, Segment Segment)>();
        foreach (SegmentStore store in stores)
        foreach (Segment segment in store.List())
            all.Add((store, segment));
        // Sorting merges the stores into one timeline, so the oldest clips go first whichever
        // folder they are in.
        all.Sort((a, b) => a.Segment.StartUtc.CompareTo(b.Segment.StartUtc));

        double keepMs = Math.Max(0, keep.TotalMilliseconds);
        double sum = 0;
        int first = 0;
        for (int i = all.Count - 1; i >= 0; i--)
        {
            // Same rule as PruneRecorded: negative durations add nothing.
            sum += Math.Max(0, all[i].Segment.DurationMs);
            if (sum >= keepMs)
            {
                first = i;
                break;
            }
        }
        if (sum < keepMs) return 0;
        int deleted = 0;
        for (int i = 0; i < first; i++)
            if (all[i].Store.DeleteSegment(all[i].Segment)) deleted++;
        return deleted;
    }

    /// <summary>Removes one clip's MP4 and sidecars (best effort on each) and its cached metadata.</summary>
    private bool DeleteSegment(Segment segment)
    {
        // If the video itself cannot be deleted, its sidecars and cache entry are left alone and
        // the clip still counts as present.
        try { File.Delete(segment.Path); }
        catch (Exception) { return false; }
        foreach (var sidecar in Sidecars)
            try { File.Delete(Path.ChangeExtension(segment.Path, sidecar)); }
            catch (Exception) { }
        // Removed under the same lock List uses, since deletion can run apart from a listing.
        lock (_cache) _cache.Remove(segment.Path);
        return true;
    }

    /// <summary>Deletes the `.recording` videos an interrupted encode left behind.</summary>
    public void DeleteUnfinished()
    {
        if (!Directory.Exists(Folder)) return;
        foreach (var file in Directory.EnumerateFiles(Folder, "*.recording"))
            try { File.Delete(file); } catch (Exception) { }
    }
}
