using System.Diagnostics;
using System.Runtime.InteropServices;
using Vortice.Direct3D11;
using Vortice.MediaFoundation;

namespace Replay.Recording;

/// <summary>Records fixed-length MP4 segments of a monitor or a window.
/// StartAsync to begin, StopAsync to end.</summary>
public sealed partial class ScreenRecorder(
    RecorderOptions options,
    Action<RecorderEvent>? report = null) : IAsyncDisposable
{
    public SegmentStore Store { get; } = new(options.Folder);
    public bool IsRunning { get; private set; }
    /// <summary>The target being recorded.</summary>
    public CaptureTarget? Target { get; private set; }
    public VideoSize? OutputSize { get; private set; }
    public bool FellBack { get; private set; }
    public bool FrameRateFellBack { get; private set; }
    /// <summary>The frame rate in use; the encoder may have fallen back from what was asked.</summary>
    public int ActualFrameRate => options.FrameRate;
    /// <summary>The codec in use ("" until one is made).</summary>
    public string ActualCodec { get; private set; } = "";
    /// <summary>Bits per second of the current segment's video.</summary>
    public int ActualBitrate { get; private set; }
    /// <summary>For the last ten-second window: frames given to the encoder, and frames
    /// skipped because it could not take them in time. Not cumulative.</summary>
    public (int Frames, int Behind) Pace { get; private set; }

    /// <summary>Turns saving everything on or off while running. Same effect as the option at
    /// start, but the caller may already have it.</summary>
    public void SetSkipUnrecorded(bool value) => skipUnrecorded = value;
    volatile bool skipUnrecorded = options.SkipUnrecorded;
    RecorderOptions options = options;

    readonly Action<RecorderEvent> report = report ?? (_ => { });
    /// <summary>Raised when the recording ends on an error, unless the caller was stopping it.</summary>
    public event EventHandler<Exception>? Faulted;
    public event EventHandler<Exception>? CodecFallback;

    void Report(string level, string code, string message)
    {
        // A caller's handler must not end the recording.
        try { report(new(level, code, message)); } catch (Exception) { } // a caller's handler must not end the recording
    }

    #region start and stop
    Gpu? gpu;
    ScreenCapture? capture;
    /// <summary>A capture started for a changed HDR state or a renewal, settling in the background
    /// until it has a picture. Written by the source thread, taken by the clock thread.</summary>
    ScreenCapture? ready;
    Thread? sourceThread;
    /// <summary>Set by the root when something that may change the display's colour happens;
    /// the source thread checks with Windows then and restarts only if it has.</summary>
    volatile bool displayChanged;
    FrameConverter? converter;
    /// <summary>Null when the size cannot be thumbnailed; recording does not need it.</summary>
    Thumbnailer? thumbnailer;
    IMFVideoSampleAllocatorEx? allocator;
    Thread? clockThread, audioThread;
    volatile bool stopAsked, videoDone;
    /// <summary>Asked by FlushAsync; the clock thread closes the segment written so far then.</summary>
    TaskCompletionSource? flushAsked;
    TaskCompletionSource? stopped;
    EncodeSettings? encode;
    VideoEncoder? encoder;
    volatile bool stopRequestedByCaller;
    int audioSources;
    long t0;
    long qpcAtUtc;
    DateTimeOffset utcAtQpc;

    public async Task StartAsync(CaptureTarget target, CancellationToken cancel = default)
    {
        if (IsRunning) return;
        await Task.Run(() =>
        {
            try { StartCore(target); }
            catch { TearDown(); throw; }
        }, cancel);
    }

    void StartCore(CaptureTarget target)
    {
        // Leftover files from an earlier run that did not finish are removed before new ones are
        // written.
        Store.DeleteUnfinished();
        Target = target;
        stopAsked = false; videoDone = false;
        displayChanged = false;
        renewAsked = null;

        gpu = new();
        // What the display shows before the capture starts decides whether it captures in FP16.
        var display = DisplayColor.Of(MonitorOf(target));
        Report("info", "display.color", Describe(display));
        capture = MakeCapture(target, display);
        capture.Start();
        // Without a first frame the size is unknown, so the start fails after 5 s and the partial
        // setup is torn down.
        if (!capture.FirstFrame.Wait(TimeSpan.FromSeconds(5)))
            throw new TimeoutException("no picture came from the capture in 5 s");

        var size = VideoSize.Fit(capture.Width, capture.Height, options.MaxHeight);
        OutputSize = size;
        audioSources = target.IsWindow
            ? (options.SystemAudio != false ? 1 : 0)
            : (options.SystemAudio != false ? 1 : 0) + (options.Microphone != false ? 1 : 0);

        // Once HEVC has failed it is not tried again on later starts.
        bool wantHevc = string.Equals(options.Codec, "HEVC", StringComparison.OrdinalIgnoreCase) && !FellBack;
        SegmentWriter? writer;
        try { writer = MakeWriter(size, wantHevc); }
        catch (Exception e) when (options.FrameRate > 60)
        {
            Report("warning", "video.frameRateUnavailable", $"{options.FrameRate} fps could not be encoded: {e.Message}");
            FrameRateFellBack = true;
            options = options with { FrameRate = 60 };
            try { writer = MakeWriter(size, wantHevc); }
            catch (Exception again) when (wantHevc)
            { FellBack = true; Report("warning", "video.hevcUnavailable", "HEVC encoder could not be made: " + again.Message); CodecFallback?.Invoke(this, again); writer = MakeWriter(size, false); }
        }
        catch (Exception e) when (wantHevc)
        {
            FellBack = true;
            Report("warning", "video.hevcUnavailable", "HEVC encoder could not be made: " + e.Message);
            CodecFallback?.Invoke(this, e);
            writer = MakeWriter(size, false);
        }
        ActualCodec = writer.Settings.Hevc ? "HEVC" : "H264";
        ActualBitrate = writer.Settings.Bitrate;
        encode = writer.Settings;

        converter = new(gpu, size.Width, size.Height, options.FrameRate);
        try { thumbnailer = new(gpu, size.Width, size.Height, options.FrameRate); }
        catch (Exception e) { Report("warning", "thumbnails.unavailable", e.Message); }
        allocator = MakeAllocator(gpu, size);
        stopped = new(TaskCreationOptions.RunContinuationsAsynchronously);
        IsRunning = true;
        utcAtQpc = DateTimeOffset.UtcNow;
        qpcAtUtc = Native.NowHns();

        clockThread = new(() => ClockLoop(writer!)) { IsBackground = true, Name = "recorder clock", Priority = ThreadPriority.Highest };
        clockThread.Start();
        sourceThread = new(SourceLoop) { IsBackground = true, Name = "recorder source" };
        sourceThread.Start();
        Report("info", "recorder.started", $"{ActualCodec} {size.Width}x{size.Height} {options.FrameRate} fps {ActualBitrate / 1000} kbps, {audioSources} sound source(s), GPU {gpu.AdapterName}");
    }
    #endregion

    /// <summary>The monitor the target is on: a window's, or the monitor itself.</summary>
    static nint MonitorOf(CaptureTarget target) =>
        target.IsWindow ? WindowShown.MonitorOf(target.Window) : target.Monitor;

    string Describe(DisplayColor display) =>
        (display.Hdr ? $"HDR, SDR white {display.SdrWhiteNits:0} nits, peak {display.PeakNits:0} nits" : "SDR")
        + (options.ForceHdr && !display.Hdr ? " (FP16 capture forced)" : "");

    ScreenCapture MakeCapture(CaptureTarget target, DisplayColor display)
    {
        var c = new ScreenCapture(gpu!, target, options.FrameRate, display.Hdr || options.ForceHdr, display,
            msg => Report("warning", "capture.frameError", msg),
            msg => Report("info", "capture.resized", msg));
        // Only a capture of the recording's own target ends the recording when it closes.
        if (target == Target)
            c.Closed += () =>
            {
                Report("warning", "capture.closed", "the captured " + (target.IsWindow ? "window" : "monitor") + " is gone");
                stopAsked = true;
                faultOnStop = new InvalidOperationException("the capture target closed");
            };
        return c;
    }

    /// <summary>Asks the source thread to look at Windows again; it restarts the capture only if
    /// the display really changed. Called by the root whenever something that might have.</summary>
    public void DisplayChanged() => displayChanged = true;

    /// <summary>Asks the source thread to replace the capture, for instance when DWM keeps
    /// sending the old one's frames. The reason goes in the log line.</summary>
    volatile string? renewAsked;
    Exception? faultOnStop;

    public void RenewCapture(string why) => renewAsked = why;

    /// <summary>The root says the screen changed. Counts as activity just like input does.</summary>
    long changedAt;
    public void ScreenChanged() => Volatile.Write(ref changedAt, Native.NowHns());

    /// <summary>Follows Windows' answer about the display instead of judging a frame, checking it
    /// every 2 s or when asked. Replaces the capture when HDR turns on or off, when a renewal is
    /// asked for, or when the capture stalls; restarts the recorder when renewals do not help.</summary>
    void SourceLoop()
    {
        try
        {
            var target = Target!;
            nint monitor = MonitorOf(target);
            var display = capture!.Display;
            long lastCheck = Native.NowHns();
            bool captureHdr = capture.Hdr;
            var current = capture;
            ScreenCapture? pending = null;
            long asked = 0;
            var stall = new StallWatcher(current.Frames, Native.NowHns());
            bool pendingTrustedState = false;
            bool testStall = Environment.GetEnvironmentVariable("REPLAY_TEST_STALL") is not null;
            bool testStallRealInput = Environment.GetEnvironmentVariable("REPLAY_TEST_STALL_REAL_INPUT") == "1";
            try
            {
                while (!stopAsked)
                {
                    Thread.Sleep(100);
                    long nowHns = Native.NowHns();
                    long inputHns = options.Activity?.LastHns ?? 0;
                    long screenHns = Volatile.Read(ref changedAt);
                    // In tests every moment counts as activity, unless real input is asked for.
                    long observeHns = testStall && !testStallRealInput ? nowHns : Math.Max(inputHns, screenHns);
                    stall.Observe(current.Frames, nowHns, observeHns);
                    string? renewReason = null;
                    bool renewStartedStall = false;
                    // A renewal request is held back while a replacement is still settling, and
                    // taken only once DisplayMemory is trusted, so it is not lost before it can be
                    // acted on.
                    var renewHeld = pending is null ? renewAsked : null;
                    if (renewHeld is not null && DisplayMemory.Trusted)
                    { renewAsked = null; renewReason = renewHeld; }
                    if (pending is null && renewReason is null)
                    {
                        // A stall counts only while the screen is on, and never for a window capture.
                        var stallAction = stall.Evaluate(
                            nowHns,
                            (!target.IsWindow && DisplayMemory.ScreenIsOn) || testStall);
                        if (stallAction == StallAction.Restart)
                        {
                            int reason = gpu?.DeviceRemovedReason ?? 0;
                            Report("warning", "capture.restarting",
                                $"renewed capture stalled again without producing live frames (frames={current.Frames}, noFrame={(nowHns - stall.LastFrameAt) / 1e7:0.0}s, deviceRemoved=0x{reason:X8}): restarting recorder");
                            faultOnStop = new CaptureStalledException("the capture stalled again after renewal");
                            stopAsked = true;
                            // Setting stopAsked also ends the clock thread, which then closes the
                            // open segment and raises Faulted with faultOnStop.
                            break; // leave the screen poll; the post-loop disposal clears pending
                        }
                        if (stallAction == StallAction.Renew)
                        {
                            int reason = gpu?.DeviceRemovedReason ?? 0;
                            string cause = screenHns >= inputHns ? "fg/desktop" : "input";
                            renewReason = $"no new frame in {(nowHns - stall.LastFrameAt) / 1e7:0.0} s though {cause} changed {(nowHns - stall.PokedSince) / 1e7:0.0} s ago (frames={current.Frames}, streak={stall.StallStreak}, deviceRemoved=0x{reason:X8})";
                            renewStartedStall = true;
                        }
                    }
                    bool dueTick = displayChanged || nowHns - lastCheck >= 2 * TimeSpan.TicksPerSecond;
                    if (dueTick)
                    {
                        displayChanged = false;
                        lastCheck = nowHns;
                        var now = DisplayColor.Of(monitor);
                        if (now != display)
                        {
                            display = now;
                            Report("info", "display.color", Describe(display));
                            current.Display = display;
                        }
                    }
                    bool wantHdr = display.Hdr || options.ForceHdr;
                    // A replacement made for the other HDR state is useless once the wanted state
                    // flips back, so it is dropped and a new one may be asked for on this pass.
                    if (pending is not null && pending.Hdr != wantHdr)
                    {
                        pending.Dispose(); pending = null; pendingTrustedState = false;
                    }
                    if (pending is not null)
                    {
                        if (pending.FirstFrame.IsSet)
                        {
                            // The settled capture is handed to the clock thread through ready; if
                            // the clock thread has not yet taken an earlier one, that one is
                            // disposed here, since only the newest is wanted.
                            var old = Interlocked.Exchange(ref ready, pending);
                            old?.Dispose();
                            captureHdr = pending.Hdr;
                            current = pending;
                            // The swap restarts the stall watch from the new capture's frame
                            // count, and tells it whether this replacement came from a stall, so a
                            // later stall can count as repeated.
                            stall.NoteSwapped(current.Frames, nowHns, pendingTrustedState);
                            Report("info", "capture.source", $"{pending.Width}x{pending.Height}" + (pending.Hdr ? " FP16" : "") + $", after {(nowHns - asked) / TimeSpan.TicksPerMillisecond} ms");
                            pending = null; pendingTrustedState = false;
                        }
                        else if (nowHns - asked > 15 * TimeSpan.TicksPerSecond / 10)
                        {
                            // The new capture gave no picture: it is dropped and the one in use
                            // kept. When the stall watcher says the failures go on, the recorder
                            // restarts instead.
                            int reason = gpu?.DeviceRemovedReason ?? 0;
                            Report("warning", "capture.sourceFailed",
                                $"no picture in 1.5 s from the new capture (deviceRemoved=0x{reason:X8}, failures={stall.SourceFailures + 1}): the one in use kept");
                            pending.Dispose(); pending = null;
                            bool failedAfterStall = pendingTrustedState;
                            pendingTrustedState = false;
                            // Failed replacements are counted by the stall watcher; when it
                            // reports that they keep failing, the recorder is stopped with a fault
                            // so it can be restarted.
                            if (stall.NoteSourceFailed(nowHns, failedAfterStall, DisplayMemory.ScreenIsOn || testStall))
                            {
                                Report("warning", "capture.restarting",
                                    $"renewed capture gave no picture twice (deviceRemoved=0x{reason:X8}): restarting recorder");
                                faultOnStop = new CaptureStalledException("the capture stayed stalled after renewal failed twice");
                                stopAsked = true;
                                break; // leave the screen poll; the post-loop disposal clears pending
                            }
                        }
                    }
                    // No second replacement while one is still coming.
                    if (pending is null && renewReason is not null)
                    {
                        stall.NoteRenewStarted(nowHns);
                        Report("info", "capture.renew", renewReason);
                    }
                    // HDR changes act only on a display check tick, while a renewal acts at once;
                    // both wait until no replacement is pending.
                    if (pending is null && (wantHdr != captureHdr && dueTick || renewReason is not null))
                    {
                        // asked is set before Start so the 1.5 s give-up timer measures from this
                        // request; pendingTrustedState remembers whether a stall started it.
                        try { pending = MakeCapture(target, display); asked = nowHns; pendingTrustedState = renewStartedStall; pending.Start(); }
                        catch (Exception e)
                        {
                            pending?.Dispose(); pending = null; pendingTrustedState = false;
                            Report("warning", "capture.closed", "the recording's target cannot be captured again: " + e.Message);
                            faultOnStop = e; stopAsked = true;
                        }
                    }
                }
            }
            finally { pending?.Dispose(); }
        }
        catch (Exception e) { Report("error", "capture.sourceLoop", e.ToString()); }
    }

    SegmentWriter MakeWriter(VideoSize size, bool hevc)
    {
        int bitrate = Bitrate.For(size.Width, size.Height, options.FrameRate, options.Quality, hevc ? "HEVC" : "H264");
        var settings = new EncodeSettings(size.Width, size.Height, options.FrameRate, bitrate, hevc, audioSources > 0);
        if (encoder is not null && encoder.Settings != settings) { encoder.Dispose(); encoder = null; }
        encoder ??= VideoEncoder.Create(gpu!, settings);
        return SegmentWriter.Create(encoder, options.Folder, audioSources);
    }

    static IMFVideoSampleAllocatorEx MakeAllocator(Gpu gpu, VideoSize size)
    {
        var a = new IMFVideoSampleAllocatorEx(MediaFactory.MFCreateVideoSampleAllocatorEx(typeof(IMFVideoSampleAllocatorEx).GUID));
        a.SetDirectXManager(gpu.Manager);
        using var attrs = MediaFactory.MFCreateAttributes(1);
        attrs.Set(Native.SA_D3D11_BINDFLAGS, (uint)BindFlags.RenderTarget);
        using var type = MediaFactory.MFCreateMediaType();
        type.Set(Native.MT_MAJOR_TYPE, Native.MediaType_Video);
        type.Set(Native.MT_SUBTYPE, Native.VideoFormat_NV12);
        type.Set(Native.MT_FRAME_SIZE, Native.Pack((uint)size.Width, (uint)size.Height));
        type.Set(Native.MT_INTERLACE_MODE, (uint)Native.MFVideoInterlace_Progressive);
        type.Set(Native.MT_PIXEL_ASPECT_RATIO, Native.Pack(1, 1));
        // The pool holds 2 to 6 NV12 render-target samples of the output size, which the converter
        // writes into.
        a.InitializeSampleAllocatorEx(2, 6, attrs, type);
        return a;
    }

    #region combining
    sealed class Open
    {
        public required SegmentWriter Writer;
        public long StartHns, AudioStart, DurationHns, ClosedAt;
        public TaskCompletionSource? Flushed;
        /// <summary>Set when the segment closes: the audio frame it ends at.</summary>
        public long AudioEnd = long.MaxValue;
    }

    readonly object segmentsGate = new();
    readonly List<Open> segments = new();
    readonly List<Task> closing = new();

    /// <summary>
    /// At 60 fps, 10,000,000 / 60 rounds to 166,667 ticks per frame.
    /// </summary>
    long Period => (long)Math.Round(10_000_000.0 / options.FrameRate);
    /// <summary>
    /// Audio frames are counted at 48 kHz from t0; 1 s (10,000,000 ticks) after t0 is frame 48,000.
    /// </summary>
    long AudioFrameOf(long hns) => (long)Math.Round((hns - t0) * 48000.0 / TimeSpan.TicksPerSecond);
    /// <summary>
    /// QPC times map to wall clock through one pair of readings taken at start.
    /// </summary>
    DateTimeOffset UtcOf(long hns) => utcAtQpc + TimeSpan.FromTicks(hns - qpcAtUtc);

    /// <summary>
    /// Sleeps until untilHns on the clock of Native.NowHns or until the capture publishes a frame,
    /// whichever comes first. The waitable timer is set relative to now; without it (no
    /// high-resolution timer on this Windows) the wait's own millisecond timeout, rounded up, stands in.
    /// </summary>
    static unsafe void Wait(nint timer, long untilHns, nint frameEvent)
    {
        long due = untilHns - Native.NowHns();
        if (due <= 0) return;
        nint* handles = stackalloc nint[2] { frameEvent, timer };
        bool timed = timer != 0 && Native.SetWaitableTimer(timer, -due, 0, 0, 0, false);
        Native.WaitForMultipleObjects(timed ? 2u : 1u, handles, false, timed ? Native.INFINITE : (uint)((due + 9_999) / 10_000));
    }

    void ClockLoop(SegmentWriter first)
    {
        uint taskIndex = 0;
        nint mmcss = Native.AvSetMmThreadCharacteristics("Capture", ref taskIndex);
        // A high-resolution waitable timer paces the frames.
        nint timer = Native.CreateWaitableTimerEx(nint.Zero, nint.Zero, Native.CREATE_WAITABLE_TIMER_HIGH_RESOLUTION, Native.TIMER_ALL_ACCESS);
        Exception? fault = null;
        Open? open = null;
        Task<SegmentWriter>? nextSegment = null;
        var segmentLength = options.SegmentLength.Ticks;
        long videoStart = 0, deadline, lastVideoHns = 0, lastKeyHns = 0, sinceKey = 0, paceStart = 0;
        long captureFrames0 = 0, prevCaptureFrames = 0;
        bool late = false;
        int encoded = 0, behindNow = 0, stillSegmentCaptured = 1, stillSegmentSkipped = 0;
        long capturedTotal = 0;

        // One wait of three periods is allowed for a late encoder; after that frames are left
        // out until it keeps up again.
        bool EncoderReady()
        {
            // After one late frame, a second late frame is skipped at once instead of waiting
            // three periods again.
            if (encoder!.ReadyWithin(TimeSpan.FromTicks(Period))) { late = false; return true; }
            if (late) return false;
            late = true;
            return encoder.ReadyWithin(TimeSpan.FromTicks(Period * 3));
        }

        try
        {
            t0 = Native.NowHns();
            videoStart = t0;
            open = Begin(first, t0);
            captureFrames0 = prevCaptureFrames = capture!.Frames;
            // The first frame is encoded the moment the clock starts, not after a timer tick.
            EncodeFrame(open.Writer, 0, true);

            if (audioSources > 0)
            {
                audioThread = new(AudioLoop) { IsBackground = true, Name = "recorder sound", Priority = ThreadPriority.AboveNormal };
                audioThread.Start();
            }
            nextSegment = Task.Run(() => MakeWriter(OutputSize!.Value, encode!.Hevc));

            deadline = t0 + Period;
            // Credit for frames builds up with time, at most one frame's worth; a new frame is
            // encoded only once three quarters of one have built up.
            double credit = 0;
            long creditAt = t0;
            paceStart = t0;

            double Accrue(long at)
            {
                // Credit is capped at one frame, so a pause never builds a burst of frames
                // afterwards.
                credit = Math.Min(1.0, credit + (double)(at - creditAt) / Period);
                creditAt = at;
                return credit;
            }

            long nextCheck = long.MaxValue;
            while (!stopAsked)
            {
                // Whichever comes first: the next frame tick, the moment the credit allows a
                // frame, or a new frame.
                Wait(timer, Math.Min(deadline, nextCheck), capture!.FrameEvent);
                nextCheck = long.MaxValue;
                if (stopAsked) break;
                long now = Native.NowHns();

                if (now >= deadline)
                {
                    deadline += Period;
                    // After a long block the deadline is moved to one period from now rather than
                    // stepping through each missed tick.
                    if (deadline < now - Period)
                        deadline = now + Period;
                }

                // A capture that settled in the background is adopted here, between frames.
                var pendingCapture = Interlocked.Exchange(ref ready, null);
                if (pendingCapture is not null)
                {
                    var retiring = capture!;
                    // Frames of the retiring capture since the last count are added to
                    // capturedTotal before its counter is lost; captureFrames0 = -1 forces the new
                    // capture's current frame to count as new.
                    capturedTotal += Math.Max(0, retiring.Frames - prevCaptureFrames);
                    capture = pendingCapture;
                    prevCaptureFrames = capture.Frames;
                    retiring?.Dispose();
                    captureFrames0 = -1;
                }

                now = Native.NowHns();
                var ask = Interlocked.Exchange(ref flushAsked, null);
                // A segment closes when its length is reached or a flush was asked; a flushed one
                // closes at now, a timed one exactly at its scheduled end so segments join without
                // gaps.
                if (now >= videoStart + segmentLength || ask is not null)
                {
                    long closeAt = ask is null ? videoStart + segmentLength : now;
                    long dur = closeAt - videoStart;
                    long missed = capturedTotal + Math.Max(0, capture.Frames - prevCaptureFrames);
                    long lastActivity = Math.Max(options.Activity?.LastHns ?? 0, Volatile.Read(ref changedAt));
                    if (stillSegmentCaptured <= 1 && dur >= 15 * TimeSpan.TicksPerSecond
                        && DisplayMemory.ScreenIsOn && lastActivity > videoStart)
                        Report("warning", "capture.stillSegment",
                            $"{dur / 1e7:0.#} s segment encoded {stillSegmentCaptured} frame while active (captured={missed}, skipped={stillSegmentSkipped}, totalFrames={capture.Frames}, deviceRemoved=0x{gpu?.DeviceRemovedReason ?? 0:X8})");
                    // The next writer was made in the background during the last segment; waiting
                    // on it here keeps encoder creation off the frame path except when it is slow.
                    var nw = nextSegment!.GetAwaiter().GetResult();
                    Close(open, dur, AudioFrameOf(closeAt), ask);
                    // A close far behind the clock starts the next segment now rather than in the past.
                    if (now - closeAt > segmentLength) closeAt = now;
                    videoStart = closeAt;
                    open = Begin(nw, closeAt);
                    captureFrames0 = capture.Frames;
                    stillSegmentCaptured = 1;
                    stillSegmentSkipped = 0;
                    capturedTotal = 0;
                    prevCaptureFrames = captureFrames0;
                    EncodeFrame(open.Writer, 0, true);
                    credit = 0;
                    creditAt = now;
                    // Times, keyframe spacing and credit are relative to the new segment, which
                    // begins with its own key frame at time 0.
                    lastVideoHns = lastKeyHns = sinceKey = 0;
                    nextSegment = Task.Run(() => MakeWriter(OutputSize!.Value, encode!.Hevc));
                }
                else if (capture.Frames != captureFrames0 && Accrue(now) < 0.75)
                {
                    // A new frame came before the credit for one has built up: wake when it will have.
                    nextCheck = now + (long)((0.75 - credit) * Period) + 1;
                }
                else if (capture.Frames != captureFrames0 && !EncoderReady())
                {
                    // A frame is due but the encoder cannot take it: it is left out.
                    behindNow++;
                    stillSegmentSkipped++;
                }
                else if (capture.Frames != captureFrames0)
                {
                    encoded++;
                    stillSegmentCaptured++;
                    captureFrames0 = capture.Frames;
                    credit -= 1; // one frame's worth of credit is spent
                    // The frame's own capture time, after the last one and not later than now.
                    long wanted = Math.Clamp(capture.LatestTime - videoStart, lastVideoHns + 10_000, Math.Max(lastVideoHns + 10_000, now - videoStart));
                    // A key frame needs 2 s since the last one, and then either 30 frames since it
                    // or a 2 s gap since the previous frame, so a still screen does not get a key
                    // frame on every rare frame.
                    bool newKey = wanted - lastKeyHns >= 2 * TimeSpan.TicksPerSecond && (sinceKey >= 30 || wanted - lastVideoHns >= 2 * TimeSpan.TicksPerSecond);
                    EncodeFrame(open.Writer, wanted, newKey);
                    lastVideoHns = wanted;
                    sinceKey = newKey ? 0 : sinceKey + 1;
                    if (newKey) lastKeyHns = wanted;
                }
                else
                {
                    CollectThumbs();
                }

                if (now - paceStart >= 10 * TimeSpan.TicksPerSecond)
                {
                    if ((behindNow > 0) != (Pace.Behind > 0))
                        Report("info", "video.behind", behindNow > 0 ? $"the encoder fell behind: {behindNow} of {encoded + behindNow} frames left out in {(now - paceStart) / 1e7:0.#} s" : "the encoder keeps up again");
                    Pace = (encoded, behindNow);
                    encoded = behindNow = 0;
                    paceStart = now;
                }

                CloseDue(now);
            }

            // Close what was written since the last segment began.
            long endHns = Native.NowHns();
            Close(open, endHns - videoStart, AudioFrameOf(endHns), Interlocked.Exchange(ref flushAsked, null));
            open = null;
        }
        catch (Exception e)
        {
            fault = e;
            Report("error", "video.failed", e.ToString());
            if (open is not null)
            {
                try { long liveHns = Native.NowHns(); Close(open, liveHns - videoStart, AudioFrameOf(liveHns), null); }
                catch (Exception) { }
            }
        }
        finally
        {
            try { thumbnailer?.Collect(true); } catch (Exception) { }
            videoDone = true;
            Native.CloseHandle(timer);
            if (mmcss != nint.Zero) Native.AvRevertMmThreadCharacteristics(mmcss);
            // The writer prepared for the next segment is not used: abort it once it is made.
            if (nextSegment is not null)
            {
                // The prepared writer may still be being made; it is aborted whenever it finishes,
                // and the task is waited on with the other closings.
                var pending = nextSegment.ContinueWith(t => { if (t.IsCompletedSuccessfully) t.Result.Abort(); });
                lock (segmentsGate) closing.Add(pending);
            }
        }
        // The audio thread is given time first so closed segments can receive their sound before
        // the rest is forced closed with silence.
        audioThread?.Join(TimeSpan.FromSeconds(5));
        stopAsked = true; // the source thread ends too
        sourceThread?.Join(TimeSpan.FromSeconds(5));
        // Close what is still open with what it has.
        CloseDue(long.MaxValue);
        Task[] pending2;
        lock (segmentsGate) pending2 = closing.ToArray();
        try { Task.WaitAll(pending2, TimeSpan.FromSeconds(10)); } catch (Exception) { }

        // An error on the clock thread takes precedence over one the source thread or a closed
        // target recorded.
        fault ??= faultOnStop;
        faultOnStop = null;
        TearDown();
        Report("info", "recorder.stopped", fault is null ? "stopped" : "stopped on an error");
        IsRunning = false;
        // A fault is reported only when the caller did not ask for the stop itself. The flag is
        // read before the stop completes, since the caller's StopAsync clears it once it resumes.
        bool askedByCaller = stopRequestedByCaller;
        stopped?.TrySetResult();
        if (fault is not null && !askedByCaller)
            Faulted?.Invoke(this, fault);
    }

    Open Begin(SegmentWriter writer, long startHns)
    {
        writer.Begin(options.Folder, UtcOf(startHns));
        var o = new Open { Writer = writer, StartHns = startHns, AudioStart = AudioFrameOf(startHns) };
        lock (segmentsGate) segments.Add(o);
        return o;
    }

    void Close(Open open, long durationHns, long audioEnd, TaskCompletionSource? flushed)
    {
        lock (segmentsGate)
        {
            open.DurationHns = durationHns;
            open.AudioEnd = audioEnd;
            open.ClosedAt = Native.NowHns();
            open.Flushed = flushed;
        }
    }
    /// <summary>A segment that closed while the sound was late is kept until the sound has caught
    /// up, or three seconds have passed; what is still missing then is written as silence.</summary>
    void CloseDue(long nowHns)
    {
        lock (segmentsGate)
            for (int i = 0; i < segments.Count; i++)
            {
                var open = segments[i];
                if (open.AudioEnd == long.MaxValue) continue; // still being written
                bool caughtUp = audioSources == 0 || (mixer is not null && mixer.Emitted >= open.AudioEnd);
                // A segment waits for its sound until the mixer has emitted up to its end, for at
                // most 3 s, and not at all once the video is done with no audio thread left to
                // catch up.
                if (!caughtUp && nowHns - open.ClosedAt <= 3 * TimeSpan.TicksPerSecond
                    && (!videoDone || audioThread is not null)) continue;
                // lateBy is in 48 kHz frames; 96,000 missing frames are reported as 2 s.
                long lateBy = audioSources > 0 && (mixer?.Emitted ?? 0) < open.AudioEnd
                    ? open.AudioEnd - Math.Max(open.AudioStart, mixer?.Emitted ?? 0) : 0;
                segments.RemoveAt(i--);
                // Finished close tasks are dropped here so the list does not grow over a long
                // recording.
                closing.RemoveAll(t => t.IsCompleted);
                closing.Add(Task.Run(() =>
                {
                    if (lateBy > 0)
                    {
                        try
                        {
                            open.Writer.PadAudio(open.AudioEnd - open.AudioStart);
                            Report("info", "audio.padded", $"the sound was {lateBy / 48000.0:0.0} s late: silence in its place");
                        }
                        catch (Exception e) { Report("warning", "audio.writeFailed", e.Message); }
                    }
                    Complete(open);
                }));
            }
    }

    void Complete(Open open)
    {
        try
        {
            // Activity is read over the segment's span in the buckets the writer expects; it is
            // null when no activity source is set.
            byte[]? active = options.Activity?.Read(open.StartHns, SegmentWriter.Buckets(open.DurationHns));
            var seg = open.Writer.Finish(open.DurationHns, active);
            if (seg is not null) SegmentClosed?.Invoke(this, seg);
            if (skipUnrecorded) Store.PruneRecorded(options.Keep);
            else Store.Prune(DateTimeOffset.UtcNow - options.Keep);
        }
        catch (Exception e)
        {
            Report("error", "segment.failed", e.ToString());
            open.Writer.Abort();
        }
        finally
        {
            // A flush waiter is released even when finishing the segment failed.
            open.Flushed?.TrySetResult();
        }
    }

    /// <summary>Raised from a worker thread after a segment file is kept.</summary>
    public event EventHandler<Segment>? SegmentClosed;

    void EncodeFrame(SegmentWriter writer, long time, bool key)
    {
        // Take a sample from the pool, waiting briefly while all of them are in use.
        IMFSample? sample = null;
        for (int spins = 0; sample is null; spins++)
        {
            // 0xC00D4A3E means every pooled sample is in use; it is retried up to 50 times, about
            // 100 ms, after which the error is thrown.
            try { sample = allocator!.AllocateSample(); }
            catch (SharpGen.Runtime.SharpGenException e) when (e.HResult == unchecked((int)0xC00D4A3E) && spins < 50)
            { Thread.Sleep(2); }
        }
        try
        {
            using var buffer = sample.GetBufferByIndex(0);
            using var dxgi = buffer.QueryInterface<IMFDXGIBuffer>();
            var handle = dxgi.GetResource(Native.IID_ID3D11Texture2D);
            using var texture = new ID3D11Texture2D(handle);
            var slice = dxgi.SubresourceIndex;
            using (var b2d = buffer.QueryInterface<IMF2DBuffer>())
                buffer.CurrentLength = b2d.ContiguousLength;
            // The texture behind the latest frame is used only while its lock is held, so the
            // frame thread can take the next one without disturbing a copy in progress.
            capture!.WithLatest((source, srcW, srcH, display) =>
            {
                var bgra = converter!.Convert(source, srcW, srcH, display, texture, slice);
                Thumbs(writer, bgra, srcW, srcH, time);
            });
            if (FrameTrace.On) FrameTrace.Note($"encode at={time / 10000.0:F2} key={key} target={texture.NativePointer:x} slice={slice} captured={capture.LatestTime / 10000.0:F2}");
            writer.WriteVideo(sample, time, Period, key);
        }
        finally { sample.Dispose(); }
    }

    /// <summary>Collects thumbnails whose readback has finished. A failure ends thumbnails for
    /// the rest of the recording rather than disturbing it.</summary>
    void CollectThumbs()
    {
        if (thumbnailer is null) return;
        try { thumbnailer.Collect(false); }
        catch (Exception e)
        {
            Report("warning", "thumbnails.failed", e.Message);
            thumbnailer.Dispose();
            thumbnailer = null;
        }
    }

    void Thumbs(SegmentWriter writer, ID3D11Texture2D sdrBgra, int srcW, int srcH, long time)
    {
        if (thumbnailer is null) return;
        try
        {
            thumbnailer.Collect(false);
            if (time >= writer.NextThumbHns)
            {
                // Thumbnails fall on 5 s boundaries: a frame at 7 s sets the next to 10 s.
                writer.NextThumbHns = (time / (5 * TimeSpan.TicksPerSecond) + 1) * 5 * TimeSpan.TicksPerSecond;
                thumbnailer.Take(sdrBgra, srcW, srcH, writer, time / 10_000);
            }
        }
        catch (Exception e)
        {
            Report("warning", "thumbnails.failed", e.Message);
            thumbnailer.Dispose();
            thumbnailer = null;
        }
    }
    #endregion

    #region sound
    AudioMixer? mixer;

    void AudioLoop()
    {
        uint taskIndex = 0;
        nint mmcss = Native.AvSetMmThreadCharacteristics("Audio", ref taskIndex);
        Native.CoInitializeEx(nint.Zero, 0);
        var kinds = new List<AudioKind>();
        if (Target!.IsWindow) kinds.Add(AudioKind.Process);
        else { if (options.SystemAudio) kinds.Add(AudioKind.System); if (options.Microphone) kinds.Add(AudioKind.Microphone); }
        var sources = new AudioSource?[kinds.Count];
        var again = new long[kinds.Count];
        var lost = new bool[kinds.Count];
        var mixer = new AudioMixer(kinds.Count, t0, 0);
        this.mixer = mixer;
        long lastWatch = 0;
        try
        {
            while (true)
            {
                long t = Native.NowHns();
                for (int i = 0; i < kinds.Count; i++)
                {
                    if (sources[i] is null && t >= again[i])
                    {
                        sources[i] = OpenSource(kinds[i]);
                        again[i] = t + 3 * TimeSpan.TicksPerSecond;
                        if (sources[i] is null) lost[i] = true;
                        else if (lost[i]) { lost[i] = false; Report("info", Code(kinds[i]) + "Back", "the sound is recorded again"); }
                    }
                    var source = sources[i];
                    if (source is not null)
                    {
                        try { int ci = i; source.Drain((tt, s, f) => mixer.Add(ci, tt, s, f)); }
                        catch (Exception e)
                        {
                            Report("warning", Code(kinds[i]) + "Lost", e.Message);
                            lost[i] = true;
                            source.Dispose(); sources[i] = null;
                            // A lost source is retried after 1 s; a failed open is retried after 3
                            // s.
                            again[i] = t + TimeSpan.TicksPerSecond;
                        }
                    }
                }
                // The default device can change without any sound moving; follow it rather than
                // keep recording the one Windows has moved away from. The window's audio belongs
                // to its process, so it has no device to follow.
                if (t - lastWatch > 3 * TimeSpan.TicksPerSecond)
                {
                    lastWatch = t;
                    for (int i = 0; i < kinds.Count; i++)
                    {
                        var open = sources[i];
                        if (open is null || kinds[i] == AudioKind.Process) continue;
                        string? id = AudioSource.DefaultDeviceId(kinds[i] == AudioKind.Microphone ? 1 : 0);
                        // An empty or missing id is ignored so a moment without a default device
                        // does not close a working source.
                        if (id is not null && id.Length > 0 && id != open.DeviceId)
                        {
                            Report("info", Code(kinds[i]) + "DeviceChanged", "the default device changed");
                            open.Dispose(); sources[i] = null;
                            // again = 0 reopens the source on the next pass, against the new
                            // default.
                            again[i] = 0;
                        }
                    }
                }
                mixer.Emit(t, Route);
                CloseDue(t);
                // The audio thread outlives the video only until every closed segment has been
                // completed.
                if (videoDone) { lock (segmentsGate) if (segments.Count == 0) break; }
                Thread.Sleep(10);
            }
        }
        catch (Exception e) { Report("error", "audio.failed", e.ToString()); }
        finally
        {
            foreach (var source in sources) source?.Dispose();
            if (mmcss != nint.Zero) Native.AvRevertMmThreadCharacteristics(mmcss);
        }
    }

    static string Code(AudioKind kind) => kind switch
    {
        AudioKind.Microphone => "audio.microphone",
        AudioKind.Process => "audio.process",
        _ => "audio.system",
    };

    AudioSource? OpenSource(AudioKind kind)
    {
        try
        {
            var source = kind == AudioKind.Process
                ? AudioSource.OpenProcess(Target!.ProcessId)
                : AudioSource.OpenDevice(kind);
            if (source is null)
            {
                Report("warning", Code(kind) + "Missing", "no such device");
                return null;
            }
            source.Start();
            return source;
        }
        catch (Exception e)
        {
            Report("warning", Code(kind) + "Failed", e.Message);
            return null;
        }
    }

    void Route(long at, float[] mix, float[][] each, int offset, int frames)
    {
        lock (segmentsGate)
        {
            foreach (var open in segments)
            {
                // Only the part of this batch that the segment covers; the rest goes to the next.
                long from = Math.Max(at, open.AudioStart);
                long to = Math.Min(at + frames, open.AudioEnd);
                if (to <= from) continue;
                // Positions are relative to the segment's first audio frame.
                try { open.Writer.WriteAudio(from - open.AudioStart, mix, each, offset + (int)(from - at), (int)(to - from)); }
                catch (Exception e) { Report("warning", "audio.writeFailed", e.Message); }
            }
        }
    }

    #endregion

    #region stop
    /// <summary>Asks for whatever was recorded so far to be kept as a segment of its own; the
    /// task ends when it is. The recording goes on afterwards.</summary>
    public Task FlushAsync(CancellationToken cancel = default)
    {
        if (!IsRunning) return Task.CompletedTask;
        var asked = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Concurrent flushes share one request: a second caller waits on the one already pending.
        return (Interlocked.CompareExchange(ref flushAsked, asked, null) ?? asked).Task.WaitAsync(cancel);
    }

    /// <summary>Ends the recording; the task ends once everything is written and released.</summary>
    public async Task StopAsync(CancellationToken cancel = default)
    {
        // Stopping a recorder not running or never started returns at once.
        if (!IsRunning || stopped is null) return;
        stopRequestedByCaller = true;
        stopAsked = true;
        try { await stopped.Task.WaitAsync(cancel); }
        finally { stopRequestedByCaller = false; }
    }

    void TearDown()
    {
        try { allocator?.UninitializeSampleAllocator(); } catch (Exception) { }
        allocator?.Dispose(); allocator = null;
        try { thumbnailer?.Collect(true); } catch (Exception) { }
        thumbnailer?.Dispose(); thumbnailer = null;
        converter?.Dispose(); converter = null;
        capture?.Dispose(); capture = null;
        // A settled capture not yet adopted is released too.
        Interlocked.Exchange(ref ready, null)?.Dispose();
        encoder?.Dispose(); encoder = null;
        gpu?.Dispose(); gpu = null;
        mixer = null; audioThread = null; clockThread = null; sourceThread = null;
        lock (segmentsGate)
        {
            foreach (var o in segments) { o.Writer.Abort(); o.Flushed?.TrySetResult(); }
            segments.Clear();
        }
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync();
    }
    #endregion
}
