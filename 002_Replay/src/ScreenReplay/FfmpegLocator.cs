using System;
using System.IO;
using System.Linq;

namespace ScreenReplay;

/// <summary>Finds ffmpeg.exe: the configured path, then beside the program, on PATH, then where
/// winget installs it (Gyan.FFmpeg).</summary>
public static class FfmpegLocator
{
    public static string? Find(Config cfg)
    {
        if (!string.IsNullOrWhiteSpace(cfg.FfmpegPath) && File.Exists(cfg.FfmpegPath)) return cfg.FfmpegPath;

        var beside = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ffmpeg.exe");
        if (File.Exists(beside)) return beside;

        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
        {
            if (dir.Trim().Length == 0) continue;
            try
            {
                var candidate = Path.Combine(dir.Trim().Trim('"'), "ffmpeg.exe");
                if (File.Exists(candidate)) return candidate;
            }
            catch (ArgumentException) { }   // a PATH entry with characters a path can't hold
        }

        // winget puts a link in its Links folder and the unpacked build under Packages
        var winget = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "WinGet");
        var link = Path.Combine(winget, "Links", "ffmpeg.exe");
        if (File.Exists(link)) return link;
        try
        {
            var packages = Path.Combine(winget, "Packages");
            if (Directory.Exists(packages))
                return Directory.GetDirectories(packages, "Gyan.FFmpeg*")
                    .SelectMany(d => Directory.GetFiles(d, "ffmpeg.exe", SearchOption.AllDirectories))
                    .OrderByDescending(File.GetLastWriteTimeUtc)
                    .FirstOrDefault();
        }
        catch { }
        return null;
    }
}
