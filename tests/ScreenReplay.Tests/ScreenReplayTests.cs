using System.Diagnostics;
using System.Globalization;
using Xunit;

namespace ScreenReplay.Tests;

/// <summary>Starts an Xvfb display for the tests when none is set, and stops it after them.</summary>
public sealed class XDisplay : IDisposable
{
    private readonly Process? xvfb;
    public string Name { get; }

    public XDisplay()
    {
        var existing = Environment.GetEnvironmentVariable("DISPLAY");
        if (!string.IsNullOrEmpty(existing)) { Name = existing; return; }
        // -displayfd 1: Xvfb picks a free display number and prints it once it is ready
        xvfb = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -screen 0 1280x720x24 -nolisten tcp")
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })!;
        xvfb.ErrorDataReceived += (_, _) => { };
        xvfb.BeginErrorReadLine();
        Name = ":" + xvfb.StandardOutput.ReadLine()!.Trim();
    }

    public void Dispose()
    {
        if (xvfb is null) return;
        try { xvfb.Kill(); xvfb.WaitForExit(5000); } catch (InvalidOperationException) { }
        xvfb.Dispose();
    }
}

/// <summary>Runs ScreenReplay.exe under Mono as its users do, each run with app-data folders of
/// its own and stubs/ (the ffmpeg.exe stand-in) first on PATH, and reads test-result.txt.</summary>
public sealed class ScreenReplayTests(XDisplay display) : IClassFixture<XDisplay>, IDisposable
{
    private static readonly string Root = FindRoot();
    private readonly string home = Directory.CreateTempSubdirectory("screenreplay-").FullName;

    private static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir!.FullName, "Replay.slnx"))) dir = dir.Parent;
        return dir.FullName;
    }

    /// <summary>ScreenReplay's own build output, of the configuration this test assembly was built in.</summary>
    private static string Exe()
    {
        // tests/ScreenReplay.Tests/bin/<configuration>/<framework>/
        var configuration = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)).Parent!.Name;
        return Path.Combine(Root, "002_Replay", "src", "ScreenReplay", "bin", configuration, "net48", "ScreenReplay.exe");
    }

    private string Run(bool stubs, params string[] args)
    {
        var psi = new ProcessStartInfo("mono") { UseShellExecute = false, RedirectStandardError = true };
        psi.ArgumentList.Add(Exe());
        foreach (var a in args) psi.ArgumentList.Add(a);
        psi.Environment["HOME"] = home;
        psi.Environment["XDG_CONFIG_HOME"] = Path.Combine(home, "config");   // ApplicationData
        psi.Environment["XDG_DATA_HOME"] = Path.Combine(home, "data");       // LocalApplicationData
        psi.Environment["DISPLAY"] = display.Name;
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        psi.Environment["PATH"] = stubs ? Path.Combine(Root, "stubs") + Path.PathSeparator + path : path;
        using var p = Process.Start(psi)!;
        var stderr = p.StandardError.ReadToEndAsync();
        if (!p.WaitForExit(120_000)) { p.Kill(true); Assert.Fail("ScreenReplay " + string.Join(' ', args) + " did not finish"); }
        var result = Path.Combine(home, "data", "ScreenReplay", "test-result.txt");
        Assert.True(File.Exists(result), "no test-result.txt; mono said: " + stderr.Result);
        return File.ReadAllText(result);
    }

    private static double Seconds(string video)
    {
        var psi = new ProcessStartInfo("ffprobe") { UseShellExecute = false, RedirectStandardOutput = true };
        foreach (var a in new[] { "-v", "error", "-select_streams", "v:0", "-show_entries", "format=duration", "-of", "csv=p=0", video })
            psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        var text = p.StandardOutput.ReadToEnd().Trim();
        p.WaitForExit();
        return double.Parse(text, CultureInfo.InvariantCulture);
    }

    private static string Saved(string result)
    {
        Assert.StartsWith("OK ", result);
        var path = result.Substring(3).Trim();
        Assert.True(File.Exists(path), path);
        return path;
    }

    [Fact]
    public void Selfcheck_answers_ok()
    {
        Assert.StartsWith("OK ", Run(true, "--selfcheck"));
    }

    [Fact]
    public void Test_saves_a_replay_of_about_the_recorded_seconds()
    {
        var replay = Saved(Run(true, "--test", "10"));
        // start-up takes a second or two, and the open segment's unwritten tail is left out
        Assert.InRange(Seconds(replay), 5, 10.5);
        // the GPU probe found adapter 0 (the only one the stand-in has) and kept it in config.json
        Assert.Contains("\"GpuAdapterIndex\": 0", File.ReadAllText(Path.Combine(home, "config", "ScreenReplay", "config.json")));
    }

    [Fact]
    public void Selftest_keeps_the_first_phase_across_stop_and_resume()
    {
        // two phases of 8 s: either alone gives at most ~7.5 s, both about 13 s
        var replay = Saved(Run(true, "--selftest", "16"));
        Assert.InRange(Seconds(replay), 9.5, 16.5);
    }

    [Fact]
    public void Test_stops_the_engine_when_the_restart_cannot_launch_ffmpeg()
    {
        // an ffmpeg.exe whose recording run dies at once and leaves it unlaunchable for the restart
        var ffmpeg = Path.Combine(home, "ffmpeg.exe");
        File.WriteAllText(ffmpeg, "#!/bin/sh\ncase \" $* \" in *\" -f segment \"*) chmod -x \"$0\"; exit 1;; esac\n"
            + "exec '" + Path.Combine(Root, "stubs", "ffmpeg.exe") + "' \"$@\"\n");
        File.SetUnixFileMode(ffmpeg, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Directory.CreateDirectory(Path.Combine(home, "config", "ScreenReplay"));
        File.WriteAllText(Path.Combine(home, "config", "ScreenReplay", "config.json"),
            "{\"FfmpegPath\": \"" + ffmpeg + "\", \"GpuAdapterIndex\": 0}");

        // the restart comes 7 s after the quick death; the save then finds no video
        Assert.StartsWith("FAIL ", Run(true, "--test", "10"));
        var log = File.ReadAllText(Path.Combine(home, "data", "ScreenReplay", "logs", "engine.log"));
        Assert.Contains("restart failed", log);
        // the failed restart left the engine stopped, so the test's Stop found nothing to tear down
        Assert.DoesNotContain("Stop(): tearing down", log);
    }

    [Fact]
    public void Test_without_ffmpeg_answers_fail()
    {
        Assert.StartsWith("FAIL System.Exception: ffmpeg.exe not found", Run(false, "--test", "1"));
    }

    public void Dispose()
    {
        try { Directory.Delete(home, true); } catch (IOException) { }
    }
}
