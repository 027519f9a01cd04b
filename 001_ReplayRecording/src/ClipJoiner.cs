using System.Buffers.Binary;
using SharpGen.Runtime;
using Vortice.MediaFoundation;

namespace Replay.Recording;

// One source to join: its offset in the joined timeline, how far into it to start and where to stop.
public sealed record ClipPart(string Path, long OffsetHns, long TrimStartHns, long EndHns);

/// Joining buffered segments into one file without decoding and without re-encoding. Every part is the same codec, so the two streams' samples are copied as-is and only the timestamps move.
public static class ClipJoiner
{
    /// The trailing <paramref name="length"/> of the buffer as one file, from the newest run of segments that share the latest segment's frame size.
    public static int SaveLast(IReadOnlyList<Segment> segments, TimeSpan length, string output)
    {
        // -1 means nothing to save; other failures return an HRESULT or -2.
        if (segments.Count == 0) return -1;
        var current = segments[^1];
        var from = current.EndUtc - length;
        var run = new List<Segment>();
        for (var i = segments.Count - 1; i >= 0; i--)
        {
            var s = segments[i];
            // The walk stops at the first segment ending at or before the window start or with a
            // different frame size, so the run is contiguous from the newest.
            if (s.EndUtc <= from || s.Width != current.Width || s.Height != current.Height) break;
            run.Insert(0, s);
        }
        if (run.Count == 0) return -1;
        // Each part is placed by its start relative to the first one; only the first part is trimmed at
        // the front, and every part stops at its own duration.
        var first = run[0].StartUtc;
        var parts = run.Select((p, i) => new ClipPart(p.Path, (p.StartUtc - first).Ticks,
            i == 0 ? Math.Max(0, (from - p.StartUtc).Ticks) : 0, (long)(p.DurationMs * 10_000))).ToList();
        // Writing to a side file and moving it means output only appears once complete; overwrite
        // false keeps an existing file.
        var partial = output + ".partial.mp4";
        var code = Join(parts, partial);
        if (code == 0)
        {
            try { File.Move(partial, output, overwrite: false); }
            catch (Exception ex) { code = ex.HResult == 0 ? -2 : ex.HResult; }
        }
        if (code != 0) { try { File.Delete(partial); } catch { } }
        return code;
    }

    // Only the samples whose PTS lies within [start, End) of their part are written, where start is the
    // sync sample at or before TrimStart; the first written instant of the first part becomes time zero.
    public static int Join(IReadOnlyList<ClipPart> parts, string output)
    {
        if (parts.Count == 0) return -1;
        try
        {
            Gpu.StartMediaFoundation();
            IMFSinkWriter? writer = null;
            var vOut = -1;
            var aOut = -1;
            long accumulated = 0;
            try
            {
                for (var p = 0; p < parts.Count; p++)
                {
                    var part = parts[p];
                    using var reader = MediaFactory.MFCreateSourceReaderFromURL(part.Path);
                    int vIn = -1, aIn = -1;
                    for (var i = 0; i < 8; i++)
                    {
                        IMFMediaType native;
                        // Media Foundation reports an out-of-range stream index as an exception,
                        // which ends the scan.
                        try { native = reader.GetNativeMediaType(i, 0); } catch (SharpGenException) { break; }
                        using (native)
                        {
                            var major = native.GetGUID(Native.MT_MAJOR_TYPE);
                            if (major == Native.MediaType_Video && vIn < 0) vIn = i;
                            else if (major == Native.MediaType_Audio && aIn < 0) aIn = i;
                        }
                    }
                    // Parts without video are skipped entirely.
                    if (vIn < 0) continue;
                    // The writer takes its stream types from the first part with video, so later
                    // parts must match them.
                    if (writer is null)
                    {
                        using var attrs = MediaFactory.MFCreateAttributes(1);
                        attrs.Set(Native.TRANSCODE_CONTAINERTYPE, Native.TranscodeContainerType_MPEG4);
                        writer = MediaFactory.MFCreateSinkWriterFromURL(output, null, attrs);
                        using (var vType = reader.GetNativeMediaType(vIn, 0))
                        {
                            vOut = writer.AddStream(vType);
                            // With the type the source produced, the writer routes each sample straight to the container: no re-encode.
                            writer.SetInputMediaType(vOut, vType, null);
                        }
                        if (aIn >= 0)
                        {
                            using var aType = reader.GetNativeMediaType(aIn, 0);
                            aOut = writer.AddStream(aType);
                            writer.SetInputMediaType(aOut, aType, null);
                        }
                        writer.BeginWriting();
                    }
                    // Only the first video and audio streams are read; audio is dropped when the
                    // writer has no audio stream.
                    reader.SetStreamSelection(-2, false); // MF_SOURCE_READER_ALL_STREAMS
                    reader.SetStreamSelection(vIn, true);
                    if (aIn >= 0 && aOut >= 0) reader.SetStreamSelection(aIn, true);

                    long startAt = 0;
                    if (part.TrimStartHns > 0)
                    {
                        // The seek lands on a sync sample; the probe's time, capped at the trim,
                        // becomes the true start so decoding begins on a keyframe.
                        reader.SetCurrentPosition(part.TrimStartHns);
                        using var probe = reader.ReadSample(vIn, 0, out _, out var f, out var t);
                        if (probe is not null && (f & SourceReaderFlag.EndOfStream) == 0) startAt = Math.Min(t, part.TrimStartHns);
                        reader.SetCurrentPosition(startAt);
                    }
                    // Subtracting this from every timestamp puts the first written instant at
                    // zero.
                    if (p == 0) accumulated = part.OffsetHns + startAt;

                    var vDone = false;
                    var aDone = aIn < 0 || aOut < 0;
                    while (!vDone || !aDone)
                    {
                        using var sample = reader.ReadSample(-2, 0, out var streamIndex, out var flags, out var t);
                        var isVideo = streamIndex == vIn;
                        if ((flags & SourceReaderFlag.EndOfStream) != 0)
                        {
                            if (isVideo) vDone = true;
                            else if (streamIndex == aIn) aDone = true;
                            continue;
                        }
                        // Null samples come with stream ticks or gaps and carry no data.
                        if (sample is null || (isVideo ? vDone : aDone)) continue;
                        // Past the part's end the stream counts as finished, but reading continues
                        // until the other stream is done too.
                        if (t >= part.EndHns)
                        {
                            if (isVideo) vDone = true; else aDone = true;
                            continue;
                        }
                        if (t < startAt) continue;
                        // Moves the sample to its offset in the joined timeline.
                        sample.SampleTime = part.OffsetHns + t - accumulated;
                        writer.WriteSample(isVideo ? vOut : aOut, sample);
                    }
                }
                if (writer is null) return -1;
                writer.Finalize();
                // The writer is released before patching so the file is no longer held open.
                writer.Dispose();
                writer = null;
                // The finished file declares its HEVC track as 'hvc1' rather than 'hev1'.
                PatchHev1ToHvc1(output);
                return 0;
            }
            finally { writer?.Dispose(); }
        }
        catch (Exception ex) { return ex.HResult == 0 ? -3 : ex.HResult; }
    }

