using System.Runtime.InteropServices;
using Vortice.DXGI;

namespace Replay.Recording;

// What a display says about its light: whether it runs HDR, the SDR white level and the peak
// brightness, in nits. Asked of the DXGI output for a monitor, with remembered values standing in
// for answers that can't be trusted or read right now.
internal readonly record struct DisplayColor(bool Hdr, float SdrWhiteNits, float PeakNits)
{
    /// <summary>
    /// 80 nits is the SDR reference white; the peak equals it, so an SDR display has no headroom.
    /// </summary>
    public static readonly DisplayColor Sdr = new(false, 80, 80);

    public static DisplayColor Of(IntPtr monitor)
    {
        try
        {
            using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
            // Every adapter's outputs are searched, because the monitor handle can belong to any
            // of them.
            for (uint a = 0; factory.EnumAdapters1(a, out var adapter).Success; a++)
            using (adapter)
            {
                for (uint o = 0; ((IDXGIAdapter)adapter).EnumOutputs(o, out var output).Success; o++)
                using (output)
                using (var output6 = ((SharpGen.Runtime.ComObject)output).QueryInterfaceOrNull<IDXGIOutput6>())
                {
                    // Outputs without IDXGIOutput6 cannot report colour space or luminance and are
                    // skipped.
                    if (output6 is null) continue;
                    var description = output6.Description1;
                    if (description.Monitor != monitor) continue;
                    // Only the PQ (G2084) BT.2020 colour space counts as HDR; any other space on
                    // the matching output is SDR.
                    if (description.ColorSpace != ColorSpaceType.RgbFullG2084NoneP2020)
                        return Sdr;
                    // Live answers are only taken while the screen has been on long enough to trust
                    // them; otherwise the values remembered for this display stand in.
                    var queried = DisplayMemory.Trusted ? SdrWhiteOf(description.DeviceName) : null;
                    var peak = DisplayMemory.Trusted && description.MaxLuminance > 0 ? description.MaxLuminance : (float?)null;
                    var known = DisplayMemory.Of(description.DeviceName);
                    // Without a live or remembered answer, white defaults to 80 nits and peak to
                    // 1000.
                    var white = queried ?? known?.White ?? 80;
                    var top = peak ?? known?.Peak ?? 1000;
                    // Both halves answered live: remember them for the next time they can't be asked.
                    if (queried is not null && peak is not null) DisplayMemory.Keep(description.DeviceName, white, top);
                    // Peak is never reported below white, so white 240 with a remembered peak of
                    // 200 gives 240.
                    return new DisplayColor(true, white, Math.Max(top, white));
                }
            }
        }
        catch (Exception) { }
        return Sdr;
    }

    private static unsafe float? SdrWhiteOf(string device)
    {
        const uint QDC_ONLY_ACTIVE_PATHS = 0x00000002, DISPLAYCONFIG_DEVICE_INFO_GET_SDR_WHITE_LEVEL = 11;
        const uint DISPLAYCONFIG_DEVICE_INFO_GET_ADVANCED_COLOR_INFO = 9;
        // Any of these three status bits marks a target whose availability was forced.
        const uint TARGET_FORCED_AVAILABILITY = 0x04 | 0x08 | 0x10;

        // Active paths only; the GDI source name ties a path to the DXGI output's device name.
        if (GetDisplayConfigBufferSizes(QDC_ONLY_ACTIVE_PATHS, out var pathCount, out var modeCount) != 0) return null;
        var paths = new PathInfo[pathCount];
        var modes = new ModeInfo[modeCount];
        if (QueryDisplayConfig(QDC_ONLY_ACTIVE_PATHS, ref pathCount, paths, ref modeCount, modes, 0) != 0) return null;

        for (var i = 0; i < pathCount; i++)
        {
            var name = new SourceName
            {
                Header =
                {
                    Type = 1, Size = (uint)sizeof(SourceName),
                    Adapter = paths[i].SourceAdapter, Id = paths[i].SourceId
                }
            };
            // Type 1 asks for the source's GDI name, such as the DXGI DeviceName, compared without
            // case.
            if (DisplayConfigGetDeviceInfo(ref name) != 0 ||
                !string.Equals(new string(name.GdiName), device, StringComparison.OrdinalIgnoreCase))
                continue;

            // A target whose availability was forced has no real display behind it to report.
            if ((paths[i].TargetStatus & TARGET_FORCED_AVAILABILITY) != 0)
                return null;

            var info = new AdvancedColor
            {
                Header =
                {
                    Type = DISPLAYCONFIG_DEVICE_INFO_GET_ADVANCED_COLOR_INFO,
                    Size = (uint)sizeof(AdvancedColor),
                    Adapter = paths[i].TargetAdapter,
                    Id = paths[i].TargetId
                }
            };
            // Bit 0 of Value says advanced colour is enabled; if the query fails, the white level
            // is still tried.
            if (DisplayConfigGetDeviceInfo(ref info) == 0 && (info.Value & 0x01u) == 0)
                return null;

            var white = new SdrWhite
            {
                Header =
                {
                    Type = DISPLAYCONFIG_DEVICE_INFO_GET_SDR_WHITE_LEVEL,
                    Size = (uint)sizeof(SdrWhite),
                    Adapter = paths[i].TargetAdapter,
                    Id = paths[i].TargetId
                }
            };
            // A zero level is treated as no answer rather than zero nits.
            if (DisplayConfigGetDeviceInfo(ref white) != 0 || white.Level == 0) return null;

            // The level is in thousandths of 80 nits.
            return white.Level / 1000f * 80f;
        }
        return null;
    }

    [DllImport("user32.dll")] private static extern int GetDisplayConfigBufferSizes(uint flags, out uint paths, out uint modes);
    [DllImport("user32.dll")]
    private static extern int QueryDisplayConfig(uint flags, ref uint pathCount, [Out] PathInfo[] paths,
        ref uint modeCount, [Out] ModeInfo[] modes, nint topology);
    [DllImport("user32.dll")] private static extern int DisplayConfigGetDeviceInfo(ref SourceName info);
    [DllImport("user32.dll")] private static extern int DisplayConfigGetDeviceInfo(ref SdrWhite info);
    [DllImport("user32.dll")] private static extern int DisplayConfigGetDeviceInfo(ref AdvancedColor info);

    private struct Luid { public uint Low; public int High; }
    private struct PathInfo { public Luid SourceAdapter; public uint SourceId, SourceModeIndex,
        SourceStatus; public Luid TargetAdapter; public uint TargetId, TargetModeIndex,
        OutputTechnology, Rotation, Scaling, RefreshNumerator, RefreshDenominator,
        ScanLineOrdering; public int TargetAvailable; public uint TargetStatus, Flags; }
    /// <summary>
    /// Only the size matters here; mode entries are filled in but never read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 64)] private struct ModeInfo { public uint InfoType; }

    private struct Header { public uint Type, Size; public Luid Adapter; public uint Id; }
    private struct SdrWhite { public Header Header; public uint Level; }
    private struct AdvancedColor { public Header Header; public uint Value, Encoding, BitsPerColor; }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private unsafe struct SourceName
    {
        public Header Header;
        /// <summary>
        /// GdiName is a fixed char buffer of 32, so the string is cut at its first null terminator.
        /// </summary>
        public fixed char GdiName[32]; // CCHDEVICENAME
    }
}
