using System;

namespace Replay.Recording;

/// <summary>Raised when the capture stalls.</summary>
public sealed class CaptureStalledException(string message) : Exception(message)
{
}
