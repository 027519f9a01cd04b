using System.Runtime.InteropServices;

namespace Replay.Recording;

/// The thing being captured, by identity rather than coordinates: a monitor by its handle, or a window by its
/// handle together with its current size and owning process.
public sealed record CaptureTarget(nint Monitor, nint Window, int Width, int Height, uint ProcessId)
{
    /// <summary>
    /// A zero Window means a monitor target.
    /// </summary>
    public bool IsWindow => Window != 0;

    /// The primary monitor at its full size, or `null` when it cannot be resolved.
    public static CaptureTarget? PrimaryMonitor()
    {
        // (0, 0) always lies on the primary monitor, so the point with that flag resolves it.
        var monitor = Native.MonitorFromPoint(0, 1); // MONITOR_DEFAULTTOPRIMARY
        if (monitor == 0) return null;
        var info = new Native.MonitorInfo { Size = Marshal.SizeOf<Native.MonitorInfo>() };
        if (!Native.GetMonitorInfo(monitor, ref info)) return null;
        // Size comes from the full monitor rectangle, not the work area.
        return new CaptureTarget(monitor, 0, info.Monitor.Right - info.Monitor.Left, info.Monitor.Bottom - info.Monitor.Top, 0);
    }

    /// `null` when the handle no longer names a live window.
    public static CaptureTarget? ForWindow(nint hwnd)
    {
        if (!Native.IsWindow(hwnd) || !Native.GetWindowRect(hwnd, out var rect)) return null;
        // The result is ignored; process stays 0 if the lookup fails.
        Native.GetWindowThreadProcessId(hwnd, out var process);
        return new CaptureTarget(0, hwnd, rect.Right - rect.Left, rect.Bottom - rect.Top, process);
    }
}
