using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace ScreenReplay;

/// <summary>
/// User settings, kept as JSON in the roaming config.json. The buffer, logs and test results live
/// under local app data, so a roaming profile never carries the replay ring around.
/// </summary>
[DataContract]
public sealed class Config
{
    public static string LocalDir { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ScreenReplay");
    public static string ConfigPath { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ScreenReplay", "config.json");
    public static string BufferDir => Path.Combine(LocalDir, "buffer");
    public static string LogDir => Path.Combine(LocalDir, "logs");

    [DataMember] public bool CaptureAudio { get; set; }
    [DataMember] public bool CaptureMic { get; set; }
    /// <summary>Endpoint id or friendly name of the microphone; empty for the default one.</summary>
    [DataMember] public string MicDevice { get; set; } = "";
    [DataMember] public bool MicMono { get; set; }
    [DataMember] public double MicGain { get; set; }
    [DataMember] public int SegmentSeconds { get; set; }
    [DataMember] public int BufferMinutes { get; set; }
    [DataMember] public int Framerate { get; set; }
    [DataMember] public int DisplayIndex { get; set; }
    /// <summary>-1 until GpuAdapter.Probe has found the adapter that can capture and encode.</summary>
    [DataMember] public int GpuAdapterIndex { get; set; }
    [DataMember] public string NvencPreset { get; set; } = "";
    [DataMember] public int VideoCq { get; set; }
    [DataMember] public int AudioBitrateKbps { get; set; }
    [DataMember] public int AudioOffsetMs { get; set; }
    [DataMember] public string OutputDirectory { get; set; } = "";
    /// <summary>Full path of ffmpeg.exe; empty lets FfmpegLocator search for it.</summary>
    [DataMember] public string FfmpegPath { get; set; } = "";
    [DataMember] public string SaveHotkey { get; set; } = "";

    /// <summary>Ring size: enough segments for BufferMinutes, plus the one being written. Segments
    /// are short (2 s by default) because a save leaves out what ffmpeg has not yet written of the
    /// open one.</summary>
    public int SegmentCount => (BufferMinutes * 60 + SegmentSeconds - 1) / SegmentSeconds + 1;

    public Config() => SetDefaults();

    // The serializer does not run the constructor, so members missing from the file keep these.
    [OnDeserializing]
    private void OnDeserializing(StreamingContext _) => SetDefaults();

    private void SetDefaults()
    {
        CaptureAudio = true;
        CaptureMic = false;
        MicDevice = "";
        MicMono = false;
        MicGain = 1.0;
        SegmentSeconds = 2;
        BufferMinutes = 5;
        Framerate = 30;
        DisplayIndex = 0;
        GpuAdapterIndex = -1;
        NvencPreset = "p4";
        VideoCq = 23;
        AudioBitrateKbps = 160;
        AudioOffsetMs = 0;
        OutputDirectory = DefaultOutputDirectory();
        FfmpegPath = "";
        SaveHotkey = "Alt+F10";
    }

    private static string DefaultOutputDirectory() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "ScreenReplay");

    /// <summary>Reads config.json; a missing or unreadable file gives the defaults. Always validated.</summary>
    public static Config Load()
    {
        Config cfg;
        try
        {
            using var fs = File.OpenRead(ConfigPath);
            cfg = (Config?)new DataContractJsonSerializer(typeof(Config)).ReadObject(fs) ?? new Config();
        }
        catch
        {
            cfg = new Config();
        }
        cfg.Validate();
        return cfg;
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
            var tmp = ConfigPath + ".tmp";
            using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write))
            using (var w = JsonReaderWriterFactory.CreateJsonWriter(fs, new UTF8Encoding(false), false, true))
                new DataContractJsonSerializer(typeof(Config)).WriteObject(w, this);
            File.Move(tmp, ConfigPath, true);
        }
        catch
        {
            // a read-only profile keeps the settings for this session only
        }
    }

    /// <summary>Repairs values a hand-edited file may carry into ranges ffmpeg and the engine accept.</summary>
    public void Validate()
    {
        SegmentSeconds = Clamp(SegmentSeconds, 2, 60);
        BufferMinutes = Clamp(BufferMinutes, 1, 120);
        Framerate = Clamp(Framerate, 5, 240);
        DisplayIndex = Math.Max(0, DisplayIndex);
        GpuAdapterIndex = Math.Max(-1, GpuAdapterIndex);
        VideoCq = Clamp(VideoCq, 0, 51);
        AudioBitrateKbps = Clamp(AudioBitrateKbps, 32, 512);
        AudioOffsetMs = Clamp(AudioOffsetMs, -5000, 5000);
        if (double.IsNaN(MicGain) || double.IsInfinity(MicGain)) MicGain = 1.0;
        MicGain = Math.Max(0.0, Math.Min(4.0, MicGain));
        // h264_nvenc presets are p1 (fastest) to p7 (best quality)
        if (NvencPreset is not ("p1" or "p2" or "p3" or "p4" or "p5" or "p6" or "p7")) NvencPreset = "p4";
        MicDevice ??= "";
        FfmpegPath ??= "";
        if (string.IsNullOrWhiteSpace(OutputDirectory)) OutputDirectory = DefaultOutputDirectory();
        if (SaveHotkey is null || !HotkeyWindow.TryParse(SaveHotkey, out _, out _)) SaveHotkey = "Alt+F10";
    }

    private static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
}
