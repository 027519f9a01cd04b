/*
 * Stitches the recorder's buffered segment files into one MP4 without re-encoding, by writing an
 * ffmpeg concat list and running ffmpeg with stream copy. Segments are ordered by last write time
 * rather than by the number in their name, and empty ones are skipped. The list file is named per
 * process and thread and is deleted however the run ends.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace ScreenReplay;

public static class ReplaySaver
{
    /// <summary>Stitches the buffered segments into a timestamped MP4. No re-encode (stream copy).
    /// Returns the output path. Throws on failure.</summary>
    public static string Save(Config cfg, string ffmpeg)
    {
        // Names wrap and get reused, so only write time gives playback order; a file listed as
        // empty is reopened in case its length was stale.
        var segments = new DirectoryInfo(Config.BufferDir)
            .GetFiles("seg_*.ts")
            .OrderBy(f => f.LastWriteTimeUtc)
            .Where(f => f.Length > 0 || HasData(f.FullName))
            .Select(f => f.FullName)
            .ToList();

        if (segments.Count == 0)
            throw new InvalidOperationException("No buffered video yet — wait a few seconds after recording starts.");

        Directory.CreateDirectory(cfg.OutputDirectory);
        // Two saves within the same second get " (2)", " (3)" and so on.
        string name = $"Replay {DateTime.Now:yyyy-MM-dd HH-mm-ss}";
        string outPath = UniquePath(cfg.OutputDirectory, name);

        // concat demuxer list
        string list = Path.Combine(Config.LocalDir, $"concat-{Environment.ProcessId}-{Environment.CurrentManagedThreadId}.txt");
        // Inside the concat list's single quotes, a quote is written as close-quote, escaped
        // quote, reopen.
        File.WriteAllLines(list, segments.Select(s =>
            "file '" + s.Replace('\\', '/').Replace("'", "'\\''") + "'"));

        var psi = new ProcessStartInfo(ffmpeg)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardError = true,
        };
        var args = psi.ArgumentList;
        args.Add("-hide_banner");
        args.Add("-loglevel"); args.Add("error");
        args.Add("-y");
        args.Add("-f"); args.Add("concat");
        // -safe 0 lets the list use absolute paths.
        args.Add("-safe"); args.Add("0");
        args.Add("-i"); args.Add(list);
        args.Add("-map"); args.Add("0");
        args.Add("-c"); args.Add("copy");
        // The AAC in MPEG-TS carries ADTS headers, which this filter converts to the form MP4
        // stores.
        args.Add("-bsf:a"); args.Add("aac_adtstoasc");
        args.Add(outPath);

        try
        {
            using var p = Process.Start(psi)!;
            ChildJob.Attach(p);
            // stderr is drained in the background so a full pipe can't stall ffmpeg while the wait
            // below runs.
            var stderrTask = p.StandardError.ReadToEndAsync();
            if (!p.WaitForExit(120_000))
            {
                try { p.Kill(entireProcessTree: true); } catch { }
                throw new TimeoutException("ffmpeg took too long to stitch the replay and was stopped.");
            }
            string err = stderrTask.GetAwaiter().GetResult();
            if (p.ExitCode != 0 || !File.Exists(outPath))
                throw new Exception("ffmpeg concat failed: " + err.Trim());
        }
        finally
        {
            try { File.Delete(list); } catch { }
        }

        return outPath;
    }

    private static string UniquePath(string dir, string baseName)
    {
        string p = Path.Combine(dir, baseName + ".mp4");
        // Tries suffixes (2) up to (999), then returns the last candidate.
        for (int i = 2; File.Exists(p) && i < 1000; i++)
            p = Path.Combine(dir, $"{baseName} ({i}).mp4");
        return p;
    }

    private static bool HasData(string path)
    {
        try
        {
            // Sharing read, write and delete lets the open succeed while ffmpeg is still writing
            // the segment.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            return fs.Length > 0;
        }
        catch { return false; }
    }
}