    // Media Foundation's sink writer declares HEVC tracks with the 'hev1' sample entry, which players are
    // stricter about than the container. The only change needed is the sample entry's type: one 4-byte
    // store of 'hvc1' over 'hev1' in the first sample description of each such track.
    internal static void PatchHev1ToHvc1(string path)
    {
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
            // Smaller than two box headers, nothing to patch.
            if (fs.Length < 16) return;
            var hdr = new byte[16];

            // A size-0 box means "to the end of the enclosing container (or file)"; the limit must be
            // the parent's end, not the file length.
            bool Header(long off, long limit, out long body, out long end, out uint type)
            {
                // A box header is a 4-byte big-endian size and 4-byte type; size 1 means a 64-bit
                // size follows.
                body = end = 0; type = 0;
                if (off + 8 > limit) return false;
                fs.Position = off;
                var n = (int)Math.Min(16, limit - off);
                var got = fs.Read(hdr, 0, n);
                if (got < 8) return false;
                var span = hdr.AsSpan(0, got);
                ulong size = BinaryPrimitives.ReadUInt32BigEndian(span[..4]);
                type = BinaryPrimitives.ReadUInt32BigEndian(span[4..8]);
                int header = 8;
                if (size == 1)
                {
                    if (got < 16) return false;
                    size = BinaryPrimitives.ReadUInt64BigEndian(span.Slice(8, 8));
                    header = 16;
                }
                else if (size == 0)
                {
                    size = (ulong)(limit - off);
                }
                // A box claiming less than its own header or running past its parent is treated as
                // the end of the scan.
                if (size < (ulong)header || off + (long)size > limit) return false;
                body = off + header;
                end = off + (long)size;
                return true;
            }

            bool Child(long from, long limit, uint want, out long body, out long end)
            {
                var at = from;
                while (Header(at, limit, out body, out end, out var type))
                {
                    if (type == want) return true;
                    at = end;
                }
                body = end = 0;
                return false;
            }

            if (!Child(0, fs.Length, 0x6D6F6F76 /* 'moov' */, out var moovBody, out var moovEnd)) return;
            // Despite the name, these are the four bytes written over the sample entry type.
            var ftyp = ((ReadOnlySpan<byte>)"hvc1"u8);
            var box = moovBody;
            while (Header(box, moovEnd, out var trakBody, out var trakEnd, out var type))
            {
                if (type == 0x7472616B /* 'trak' */
                    && Child(trakBody, trakEnd, 0x6D646961, out var mdiaBody, out var mdiaEnd) // 'mdia'
                    && Child(mdiaBody, mdiaEnd, 0x6D696E66, out var minfBody, out var minfEnd) // 'minf'
                    && Child(minfBody, minfEnd, 0x7374626C, out var stblBody, out var stblEnd) // 'stbl'
                    && Child(stblBody, stblEnd, 0x73747364, out var stsdBody, out var stsdEnd) // 'stsd'
                    && stsdBody + 8 < stsdEnd && Header(stsdBody + 8, stsdEnd, out _, out _, out var sub)
                    && sub == 0x68657631 /* 'hev1' */)
                {
                    fs.Position = stsdBody + 8 + 4; // [version/flags][entry count][entry size][entry type]
                    fs.Write(ftyp);
                }
                box = trakEnd;
            }
        }
        catch (Exception) { }
    }
}
