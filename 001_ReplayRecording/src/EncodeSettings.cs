namespace Replay.Recording;

/// <summary>The video encoder's shape.</summary>
internal sealed record EncodeSettings(int Width, int Height, int FrameRate, int Bitrate, bool Hevc, bool Audio);
