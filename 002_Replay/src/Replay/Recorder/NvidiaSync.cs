using System.Runtime.InteropServices;

namespace Replay.Recorder;

/// <summary>Calls into the NVIDIA driver through NVAPI, looked up by interface id.</summary>
internal static class NvidiaSync
{
    private static int state;

    private static readonly object Gate = new object();

    [DllImport("nvapi64.dll", EntryPoint = "nvapi_QueryInterface", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint QueryInterface(uint id);

    /// <summary>
    /// Throws instead of returning zero, so a missing interface is never called through a null
    /// pointer.
    /// </summary>
    private static nint Fn(uint id)
    {
        var fn = QueryInterface(id);
        if (fn == nint.Zero)
            throw new EntryPointNotFoundException($"NVAPI 0x{id:x8}");
        return fn;
    }
}
