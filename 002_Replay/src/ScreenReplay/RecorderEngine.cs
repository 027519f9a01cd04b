using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Wave;

namespace ScreenReplay;

/// <summary>
/// Runs one ffmpeg child that captures the screen into a ring of seg_NNN.ts files, with mixed audio
/// piped in through stdin when audio capture is on. The child is restarted with backoff if it exits
/// unexpectedly. _lock guards the process and audio state, and _logLock guards only the log writer.
/// </summary>
public sealed class RecorderEngine : IDisposable
{
    private readonly Config _cfg;
    private readonly string _ffmpeg;
    private readonly object _lock = new();
    private readonly object _logLock = new();

    private Process? _proc;
    private AudioMixer? _mixer;                   // waveIn(s) -> mixer -> loopback pipe
    private WaveFormat? _audioFormat;
    private BlockingCollection<byte[]>? _audioQueue;
    private Thread? _audioThread;
    private bool _audioActive;
    private StreamWriter? _log;
    private bool _logInitialized;
    private bool _everStarted;
    private bool _running;
    private DateTime _lastStart;
    private int _rapidFailures;
    private string? _lastErrorLine;
    public string? LastError { get { lock (_lock) return _lastErrorLine; } }

    public event Action<string>? StatusChanged;

    public bool IsRunning { get { lock (_lock) return _running; } }

    public RecorderEngine(Config cfg, string ffmpeg)
    {
        _cfg = cfg;
        _ffmpeg = ffmpeg;
    }

    public void Start()
    {
        lock (_lock)
        {
            // Calling Start again while running does nothing. _rapidFailures resets so a manual
            // start does not inherit the backoff from earlier crashes.
            if (_running) return;
            _running = true;
            _rapidFailures = 0;

            Directory.CreateDirectory(Config.BufferDir);
            Directory.CreateDirectory(Config.LogDir);
            OpenLog();

            // Segments are deleted only on the first Start of this engine instance. Later Starts
            // keep them so a pause does not lose the replay buffer.
            if (!_everStarted)
            {
                // very first run this session - clean slate
                foreach (var f in Directory.GetFiles(Config.BufferDir, "seg_*.ts"))
                    try { File.Delete(f); } catch { }
                _everStarted = true;
                Log("Start(): launching recorder (buffer cleared)");
            }
            else
            {
                PruneOutOfRangeSegments();      // normalise leftovers from an older segment count
                Log("Start(): resuming recorder (buffer kept)");
            }

            try
            {
                StartProcessLocked();
            }
            catch (Exception ex)
            {
                // Failing to launch rolls back the audio setup, the running flag and the log before
                // rethrowing, so a later Start can try again from scratch.
                Log("start failed: " + ex.Message);
                TearDownAudioLocked();
                _running = false;
                CloseLog();
                throw;
            }
        }
        StatusChanged?.Invoke("Recording");
    }

