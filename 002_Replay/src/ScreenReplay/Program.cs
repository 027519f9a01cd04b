/*
 * Picks one of three modes from the first argument: a check of pure logic, a headless recording
 * test, or the normal tray application. Config is loaded and ffmpeg located before any mode runs.
 * Headless modes report one line starting with OK or FAIL in test-result.txt under the local data
 * directory, and set a nonzero exit code on failure so a script can read the outcome. A named
 * mutex held for the whole of Main marks the first instance; the tray mode and the recording tests
 * refuse to run beside another instance, while the self-check ignores it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

using NAudio.Wave;

namespace ScreenReplay;

internal static class Program
{
    /// <summary>
    /// Windows Forms needs the main thread in a single-threaded apartment for its message loop and
    /// COM-based dialogs.
    /// </summary>
    [STAThread]
    private static void Main(string[] args)
    {
        // Single instance.
        using var mutex = new Mutex(true, @"Local\ScreenReplay_SingleInstance", out bool createdNew);

        ApplicationConfiguration.Initialize();
        var cfg = Config.Load();
        // The result may be null; only the tray path stops on that with a message, while the test
        // paths pass it on and fail inside the run.
        var ffmpeg = FfmpegLocator.Find(cfg);

        // dev/debug self-check, no recording, no GUI
        if (args.Length >= 1 && (args[0] == "--selfcheck" || args[0] == "--audiotest"))
        {
            // Runs before the single-instance check, so it works while the tray app is open.
            SelfCheck();
            return;
        }

        // headless self-test: records N seconds, saves a replay, prints the path
        if (args.Length >= 1 && (args[0] == "--test" || args[0] == "--selftest"))
        {
            // createdNew is false when another process already owns the mutex.
            if (!createdNew)
            {
                // A test must never hijack a production instance's buffer or config.
                Directory.CreateDirectory(Config.LocalDir);
                File.WriteAllText(Path.Combine(Config.LocalDir, "test-result.txt"),
                    "FAIL another ScreenReplay instance is running");
                Environment.ExitCode = 1;
                return;
            }
            int seconds = 40;
            // Arguments are scanned in order and a later integer replaces an earlier one, so
            // "--test 10 mic 20" records 20 seconds with the mic on and its device setting
            // cleared.
            foreach (var a in args.Skip(1))
            {
                // bare integers only - never double.TryParse, which also accepts
                // "NaN"/"Infinity" and would freeze the 40-second wait
                if (int.TryParse(a, out var n)) seconds = n;
                else if (a == "mic") { cfg.CaptureMic = true; cfg.MicDevice = ""; }
                else if (a == "mono") { cfg.CaptureMic = true; cfg.MicDevice = ""; cfg.MicMono = true; }
            }
            // --selftest stops and resumes the engine midway; --test records in one continuous
            // run.
            if (args[0] == "--selftest") SelfTestResume(cfg, ffmpeg, seconds);
            else TestRun(cfg, ffmpeg, seconds);
            return;
        }

        if (!createdNew)
        {
            MessageBox.Show("ScreenReplay is already running — check the system tray.", "ScreenReplay");
            return;
        }
        if (ffmpeg is null)
        {
            MessageBox.Show("ffmpeg.exe not found.\n\nInstall it with:  winget install Gyan.FFmpeg\n" +
                            "or set \"FfmpegPath\" in " + Config.ConfigPath, "ScreenReplay");
            return;
        }
        // Blocks until the tray context exits; only then is the mutex disposed, so the
        // single-instance lock lasts the whole session.
        Application.Run(new TrayAppContext(cfg, ffmpeg));
    }

    /// <summary>
    /// Starts the engine, waits, cuts a replay while ffmpeg is still writing segments, then stops;
    /// the using block stops the engine even when Save throws.
    /// </summary>
    private static void TestRun(Config cfg, string? ffmpeg, int seconds)
    {
        Directory.CreateDirectory(Config.LocalDir);
        var outFile = Path.Combine(Config.LocalDir, "test-result.txt");
        try
        {
            if (ffmpeg is null) throw new Exception("ffmpeg.exe not found");
            using var engine = new RecorderEngine(cfg, ffmpeg);
            engine.Start();
            System.Threading.Thread.Sleep(seconds * 1000);
            var path = ReplaySaver.Save(cfg, ffmpeg);
            engine.Stop();
            File.WriteAllText(outFile, "OK " + path);
        }
        catch (Exception ex)
        {
            // The exception's full text, stack trace included, goes into the result file.
            File.WriteAllText(outFile, "FAIL " + ex);
            Environment.ExitCode = 1;
        }
    }

    /// <summary>Exercises pure, side-effect-free logic: mic mono/stereo mix, hotkey string parsing and
    /// config clamping. Writes to local-data so it never touches the roaming config.json.</summary>
    private static void SelfCheck()
    {
        Directory.CreateDirectory(Config.LocalDir);
        var outFile = Path.Combine(Config.LocalDir, "test-result.txt");
        var failures = new List<string>();
        var details = new List<string>();
        try
        {
            // -- mic mono vs stereo: synthetic mic is left-only at full level; after BuildChain,
            //    stereo must keep the right channel silent while mono must put the same energy in both.
            {
                // 48 kHz stereo float matches what BuildChain is fed here; 4800 frames below are a
                // tenth of a second.
                var fmt = WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);
                (double l, double r) LR(bool mono)
                {
                    // ReadFully pads with silence when the buffer runs dry, so Read can return the
                    // full request.
                    var p = new BufferedWaveProvider(fmt) { ReadFully = true };
                    var frames = new float[4800 * 2];
                    for (int i = 0; i < 4800; i++) { frames[i * 2] = 0.5f; frames[i * 2 + 1] = 0f; }
                    var bytes = new byte[frames.Length * 4];
                    Buffer.BlockCopy(frames, 0, bytes, 0, bytes.Length);
                    p.AddSamples(bytes, 0, bytes.Length);
                    var chain = AudioMixer.BuildChain(p, fmt, mono);
                    var outBuf = new float[4800 * 2];
                    int n = chain.Read(outBuf, 0, outBuf.Length);
                    // If the chain returns no samples, frms is 0, both averages become NaN, every
                    // comparison below is false and both checks fail.
                    double sl = 0, sr = 0; int frms = n / 2;
                    for (int i = 0; i < frms; i++) { sl += Math.Abs(outBuf[i * 2]); sr += Math.Abs(outBuf[i * 2 + 1]); }
                    return (sl / frms, sr / frms);
                }
                var (sl, sr) = LR(false);
                var (ml, mr) = LR(true);
                details.Add($"mic stereo(L={sl:F3},R={sr:F3}) mono(L={ml:F3},R={mr:F3})");
                // With a 0.5 left-only input, a mono mix that merely averaged the channels would
                // give 0.25 on each side and fail the 0.4 bound, so mono must copy the mic at full
                // level.
                if (!(sr < 0.01 && sl > 0.4)) failures.Add("stereo path should leave the right channel silent");
                if (!(ml > 0.4 && mr > 0.4 && Math.Abs(ml - mr) < 0.05)) failures.Add("mono path should centre the mic at full level");
            }

            // -- hotkey parsing: defaults, arbitrary combos, modifier-only rejection
            if (!HotkeyWindow.TryParse("Alt+F10", out _, out var vk) || vk != 0x79) failures.Add("Alt+F10 should parse to F10");
            // 0x31, 0x79 and 0x1B are the Windows virtual-key codes for 1, F10 and Escape.
            if (!HotkeyWindow.TryParse("Ctrl+Shift+1", out _, out var ctrlShift1) || ctrlShift1 != 0x31) failures.Add("Ctrl+Shift+1 should parse to D1 (got " + ctrlShift1 + ")");
            if (!HotkeyWindow.TryParse("Win+Esc", out _, out var winEsc) || winEsc != 0x1B) failures.Add("Win+Esc should parse to Escape");
            if (HotkeyWindow.TryParse("Alt", out _, out _)) failures.Add("a modifier alone should be rejected");
            if (HotkeyWindow.TryParse("Alt+NotAKey", out _, out _)) failures.Add("an unknown key should be rejected");
            details.Add("hotkeys ok");

            // -- config clamping: degenerate values are repaired into valid ranges
            var c = new Config { SegmentSeconds = 0, BufferMinutes = -5, Framerate = 0, MicGain = double.NaN, NvencPreset = "nonsense" };
            // Validate repairs the fields in place.
            c.Validate();
            // SegmentCount is derived from the repaired values and only reported, not checked.
            int segs = c.SegmentCount;
            if (c.SegmentSeconds < 2 || c.BufferMinutes < 1 || c.Framerate < 5) failures.Add("Validate did not clamp numeric fields");
            if (c.MicGain != 1.0) failures.Add("Validate did not repair a non-finite MicGain");
            if (c.NvencPreset != "p4") failures.Add("Validate did not repair an invalid NvencPreset");
            details.Add("config clamped (segments=" + segs + ")");
        }
        catch (Exception ex) { failures.Add("threw " + ex); }

        var summary = string.Join("; ", details);
        if (failures.Count == 0) { File.WriteAllText(outFile, "OK " + summary); return; }
        // The passing details are kept in brackets so a failure line still shows what did run.
        File.WriteAllText(outFile, "FAIL " + string.Join(" | ", failures) + "  [" + summary + "]");
        Environment.ExitCode = 1;
    }

    // headless: record, STOP (engine retains buffer dir), wait, START again (resume, no clear),
    // record again, save - proves consecutive no-restart sessions still work
    private static void SelfTestResume(Config cfg, string? ffmpeg, int seconds)
    {
        Directory.CreateDirectory(Config.LocalDir);
        var outFile = Path.Combine(Config.LocalDir, "test-result.txt");
        try
        {
            if (ffmpeg is null) throw new Exception("ffmpeg.exe not found");
            using var engine = new RecorderEngine(cfg, ffmpeg);
            // Each of the two recording phases lasts half the requested time but at least 4
            // seconds: 40 gives 20 + 20, while 5 gives 4 + 4, more than asked.
            var phase = Math.Max(4, seconds / 2);
            engine.Start();
            System.Threading.Thread.Sleep(phase * 1000);
            engine.Stop();
            // Stop must have cleared the running flag before Start can resume.
            if (engine.IsRunning) throw new Exception("engine still running after Stop()");
            engine.Start();          // resume — must not clear buffer
            if (!engine.IsRunning) throw new Exception("engine did not resume after second Start()");
            System.Threading.Thread.Sleep(phase * 1000);
            var path = ReplaySaver.Save(cfg, ffmpeg);
            engine.Stop();
            File.WriteAllText(outFile, "OK " + path);
        }
        catch (Exception ex)
        {
            File.WriteAllText(outFile, "FAIL " + ex);
            Environment.ExitCode = 1;
        }
    }
}
