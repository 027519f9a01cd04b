using System;
using System.Diagnostics;
using System.Globalization;

namespace ScreenReplay;

/// <summary>
/// Finds the GPU adapter on which ffmpeg can both grab the desktop (ddagrab) and encode
/// (h264_nvenc). On a hybrid laptop adapter 0 is often a GPU with no display attached, where
/// ddagrab fails, so each adapter is tried with a short capture into the null muxer.
/// </summary>
public static class GpuAdapter
{
    private const int MaxAdapters = 8;

    /// <summary>Returns the first adapter index that works, or -1 when none does.</summary>
    public static int Probe(string ffmpeg, int displayIndex, Action<string> log)
    {
        for (int adapter = 0; adapter < MaxAdapters; adapter++)
        {
            var (ok, detail) = TryAdapter(ffmpeg, displayIndex, adapter);
            log($"gpu probe: adapter {adapter} " + (ok ? "works" : "failed: " + detail));
            if (ok) return adapter;
        }
        return -1;
    }

    private static (bool ok, string detail) TryAdapter(string ffmpeg, int displayIndex, int adapter)
    {
        var psi = new ProcessStartInfo(ffmpeg)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardError = true,
        };
        var args = psi.ArgumentList;
        args.Add("-hide_banner");
        args.Add("-loglevel"); args.Add("error");
        args.Add("-init_hw_device"); args.Add("d3d11va=gpu:" + adapter.ToString(CultureInfo.InvariantCulture));
        args.Add("-filter_complex"); args.Add($"ddagrab=output_idx={displayIndex}:framerate=30[v]");
        args.Add("-map"); args.Add("[v]");
        args.Add("-frames:v"); args.Add("10");
        args.Add("-c:v"); args.Add("h264_nvenc");
        args.Add("-f"); args.Add("null");
        args.Add("-");
        try
        {
            using var p = Process.Start(psi)!;
            ChildJob.Attach(p);
            var stderr = p.StandardError.ReadToEndAsync();
            if (!p.WaitForExit(15_000))
            {
                try { p.Kill(entireProcessTree: true); } catch { }
                return (false, "timed out");
            }
            p.WaitForExit();
            var err = stderr.GetAwaiter().GetResult().Trim();
            if (p.ExitCode == 0) return (true, "");
            var lines = err.Split('\n');
            return (false, $"exit code {p.ExitCode}: " + lines[lines.Length - 1].Trim());
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }
}
