using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using Vortice.Mathematics;
using Direct3D11 = Vortice.Direct3D11;
using DXGI = Vortice.DXGI;

namespace Replay.Recording;

/// <summary>Options of the always-on recorder that keeps the last Keep of footage.</summary>
public sealed record RecorderOptions(string Folder, TimeSpan Keep, int FrameRate, int MaxHeight,
    string Codec, string Quality)
{
    /// <summary>
    /// Footage is written in pieces of this length, so about Keep / SegmentLength pieces are kept;
    /// with the defaults and 5 minutes that is 10.
    /// </summary>
    public TimeSpan SegmentLength { get; init; } = TimeSpan.FromSeconds(30);
    public bool SystemAudio { get; init; } = true;
    public bool Microphone { get; init; }
    /// <summary>What counts as user activity.</summary>
    public InputActivity Activity { get; init; } = InputActivity.Default;
    /// <summary>Record as HDR even when the capture does not report HDR.</summary>
    public bool ForceHdr { get; init; }
    /// <summary>
    /// Time ranges with nothing recorded are left out when footage is kept, instead of being
    /// filled.
    /// </summary>
    public bool SkipUnrecorded { get; init; } = true;
}

/// <summary>An event in the recorder's life cycle.</summary>
/// <param name="Level">warning / error / info</param>
/// <param name="Code">A short event code.</param>
public sealed record RecorderEvent(string Level, string Code, string Message);
