namespace Replay.Recording;

/// <summary>
/// Decides when a capture source has gone quiet for the wrong reason. It tracks the source's
/// delivered frame count and the instant it was first poked without delivering. Once a source has
/// been poked but silent for two seconds, and no renew has run in the last thirty, it asks for a
/// renew; after two stall swaps that produced no live frame it asks for a restart instead.
/// </summary>
internal sealed class StallWatcher
{
    private long lastFrames;
    private long lastFrameAt;
    private long pokedSince;
    /// <summary>
    /// Half of MinValue so nowHns − lastRenew cannot overflow.
    /// </summary>
    private long lastRenew = long.MinValue / 2; // allow an immediate check
    private long stallRenewFrames;
    private int sourceFailures;
    // Stall-swaps that did not produce a live frame. Cleared as soon as a live frame appears.
    private int stallStreak;
    private bool awaitingLiveFrame;

    public int SourceFailures => sourceFailures;
    // Successive stall-renews that did not produce a live frame.
    public int StallStreak => stallStreak;
    // Monotonic timestamp of the most recent delivered frame.
    public long LastFrameAt => lastFrameAt;
    public long PokedSince => pokedSince;

    public StallWatcher(long initialFrames, long nowHns)
    {
        lastFrames = initialFrames;
        lastFrameAt = nowHns;
    }

    public void Observe(long currentFrames, long nowHns, long pokedHns)
    {
        if (currentFrames != lastFrames)
        {
            lastFrames = currentFrames;
            lastFrameAt = nowHns;
            // Zero doubles as "not poked since the last frame"; Evaluate ignores it.
            pokedSince = 0;
            // Delivery resumed — the failed-swap count resets.
            sourceFailures = 0;
            // A frame beyond those present at the stall swap proves the new source works.
            if (awaitingLiveFrame && currentFrames > stallRenewFrames)
            {
                awaitingLiveFrame = false;
                stallStreak = 0;
            }
        }
        // Only a poke after the last delivered frame counts; the earliest such instant is kept.
        if (pokedHns > lastFrameAt && pokedSince == 0)
            pokedSince = Math.Min(nowHns, pokedHns);
    }

    /// <summary>
    /// The verdict for a tick: None while a renew is not allowed, one ran less than thirty seconds
    /// ago, or the source has not been poked without delivering for two seconds; otherwise Renew,
    /// and Restart once two stall swaps in a row produced no live frame.
    /// </summary>
    public StallAction Evaluate(long nowHns, bool canStallRenew)
    {
        // 300 000 000 hns is thirty seconds between renews.
        if (!canStallRenew || nowHns - lastRenew < 300_000_000)
            return StallAction.None;
        // 20 000 000 hns is two seconds of silence after a poke.
        if (pokedSince <= 0 || nowHns - pokedSince < 20_000_000)
            return StallAction.None;
        // Restart only while still waiting on the swap; a live frame since then clears the streak.
        if (awaitingLiveFrame && stallStreak >= 2)
            return StallAction.Restart;
        return StallAction.Renew;
    }

    public void NoteRenewStarted(long nowHns)
    {
        lastRenew = nowHns;
    }

    public void NoteSwapped(long newFrames, long nowHns, bool fromStall)
    {
        // The new source has its own frame count; the baseline is reset so Observe does not
        // mistake it for delivery.
        lastFrames = newFrames;
        lastFrameAt = nowHns;
        pokedSince = 0;
        sourceFailures = 0;
        if (fromStall)
        {
            // Bind the recovery window to this swap: frames present before it are not evidence
            // the new source works.
            stallRenewFrames = newFrames;
            awaitingLiveFrame = true;
            stallStreak++;
        }
        else
        {
            // A swap not caused by a stall ends any recovery in progress.
            awaitingLiveFrame = false;
            stallStreak = 0;
        }
    }

    /// <summary>
    /// A swap attempt failed. During a stall recovery with the screen active, the source gives up
    /// after two consecutive failures. Returns true when the caller should kill the session.
    /// </summary>
    public bool NoteSourceFailed(long nowHns, bool fromStall, bool screenActive)
    {
        // Failures outside a stall recovery, or with the screen inactive, are not counted.
        if (!fromStall || !screenActive)
            return false;
        sourceFailures++;
        if (sourceFailures >= 2)
            return true;
        // Second chance five seconds later.
        lastRenew = nowHns - 300_000_000 + 50_000_000;
        return false;
    }
}
