namespace Replay.Recording;

/// Whether a captured window is on screen now, and which monitor it is on.
internal static class WindowShown
{
    /// <summary>
    /// True while the window exists, is visible, is not minimised and is not cloaked (hidden by
    /// the desktop window manager, e.g. on another virtual desktop or a suspended app's window).
    /// </summary>
    public static bool Showing(nint hwnd)
    {
        if (!Native.IsWindow(hwnd) || !Native.IsWindowVisible(hwnd) || Native.IsIconic(hwnd)) return false;
        // Where the attribute can't be read the window is taken as not cloaked.
        return Native.DwmGetWindowAttribute(hwnd, Native.DWMWA_CLOAKED, out var cloaked, sizeof(int)) < 0 || cloaked == 0;
    }

    /// The monitor that holds most of the window, or the nearest one.
    public static nint MonitorOf(nint hwnd) => Native.MonitorFromWindow(hwnd, Native.MONITOR_DEFAULTTONEAREST);
}
