namespace Replay.Recorder;

/// <summary>
/// Snapshot of the recorder's settings file. The app is the writer; this reader
/// only clamps values and falls back to defaults for anything missing or invalid.
/// </summary>
internal sealed record RecorderSettings(
  bool Enabled,
  TimeSpan Window,
  long MaxBytes,
  bool Autostart,
  bool SystemAudio,
  bool Microphone,
  bool PauseInFullscreen,
  string Codec = "HEVC",
  int MaxHeight = 0,
  int FrameRate = 30,
  string Quality = "high",
  int LastSeconds = 30,
  string BufferDir = "",
  bool Consented = false,
  bool AutoUpdate = true)
{
  public static RecorderSettings Default { get; } = new(
    Enabled: false,
    Window: TimeSpan.FromHours(2),
    MaxBytes: 20L << 30,
    Autostart: false,
    SystemAudio: true,
    Microphone: false,
    PauseInFullscreen: false);

  // Last parsed settings, keyed by path, last-write time and length, so
  // repeated reads of an unchanged file skip the parse.
  private static (string Path, DateTime Write, long Length, RecorderSettings Settings)? cached;

  /// <summary>Validated read of the settings file — see TryRead.</summary>
  public static RecorderSettings ReadCached(string path)
  {
    DateTime write; long length; bool exists;
    try
    {
      var info = new FileInfo(path);
      exists = info.Exists;
      write = exists ? info.LastWriteTimeUtc : DateTime.MinValue;
      length = exists ? info.Length : -1;
    }
    catch (Exception)
    {
      // The stat failed; serve the last good settings for this file
      // (or a fresh read) but don't cache.
      if (cached is { } miss && miss.Path == path) return miss.Settings;
      // Read returns Default when the file can't be parsed, and nothing is cached here.
      return Read(path);
    }
    // A hit needs the same path, last-write time and length, so any rewrite that changes either
    // forces a fresh parse.
    if (cached is { } hit && hit.Path == path && hit.Write == write && hit.Length == length)
      return hit.Settings;
    if (!exists)
    {
      // A missing file is cached with length -1, so a hit stays valid until the file appears.
      cached = (path, write, length, Default);
      return Default;
    }
    // The file may be in the middle of being rewritten; retry a few times.
    for (var attempt = 0; attempt < 4; attempt++)
    {
      if (TryRead(path, out var settings))
      {
        try
        {
          // The file is checked again after parsing: when it was rewritten meanwhile, what was
          // read may be either version, so nothing is cached and the next call parses again. If
          // this check fails, the earlier key is kept.
          var info = new FileInfo(path);
          if (!info.Exists || info.LastWriteTimeUtc != write || info.Length != length)
            return settings;
        }
        catch (Exception) { }
        cached = (path, write, length, settings);
        return settings;
      }
      // Four attempts 25 ms apart give a writer roughly 100 ms to finish before giving up.
      Thread.Sleep(25);
    }
    // Still unreadable — serve the last good settings for this path without
    // caching. A different path (no cache) falls back to Default.
    return cached is { } stale && stale.Path == path ? stale.Settings : Default;
  }

  public static RecorderSettings Read(string path)
  {
    TryRead(path, out var result);
    return result;
  }

  /// <summary>
  /// False when the file is missing/empty/unparsable (callers retry or defer;
  /// cached reads never replace a known-good snapshot with a transient failure).
  /// </summary>
  private static bool TryRead(string path, out RecorderSettings result)
  {
    // Set first so every failure path hands back Default through the out parameter.
    result = Default;
    try
    {
      // An empty or half-written file throws here and makes TryRead return false.
      using var document = System.Text.Json.JsonDocument.Parse(File.ReadAllText(path));
      var root = document.RootElement;

      bool Flag(string name, bool fallback)
      {
        var isBool = root.TryGetProperty(name, out var property) &&
                     property.ValueKind is System.Text.Json.JsonValueKind.True or
                     System.Text.Json.JsonValueKind.False;
        return isBool ? property.GetBoolean() : fallback;
      }

      int Number(string name, int fallback) =>
        root.TryGetProperty(name, out var property) && property.TryGetInt32(out var value)
          ? value
          : fallback;

      string Text(string name, string fallback) =>
        root.TryGetProperty(name, out var property) &&
        property.ValueKind == System.Text.Json.JsonValueKind.String
          ? property.GetString() ?? fallback
          : fallback;

      // Missing or non-integer windowMinutes gives 120; anything else is held to 5..1440 minutes
      // (one day), so 3 becomes 5.
      var minutes = Math.Clamp(Number("windowMinutes", 120), 5, 1440);
      var gigabytes = Math.Max(0, Number("maxGB", 20));
      var enabled = Flag("enabled", Default.Enabled);
      var window = TimeSpan.FromMinutes(minutes);
      // The cast to long must come before the shift, or 20 << 30 would overflow int; 20 GB gives
      // 21474836480 bytes, and 0 is allowed.
      var maxBytes = (long)gigabytes << 30;
      var autostart = Flag("autostart", Default.Autostart);
      var systemAudio = Flag("systemAudio", Default.SystemAudio);
      var microphone = Flag("microphone", Default.Microphone);
      var pauseInFullscreen = Flag("pauseInFullscreen", Default.PauseInFullscreen);
      // Only "h264", in any case, selects H264; every other value, including unknown codecs,
      // becomes HEVC.
      var codec = Text("codec", Default.Codec).Equals("h264", StringComparison.OrdinalIgnoreCase)
        ? "H264"
        : "HEVC";
      var maxHeight = Math.Clamp(Number("maxHeight", Default.MaxHeight), 0, 4320);
      var requestedFps = Number("fps", Default.FrameRate);
      // Requested rates snap down to 120, 90, 60 or 30: 75 gives 60, 144 gives 120, and 0 or
      // negative gives 30.
      var frameRate = requestedFps >= 120 ? 120 : requestedFps >= 90 ? 90 : requestedFps >= 60 ? 60 : 30;
      var quality = Text("quality", Default.Quality);
      // The match is case-sensitive, so "High" falls back to "high".
      if (quality is not ("low" or "medium" or "high" or "ultra")) quality = Default.Quality;
      var lastSeconds = Math.Clamp(Number("lastSeconds", Default.LastSeconds), 5, 600);
      var bufferDir = Text("bufferDir", "").Trim();
      // Consent counts only when "consent" is an object whose integer "version" is at least 1; a
      // bare true does not count.
      var consented = root.TryGetProperty("consent", out var consent) &&
                      consent.ValueKind == System.Text.Json.JsonValueKind.Object &&
                      consent.TryGetProperty("version", out var version) &&
                      version.TryGetInt32(out var consentVersion) && consentVersion >= 1;
      var autoUpdate = Flag("autoUpdate", true);
      result = new RecorderSettings(
        Enabled: enabled,
        Window: window,
        MaxBytes: maxBytes,
        Autostart: autostart,
        SystemAudio: systemAudio,
        Microphone: microphone,
        PauseInFullscreen: pauseInFullscreen,
        Codec: codec,
        MaxHeight: maxHeight,
        FrameRate: frameRate,
        Quality: quality,
        LastSeconds: lastSeconds,
        BufferDir: bufferDir,
        Consented: consented,
        AutoUpdate: autoUpdate);
      return true;
    }
    catch (Exception)
    {
      return false;
    }
  }
}
