/*
 * Resolves where the recorder keeps its data and which viewer executable it launches, choosing
 * environment overrides over defaults. The data files sit directly under the root.
 */
using Replay.Recording;

namespace Replay.Recorder;

internal sealed record RecorderPaths(
  string Root,
  string Buffer,
  string ReplayExe)
{
  public string Root { get; } = Root;
  public string ReplayExe { get; } = ReplayExe;

  /// <summary>
  /// Each data-file path is recomputed from Root on every access, and nothing here creates the
  /// file.
  /// </summary>
  public string Markers => Path.Combine(Root, "markers.jsonl");
  public string Apps => Path.Combine(Root, "apps.jsonl");
  public string Windows => Path.Combine(Root, "windows.jsonl");
  public string State => Path.Combine(Root, "state.json");
  public string Settings => Path.Combine(Root, "settings.json");

  public static RecorderPaths FromEnvironment()
  {
    // A null or empty variable falls back to the default, but a whitespace-only value is used as
    // given.
    var root = Environment.GetEnvironmentVariable("REPLAY_ROOT")
      is { Length: > 0 } configured
      ? configured
      : Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
        , "Replay");
    var replayExe = Environment.GetEnvironmentVariable("REPLAY_WINDOW_EXE")
      is { Length: > 0 } configuredExe
      ? configuredExe
      : Path.Combine(AppContext.BaseDirectory, "ScreenReplayViewer.exe");
    // Only the root is created here, along with any missing parents; the Buffer subfolder is not.
    Directory.CreateDirectory(root);
    return new RecorderPaths(root, Path.Combine(root, "Buffer"), replayExe);
  }
}
