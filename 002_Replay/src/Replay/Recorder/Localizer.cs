/*
 * Decides whether the viewer shows English or Chinese text, from the "language" value in
 * viewer.json under Root, and turns recorder status codes and the clips folder into
 * language-specific results. Pick, Status and ClipsFolder all go through English, so any of them
 * may trigger a file read once the cached answer is older than two seconds. Read or parse failures
 * fall back to the OS language.
 */
using System.Globalization;
using System.Text.Json;

namespace Replay.Recorder;

/// <summary>
/// Viewer language, read from viewer.json under Root: "en", "zh", or
/// "system" to follow the OS UI culture.
/// </summary>
internal static class Localizer
{
  /// <summary>The folder that holds viewer.json.</summary>
  public static string Root { get; set; } = "";

  private static bool english;
  // viewer.json is re-read at most every 2 s, since English is queried often.
  private static long readAt = -1;

  public static bool English
  {
    get
    {
      var now = Environment.TickCount64;
      if (readAt >= 0 && now - readAt < 2000) return english;
      // The timestamp is set before reading, so a failing read also holds its result for two
      // seconds instead of retrying on every query.
      readAt = now;
      var language = "system";
      try
      {
        var path = Path.Combine(Root, "viewer.json");
        if (File.Exists(path))
        {
          using var document = JsonDocument.Parse(File.ReadAllText(path));
          if (document.RootElement.TryGetProperty("language", out var value) &&
              value.ValueKind == JsonValueKind.String)
            language = value.GetString() ?? "system";
        }
      }
      catch (Exception) { }
      // Any other value, including a missing file or key, follows the OS: English unless the UI
      // culture's two-letter name is "zh".
      english = language switch
      {
        "en" => true,
        "zh" => false,
        _ => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName != "zh"
      };
      return english;
    }
  }

  public static string Pick(string zh, string en) => English ? en : zh;

  /// <summary>Status code → display text.</summary>
  public static string Status(string code, string arg = "")
  {
    switch (code)
    {
      case "recording": return Pick("后台录制中", "Recording in the background");
      case "locked": return Pick("已锁屏，暂停中", "Paused while locked");
      // arg goes into both texts as given; with the default "" the English text ends after "until
      // ".
      case "paused": return Pick("已暂停，" + arg + " 继续", "Paused until " + arg);
      case "fullscreen": return Pick("全屏应用在前台，暂停中", "Paused: a full-screen app is in front");
      case "disabled": return Pick("后台录制已关闭", "Background recording is off");
      case "diskLow": return Pick("磁盘空间不足，暂停录制", "Paused: the disk is almost full");
      case "noDisplay": return Pick("找不到主显示器", "No main display found");
      case "startFailed": return Pick("录制没能开始", "Recording couldn't start");
      case "noEncoder": return Pick("显卡不支持硬件视频编码，无法录制", "Can't record: the graphics has no hardware video encoder");
      // Any unrecognised code shows the starting text.
      default: return Pick("启动中…", "Starting…");
    }
  }

  public static string ClipsFolder()
  {
    var pictures = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Videos");
    var localized = Path.Combine(pictures, "回放");
    // Chinese always uses the 回放 folder; English keeps using it when it already exists, otherwise
    // uses Videos\Replay.
    if (!English || Directory.Exists(localized)) return localized;
    return Path.Combine(pictures, "Replay");
  }
}
