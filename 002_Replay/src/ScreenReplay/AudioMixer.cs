using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace ScreenReplay;

/// <summary>
/// Captures the system sound (WASAPI loopback of the default output) and, when asked, a microphone
/// (WASAPI capture), and mixes them into 48 kHz float stereo blocks for BlockReady, at the clock's
/// pace. A source with nothing (an idle loopback device) is padded with silence; when no source has
/// anything no block is raised, and the engine's pipe writer pads the gap with silence. The mic has
/// its own gain, mute and mono.
/// </summary>
public sealed class AudioMixer : IDisposable
{
    private const int PumpMs = 10;
    /// <summary>What a source holds before it joins the mix: more than the loopback capture's 50 ms
    /// bursts, so its next burst arrives before what it holds runs out.</summary>
    private const int HoldBackMs = 100;

    private sealed class Source
    {
        public IWaveIn Capture = null!;
        public BufferedWaveProvider Buffer = null!;
        public ISampleProvider Chain = null!;
        public VolumeSampleProvider? Gain;          // mic only
        public float[] Scratch = Array.Empty<float>();
        public bool Flowing;                        // in the mix until it runs dry
    }

    private readonly object _gate = new();
    private readonly Action<string> _log;
    private readonly MMDeviceEnumerator _devices;
    private Source? _system;
    private Source? _mic;
    private double _gain;
    private bool _muted;
    private bool _mono;
    private bool _begun;
    private Thread? _pump;
    private volatile bool _stopping;

