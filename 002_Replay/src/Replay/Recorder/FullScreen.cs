using System.Runtime.InteropServices;

namespace Replay.Recorder;

/// <summary>
/// Full-screen detection through the shell's user notification state.
/// </summary>
internal static class FullScreen
{
  [DllImport("shell32.dll")]
  private static extern int SHQueryUserNotificationState(out int state);

  public static bool GameInFront()
  {
    var hr = SHQueryUserNotificationState(out var state);
    // Nonzero HRESULT means the state is unknown and is treated as not full screen; 2 and 3 are
    // the busy and Direct3D full-screen states.
    return hr == 0 && state is 2 or 3; // BUSY, RUNNING_D3D_FULL_SCREEN
  }
}
