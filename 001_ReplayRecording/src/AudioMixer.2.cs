/*
 * Declares two enums: audio source kinds with fixed numeric values, and stall responses.
 */
namespace Replay.Recording;

internal enum AudioKind { System = 0, Microphone = 1, Process = 2 }

internal enum StallAction
{
    None,
    Renew,
    Restart,
}