    private void OpenLog()
    {
        lock (_logLock)
        {
            try
            {
                var path = Path.Combine(Config.LogDir, "engine.log");
                // only truncate on the very first open of the session, so a Stop/Start resume
                // appends instead of destroying the previous session's diagnostics
                var mode = _logInitialized ? FileMode.Append : FileMode.Create;
                // FileShare.ReadWrite lets the log be read while it is being written. AutoFlush
                // keeps the lines on disk if the process dies.
                _log = new StreamWriter(new FileStream(path, mode, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
                _logInitialized = true;
            }
            catch { _log = null; }
        }
    }

    private void CloseLog()
    {
        lock (_logLock)
        {
            try { _log?.Dispose(); } catch { }
            _log = null;
        }
    }

    /// <summary>Delete buffer segments left over from a run with a larger segment count, so a lowered
    /// max-segments setting actually shrinks the buffer instead of being ignored on resume.</summary>
    private void PruneOutOfRangeSegments()
    {
        try
        {
            // Example: with 20 segments in the ring, the valid indexes are 0 to 19, so seg_025.ts
            // from an earlier larger ring gets deleted.
            int max = _cfg.SegmentCount;
            foreach (var f in Directory.GetFiles(Config.BufferDir, "seg_*.ts"))
                if (TryParseSegmentIndex(f, out int idx) && idx >= max)
                    try { File.Delete(f); } catch { }
        }
        catch { }
    }

    /// <summary>Where ffmpeg's segment muxer should restart numbering on a resume. Writing from seg_000
    /// after a wrap would put new footage *earlier* in the write order than the survivors and corrupt
    /// replays cut across the boundary. Continuing past the newest survivor keeps new data ahead.</summary>
    private int NextSegmentIndex()
    {
        try
        {
            // Write time is used instead of the index because after a wrap the highest index is
            // not the newest file.
            var newest = new DirectoryInfo(Config.BufferDir).GetFiles("seg_*.ts")
                                                             .OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault();
            if (newest is not null && TryParseSegmentIndex(newest.FullName, out int idx))
                return (idx + 1) % Math.Max(1, _cfg.SegmentCount);
        }
        catch { }
        return 0;
    }

    private static bool TryParseSegmentIndex(string path, out int index) =>
        int.TryParse(Path.GetFileNameWithoutExtension(path).AsSpan("seg_".Length), out index);

    public void Stop()
    {
        Process? proc;
        Thread? audioThread;
        bool audioStdin;
        lock (_lock)
        {
            if (!_running) return;
            _running = false;
            proc = _proc;
            audioStdin = _audioActive;
            audioThread = _audioThread;
            _audioThread = null;
            Log("Stop(): tearing down (proc=" + (proc is null ? "null" : "alive") + ")");
            // Audio is torn down while the lock is held, but the writer thread is joined outside
            // it, so the thread's own logging and queue work cannot deadlock against Stop.
            TearDownAudioLocked(); // stops mixer, signals writer to exit (pipe closes -> ffmpeg gets EOF)
        }

        audioThread?.Join(2000);

        if (proc is not null)
        {
            try
            {
                // The handler is detached first so the intentional exit below is not treated as a
                // crash and restarted.
                proc.Exited -= OnProcessExited;
                if (!audioStdin && !proc.HasExited)
                {
                    // graceful quit only works if stdin is free; with piped audio, 'q' isn't read.
                    // ffmpeg writes only .ts segments (no trailer), so a hard kill leaves everything usable.
                    proc.StandardInput.Write('q');
                    proc.StandardInput.Close();
                    proc.WaitForExit(5000);
                }
                // The process is killed if the 'q' request timed out, or if stdin was the audio
                // pipe.
                if (!proc.HasExited) proc.Kill(entireProcessTree: true);
                proc.WaitForExit(5000);
            }
            catch { }
            finally { try { proc.Dispose(); } catch { } }
        }

        lock (_lock)
        {
            _proc = null;
            Log("engine stopped");
        }
        CloseLog();

        StatusChanged?.Invoke("Paused");
    }

    public void Dispose()
    {
        Stop();
        CloseLog();
    }

    public void SetMicGain(double gain)
    {
        // These mic setters affect only a live mixer. While stopped they do nothing, and the next
        // start takes its settings from _cfg.
        lock (_lock) { var m = _mixer; if (m is not null) m.SetGain(gain); }
    }

    public void SetMicMuted(bool muted)
    {
        lock (_lock) { var m = _mixer; if (m is not null) m.SetMuted(muted); }
    }

    public void SetMicMono(bool mono)
    {
        lock (_lock) { var m = _mixer; if (m is not null) m.SetMono(mono); }
    }

    public void ReconfigureMic(bool enabled, string device)
    {
        lock (_lock) { var m = _mixer; if (m is not null) m.ReconfigureMic(enabled, device); }
    }

    private void StartProcessLocked()
    {
        _lastStart = DateTime.UtcNow;
        // Audio is optional. If mixer setup fails the ffmpeg command is built without the pipe
        // input or the audio map.
        _audioActive = _cfg.CaptureAudio && TrySetUpAudioLocked();

        var psi = new ProcessStartInfo(_ffmpeg)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardError = true,
        };
        int adapter = ResolveAdapterLocked();
        var args = psi.ArgumentList;
        args.Add("-hide_banner");
        args.Add("-loglevel"); args.Add("warning");
        args.Add("-y");
        // one D3D11 device on the chosen adapter, shared by ddagrab (filter graph) and h264_nvenc (output)
        args.Add("-init_hw_device"); args.Add($"d3d11va=gpu:{adapter}");

        if (_audioActive)
        {
            var af = _audioFormat!;
            args.Add("-thread_queue_size"); args.Add("512");
            // -itsoffset must come before the -i it applies to. Milliseconds are converted to
            // seconds, so 150 ms becomes "0.15".
            if (_cfg.AudioOffsetMs != 0)
            {
                args.Add("-itsoffset"); args.Add((_cfg.AudioOffsetMs / 1000.0).ToString(CultureInfo.InvariantCulture));
            }
            args.Add("-f"); args.Add("f32le");
            args.Add("-ar"); args.Add(af.SampleRate.ToString(CultureInfo.InvariantCulture));
            args.Add("-ac"); args.Add(af.Channels.ToString(CultureInfo.InvariantCulture));
            args.Add("-i"); args.Add("pipe:0");
        }

        args.Add("-filter_complex");
        args.Add($"ddagrab=output_idx={_cfg.DisplayIndex}:framerate={_cfg.Framerate}[v]");

        args.Add("-map"); args.Add("[v]");
        // When audio is present the pipe is input 0, because the video comes from a filter source
        // rather than an -i input.
        if (_audioActive) { args.Add("-map"); args.Add("0:a"); }

        args.Add("-c:v"); args.Add("h264_nvenc");
        args.Add("-preset"); args.Add(_cfg.NvencPreset);
        args.Add("-rc"); args.Add("vbr");
        args.Add("-cq"); args.Add(_cfg.VideoCq.ToString(CultureInfo.InvariantCulture));
        args.Add("-b:v"); args.Add("0");                       // quality-driven
        // The GOP is two seconds of frames (60 at 30 fps), which gives each segment cut a nearby
        // keyframe to start from.
        args.Add("-g"); args.Add((_cfg.Framerate * 2).ToString(CultureInfo.InvariantCulture)); // keyframe every 2s
        args.Add("-bf"); args.Add("2");
        if (_audioActive)
        {
            args.Add("-c:a"); args.Add("aac");
            args.Add("-b:a"); args.Add($"{_cfg.AudioBitrateKbps}k");
        }

        args.Add("-f"); args.Add("segment");
        args.Add("-segment_time"); args.Add(_cfg.SegmentSeconds.ToString(CultureInfo.InvariantCulture));
        args.Add("-segment_wrap"); args.Add(_cfg.SegmentCount.ToString(CultureInfo.InvariantCulture));
        // -reset_timestamps lets every segment start at zero, so the concat demuxer can join them
        // in any order.
        args.Add("-segment_start_number"); args.Add(NextSegmentIndex().ToString(CultureInfo.InvariantCulture));
        args.Add("-reset_timestamps"); args.Add("1");
        args.Add("-segment_format"); args.Add("mpegts");
        args.Add(Path.Combine(Config.BufferDir, "seg_%03d.ts"));

        Log("starting: " + _ffmpeg + " " + string.Join(' ', args));

        var p = new Process { StartInfo = psi, EnableRaisingEvents = true };
        p.ErrorDataReceived += (_, e) =>
        {
            if (e.Data == null) return;
            Log(e.Data);
            // These two substrings match "Error", "error", "Failed" and "failed" without a
            // case-insensitive comparison.
            if (e.Data.Contains("rror", StringComparison.Ordinal) ||
                e.Data.Contains("ailed", StringComparison.Ordinal))
            { lock (_lock) _lastErrorLine = e.Data.Trim(); }
        };
        p.Exited += OnProcessExited;
        p.Start();
        _proc = p;
        // The child is attached to the job right after it starts, which keeps the window in which
        // it could outlive this process short.
        ChildJob.Attach(p);   // so a crashed ScreenReplay can't leave a capturing child behind
        p.BeginErrorReadLine();

        // wire audio into ffmpeg: a writer thread pumps mixed frames into the pipe, and it is
        // the ONLY thing that writes the pipe - padding with silence when the mixer starves the timeline,
        // so a muted mic or a briefly idle loopback device can't let audio drift out of sync
        if (_audioActive)
        {
            var sink = p.StandardInput.BaseStream;
            var q = _audioQueue!;
            var fmt = _audioFormat!;
            _audioThread = new Thread(() => AudioWriterLoop(sink, q, fmt.AverageBytesPerSecond, fmt.BlockAlign))
            { IsBackground = true, Name = "audio-writer" };
            _audioThread.Start();
            // The mixer starts only after the writer thread exists, so blocks it produces are not
            // dropped for lack of a consumer.
            _mixer!.Begin(_cfg);
        }
    }

    /// <summary>Returns the adapter ddagrab should capture from, probing the GPUs once if the answer
    /// isn't cached. ddagrab's own default is adapter 0, which on a hybrid machine is often a dGPU
    /// with no connected display.</summary>
    private int ResolveAdapterLocked()
    {
        if (_cfg.GpuAdapterIndex >= 0) return _cfg.GpuAdapterIndex;
        Log("no GPU adapter cached; probing for one that can capture and encode…");
        int found = GpuAdapter.Probe(_ffmpeg, _cfg.DisplayIndex, Log);
        if (found >= 0)
        {
            _cfg.GpuAdapterIndex = found;
            _cfg.Save();
            return found;
        }
        Log("gpu probe found no usable adapter; falling back to adapter 0");
        return 0;
    }

    /// <summary>Opens the mixer; on failure logs and continues without audio (video must not break).</summary>
    private bool TrySetUpAudioLocked()
    {
        try
        {
            _mixer = new AudioMixer(_cfg, Log);
            _audioFormat = _mixer.OutputFormat;
            // A bounded queue of 256 chunks: when it is full, TryAdd drops the chunk instead of
            // blocking the capture callback.
            _audioQueue = new BlockingCollection<byte[]>(256);
            _mixer.BlockReady += OnMixedAudio;
            return true;
        }
        catch (Exception ex)
        {
            Log("audio setup failed, continuing without audio: " + ex.Message);
            TearDownAudioLocked();
            return false;
        }
    }

    private void OnMixedAudio(byte[] chunk)
    {
        var q = _audioQueue;
        if (q == null) return;
        try { q.TryAdd(chunk); }
        catch (InvalidOperationException) { }   // queue completed between the null check and TryAdd
    }

    /// <summary>Pumps mixed frames into ffmpeg paced at exactly real-time against the session clock.</summary>
    private void AudioWriterLoop(Stream sink, BlockingCollection<byte[]> queue, int bytesPerSecond, int blockAlign)
    {
        // silence block used to fill gaps in the audio timeline
        int maxBlockBytes = blockAlign * 64;
        // The silence buffer is at least a quarter second of audio or 64 frames, whichever is
        // larger, so one write can fill a sizeable gap.
        var silence = new byte[Math.Max(bytesPerSecond / 4, maxBlockBytes)];
        long written = 0;
        long lastLog = 0;
        var clock = new Stopwatch();

        // quantised to whole frames, or fed = floor(elapsedSeconds * bytesPerSecond) can drift off
        // multiples of blockAlign and then sink.Write splits a frame mid-stream
        // — channel-shifting every sample afterwards, i.e. sustained noise rather than a transient click
        long WallBytes()
        {
            var b = (long)(clock.Elapsed.TotalSeconds * bytesPerSecond);
            return b - (b % blockAlign);
        }

        try
        {
            // The lead silence is added to 'written' but the clock starts after it, so the pipe
            // starts 64 frames ahead of wall time.
            sink.Write(silence, 0, maxBlockBytes);   // lead silence covers ffmpeg's startup
            // discard whatever the mixer captured while ffmpeg was starting (would otherwise play back-to-back)
            while (queue.TryTake(out _, 0)) { }
            written = maxBlockBytes;
            clock.Start();                  // epoch = when audio delivery resumes

            while (true)
            {
                var got = queue.TryTake(out var chunk, 100);
                // The loop ends only when CompleteAdding has been called and the queue is empty. A
                // plain timeout falls through to the silence fill.
                if (!got && queue.IsCompleted) break;

                if (got)
                {
                    // a resumed or de-stalled stream delivers a burst - drop chunks once the pipe
                    // is more than a second ahead of real-time
                    if (written - WallBytes() < bytesPerSecond) { sink.Write(chunk, 0, chunk.Length); written += chunk.Length; }
                }
                else
                {
                    var deficit = WallBytes() - written;   // audio starved the video timeline
                    // Silence is padded only once the gap exceeds 0.3 s. The fill leaves a 0.1 s
                    // gap, so data arriving late does not push the pipe ahead. Example: at 384000
                    // B/s, a 200000 B deficit gets 161600 B of silence.
                    if (deficit > bytesPerSecond * 3 / 10)
                    {
                        var fill = Math.Min(deficit - bytesPerSecond / 10, silence.Length);
                        fill -= fill % blockAlign;
                        if (fill > 0) { sink.Write(silence, 0, (int)fill); written += fill; }
                    }
                }

                if (clock.ElapsedMilliseconds - lastLog >= 15_000)
                {
                    lastLog = clock.ElapsedMilliseconds;
                    Log($"audio pace: written={written / (double)bytesPerSecond:F1}s wall={clock.Elapsed.TotalSeconds:F1}s queued={queue.Count}");
                }
            }
            sink.Flush();
        }
        catch
        {
            // pipe closed (ffmpeg gone) - fine
        }
        finally
        {
            try { sink.Close(); } catch { }
        }
    }

    private void TearDownAudioLocked()
    {
        _audioActive = false;
        if (_mixer is not null)
        {
            _mixer.BlockReady -= OnMixedAudio;
            try { _mixer.Dispose(); } catch { }
            _mixer = null;
        }
        _audioFormat = null;
        try { _audioQueue?.CompleteAdding(); } catch { }
        _audioQueue = null;
    }

    private void OnProcessExited(object? sender, EventArgs e)
    {
        var dead = sender as Process;
        int? exitCode = null;
        try { exitCode = dead?.ExitCode; } catch { }

        TimeSpan delay;
        bool errored;
        lock (_lock)
        {
            if (!_running) return;
            // When a restart replaces the process, an Exited event from the old one must not tear
            // down the new one.
            if (!ReferenceEquals(dead, _proc)) return;   // stale event from a superseded restart attempt
            _audioThread = null;
            TearDownAudioLocked();
            _proc = null;
            bool rapid = (DateTime.UtcNow - _lastStart) < TimeSpan.FromSeconds(10);
            _rapidFailures = rapid ? _rapidFailures + 1 : 0;
            // Each immediate death within 10 s of starting adds 5 s to the wait: 2, 7, 12, 17 and
            // so on, up to 30 s. A run that lasted longer resets the wait to 2 s.
            delay = TimeSpan.FromSeconds(Math.Min(30, 2 + _rapidFailures * 5));
            Log($"ffmpeg exited unexpectedly (exit code {exitCode?.ToString() ?? "?"}); restarting in {delay.TotalSeconds:0}s");

            // If it keeps dying in ddagrab itself, the cached adapter answer may have gone
            // stale (driver update, display reconfigured) — forget it so the next start re-probes.
            if (_rapidFailures == 2 && _cfg.GpuAdapterIndex >= 0)
            {
                Log("repeated immediate failures; clearing the cached GPU adapter to re-probe");
                _cfg.GpuAdapterIndex = -1;
                _cfg.Save();
            }
            errored = _rapidFailures >= 3;
        }

        StatusChanged?.Invoke(errored ? "Error" : "Recorder restarting…");

        Task.Delay(delay).ContinueWith(_ =>
        {
            try { dead?.Dispose(); } catch { }
            var status = "Recording";
            lock (_lock)
            {
                // The restart is skipped if Stop ran during the delay, or if something else has
                // already started a process.
                if (!_running || _proc != null) return;
                try
                {
                    StartProcessLocked();   // restart WITHOUT clearing so the replay buffer survives
                }
                catch (Exception ex)
                {
                    // A failed restart rolls back as a failed Start does, so the engine shows as
                    // stopped and resuming it tries again from scratch.
                    Log("restart failed: " + ex.Message);
                    TearDownAudioLocked();
                    _running = false;
                    CloseLog();
                    status = "Error";
                }
            }
            StatusChanged?.Invoke(status);
        });
    }

    private void Log(string line)
    {
        lock (_logLock)
        {
            // swallow every failure so logging can never throw on the ffmpeg stderr thread
            try { _log?.WriteLine($"[{DateTime.Now:HH:mm:ss}] {line}"); }
            catch { /* log file gone / disk full - drop the line */ }
        }
    }
}
