/*
 * Checks the FrameTrace ring: notes made while it is off are dropped, and Take hands back the
 * newest lines, oldest first, then leaves the ring empty.
 */
namespace Replay.Recording.Tests;

public sealed class FrameTraceTests
{
    [Fact]
    public void TakeHandsBackTheNewest4096LinesOldestFirstAndEmptiesTheRing()
    {
        FrameTrace.On = false;
        FrameTrace.Take();
        FrameTrace.Note("off");
        Assert.Empty(FrameTrace.Take());

        FrameTrace.On = true;
        try
        {
            for (var i = 0; i < 5000; i++) FrameTrace.Note(i.ToString());
        }
        finally { FrameTrace.On = false; }

        var lines = FrameTrace.Take();
        // Each line leads with the clock in milliseconds, never going back.
        var stamps = lines.Select(l => double.Parse(l.Split(' ')[0])).ToList();
        // 5000 notes into 4096 slots lose the first 904, so the kept payloads run 904 through
        // 4999.
        Assert.Equal(Enumerable.Range(904, 4096).Select(i => i.ToString()), lines.Select(l => l.Split(' ')[1]));
        Assert.Equal(stamps.Order(), stamps);
        Assert.Empty(FrameTrace.Take());
    }
}