    public WaveFormat OutputFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);

    public event Action<byte[]>? BlockReady;

    public AudioMixer(Config cfg, Action<string> log)
    {
        // WASAPI is part of Windows (Vista and later); elsewhere there is no sound to capture.
        if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            throw new PlatformNotSupportedException("WASAPI capture needs Windows");
        _log = log;
        _gain = cfg.MicGain;
        _mono = cfg.MicMono;
        _devices = new MMDeviceEnumerator();
        try
        {
            var output = _devices.GetDefaultAudioEndpoint(DataFlow.Render, Role.Console);
            _system = Open(new WasapiLoopbackCapture(output), mic: false);
            _log("audio: system sound from " + output.FriendlyName + " (" + _system.Buffer.WaveFormat + ")");
            if (cfg.CaptureMic) _mic = OpenMic(cfg.MicDevice);
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    /// <summary>Turns a capture's samples into the mixer's format: any channel count to stereo
    /// (mono sums both channels at unit gain and plays the result on both sides, so a left-only
    /// mic is heard in full from the centre), then resampled to format's rate.</summary>
    public static ISampleProvider BuildChain(IWaveProvider provider, WaveFormat format, bool mono)
    {
        ISampleProvider s = provider.ToSampleProvider();
        if (s.WaveFormat.Channels > 2)
        {
            var front = new MultiplexingSampleProvider(new[] { s }, 2);
            front.ConnectInputToOutput(0, 0);
            front.ConnectInputToOutput(1, 1);
            s = front;
        }
        if (s.WaveFormat.Channels == 2 && mono)
            s = new StereoToMonoSampleProvider(s) { LeftVolume = 1f, RightVolume = 1f };
        if (s.WaveFormat.Channels == 1)
            s = new MonoToStereoSampleProvider(s) { LeftVolume = 1f, RightVolume = 1f };
        if (s.WaveFormat.SampleRate != format.SampleRate)
            s = new WdlResamplingSampleProvider(s, format.SampleRate);
        return s;
    }

    public void Begin(Config cfg)
    {
        lock (_gate)
        {
            if (_begun) return;
            _begun = true;
            _gain = cfg.MicGain;
            _mono = cfg.MicMono;
            if (_mic is not null) Rechain(_mic);
            _system?.Capture.StartRecording();
            StartMic();
            _pump = new Thread(PumpLoop) { IsBackground = true, Name = "audio-mixer" };
            _pump.Start();
        }
    }

    public void SetGain(double gain)
    {
        lock (_gate)
        {
            _gain = double.IsNaN(gain) || double.IsInfinity(gain) ? 1.0 : Math.Max(0.0, gain);
            ApplyGain();
        }
    }

    public void SetMuted(bool muted)
    {
        lock (_gate) { _muted = muted; ApplyGain(); }
    }

    public void SetMono(bool mono)
    {
        lock (_gate)
        {
            _mono = mono;
            if (_mic is not null) Rechain(_mic);
        }
    }

    /// <summary>Closes the current mic and, when enabled, opens the named one ("" for the default).</summary>
    public void ReconfigureMic(bool enabled, string device)
    {
        lock (_gate)
        {
            Close(_mic);
            _mic = null;
            if (!enabled) { _log("audio: microphone off"); return; }
            _mic = OpenMic(device);
            if (_begun) StartMic();
        }
    }

    /// <summary>WASAPI sets the device up here, so a busy or unplugged mic throws now; it is
    /// dropped and the system sound goes on without it.</summary>
    private void StartMic()
    {
        try { _mic?.Capture.StartRecording(); }
        catch (Exception ex)
        {
            _log("audio: microphone unavailable: " + ex.Message);
            Close(_mic);
            _mic = null;
        }
    }

    public void Dispose()
    {
        _stopping = true;
        var pump = _pump;
        if (pump is not null && pump != Thread.CurrentThread) pump.Join(1000);
        lock (_gate)
        {
            Close(_mic);
            Close(_system);
            _mic = null;
            _system = null;
        }
        try { _devices?.Dispose(); } catch { }
    }

    private Source? OpenMic(string device)
    {
        try
        {
            MMDevice? dev = null;
            if (!string.IsNullOrEmpty(device))
            {
                dev = _devices.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active)
                    .FirstOrDefault(d => d.ID == device || string.Equals(d.FriendlyName, device, StringComparison.OrdinalIgnoreCase));
                if (dev is null) _log("audio: microphone '" + device + "' not found; using the default one");
            }
            dev ??= _devices.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Console);
            var src = Open(new WasapiCapture(dev, true, 50), mic: true);
            _log("audio: microphone " + dev.FriendlyName + " (" + src.Buffer.WaveFormat + ")");
            return src;
        }
        catch (Exception ex)
        {
            // the system sound goes on without the mic
            _log("audio: microphone unavailable: " + ex.Message);
            return null;
        }
    }

    private Source Open(IWaveIn capture, bool mic)
    {
        var buffer = new BufferedWaveProvider(capture.WaveFormat)
        {
            BufferDuration = TimeSpan.FromSeconds(2),
            DiscardOnBufferOverflow = true,
            ReadFully = true,   // a source that has less than the others is padded with silence
        };
        capture.DataAvailable += (_, e) => buffer.AddSamples(e.Buffer, 0, e.BytesRecorded);
        capture.RecordingStopped += (_, e) => { if (e.Exception is not null) _log("audio: capture stopped: " + e.Exception.Message); };
        var src = new Source { Capture = capture, Buffer = buffer };
        if (mic) Rechain(src);
        else src.Chain = BuildChain(buffer, OutputFormat, false);
        return src;
    }

    private void Rechain(Source mic)
    {
        mic.Gain = new VolumeSampleProvider(BuildChain(mic.Buffer, OutputFormat, _mono));
        mic.Chain = mic.Gain;
        mic.Gain.Volume = _muted ? 0f : (float)_gain;   // a mic being opened is not _mic yet
    }

    private void ApplyGain()
    {
        if (_mic?.Gain is { } g) g.Volume = _muted ? 0f : (float)_gain;
    }

    private static void Close(Source? src)
    {
        if (src is null) return;
        try { src.Capture.StopRecording(); } catch { }
        try { src.Capture.Dispose(); } catch { }
    }

    /// <summary>Every 10 ms mixes the frames the clock has passed since the last block. A source
    /// joins the mix once it holds HoldBackMs and leaves it when it runs dry; one out of the mix is
    /// silence. While no source is in the mix that time passes with no block.</summary>
    private void PumpLoop()
    {
        int rate = OutputFormat.SampleRate;
        long done = 0;   // frames of the clock already mixed or passed over
        var clock = Stopwatch.StartNew();
        var mix = Array.Empty<float>();
        while (!_stopping)
        {
            Thread.Sleep(PumpMs);
            byte[] block;
            lock (_gate)
            {
                long due = (long)(clock.Elapsed.TotalSeconds * rate) - done;
                var sources = new[] { _system, _mic }.Where(s => s is not null).Select(s => s!).ToArray();
                foreach (var s in sources)
                    s.Flowing = s.Buffer.BufferedBytes > 0 && (s.Flowing || s.Buffer.BufferedDuration.TotalMilliseconds >= HoldBackMs);
                sources = sources.Where(s => s.Flowing).ToArray();
                if (sources.Length == 0) { done += due; continue; }
                int frames = (int)Math.Min(due, rate / 2);
                if (frames <= 0) continue;
                done += frames;
                int n = frames * 2;
                if (mix.Length < n) mix = new float[n];
                Array.Clear(mix, 0, n);
                foreach (var s in sources)
                {
                    if (s.Scratch.Length < n) s.Scratch = new float[n];
                    int got = s.Chain.Read(s.Scratch, 0, n);
                    for (int i = 0; i < got; i++) mix[i] += s.Scratch[i];
                }
                for (int i = 0; i < n; i++) mix[i] = Math.Max(-1f, Math.Min(1f, mix[i]));
                block = new byte[n * 4];
                Buffer.BlockCopy(mix, 0, block, 0, block.Length);
            }
            try { BlockReady?.Invoke(block); } catch (Exception ex) { _log("audio: block handler failed: " + ex.Message); }
        }
    }
}
