namespace Replay.Recording.Tests;

// Driven as the recorder's screen poll drives it: Observe each tick with the frame count and the newest
// input or screen change, Evaluate, then NoteRenewStarted / NoteSwapped / NoteSourceFailed as a renewal goes.
public sealed class StallWatcherTests
{
    private const long S = 10_000_000;
    private const long T = 100 * S;

    [Fact]
    public void RenewIsAskedAfterTwoSecondsPokedWithoutAFrameAndThenNotFor30Seconds()
    {
        var watch = new StallWatcher(10, T);
        // A change no later than the last frame is no poke.
        watch.Observe(10, T + S, T);
        Assert.Equal(StallAction.None, watch.Evaluate(T + 10 * S, true));

        watch.Observe(10, T + S, T + S);
        Assert.Equal(StallAction.None, watch.Evaluate(T + 3 * S - 1, true));
        Assert.Equal(StallAction.None, watch.Evaluate(T + 3 * S, false));
        Assert.Equal(StallAction.Renew, watch.Evaluate(T + 3 * S, true));

        watch.NoteRenewStarted(T + 3 * S);
        Assert.Equal(StallAction.None, watch.Evaluate(T + 33 * S - 1, true));
        Assert.Equal(StallAction.Renew, watch.Evaluate(T + 33 * S, true));

        // A delivered frame ends the stall.
        watch.Observe(11, T + 34 * S, T + 34 * S);
        Assert.Equal(StallAction.None, watch.Evaluate(T + 40 * S, true));
    }

    // Two stall swaps in a row with no live frame from the new source: the third stall restarts.
    [Theory]
    [InlineData("", "Restart")]
    [InlineData("live frame", "Renew")]
    [InlineData("plain swap", "Renew")]
    public void RepeatedStallSwapsWithoutALiveFrameAskForARestart(string between, string third)
    {
        var watch = new StallWatcher(10, T);
        var t = T;
        long frames = 10;
        StallAction Stall()
        {
            t += S;
            watch.Observe(frames, t, t);
            t += 2 * S;
            return watch.Evaluate(t, true);
        }

        for (var swap = 0; swap < 2; swap++)
        {
            Assert.Equal(StallAction.Renew, Stall());
            watch.NoteRenewStarted(t);
            t += S;
            frames = 5;
            watch.NoteSwapped(frames, t, fromStall: true);
            t += 30 * S;
        }
        if (between == "live frame") watch.Observe(++frames, t, t);
        if (between == "plain swap") watch.NoteSwapped(frames = 7, t, fromStall: false);

        Assert.Equal(Enum.Parse<StallAction>(third), Stall());
        Assert.Equal(between == "" ? 2 : 0, watch.StallStreak);
    }

    // A failed stall swap with the screen on gets a second try five seconds later; a second failure
    // in a row ends the session. Other failures, or one after a frame arrived, count for nothing.
    [Theory]
    [InlineData(true, true, false, "Renew", true)]
    [InlineData(false, true, false, "None", false)]
    [InlineData(true, false, false, "None", false)]
    [InlineData(true, true, true, "Renew", false)]
    public void AFailedSwapGetsASecondChance(bool fromStall, bool screenActive, bool frameBetween, string retry, bool kill)
    {
        var watch = new StallWatcher(10, T);
        watch.Observe(10, T + S, T + S);
        Assert.Equal(StallAction.Renew, watch.Evaluate(T + 3 * S, true));
        watch.NoteRenewStarted(T + 3 * S);

        var failed = T + 4 * S + S / 2;
        Assert.False(watch.NoteSourceFailed(failed, fromStall, screenActive));
        Assert.Equal(StallAction.None, watch.Evaluate(failed + 5 * S - 1, true));
        Assert.Equal(Enum.Parse<StallAction>(retry), watch.Evaluate(failed + 5 * S, true));
        if (frameBetween) watch.Observe(11, failed + 5 * S, failed + 5 * S);

        Assert.Equal(kill, watch.NoteSourceFailed(failed + 7 * S, true, true));
    }
}
