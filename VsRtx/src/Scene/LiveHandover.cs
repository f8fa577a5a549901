/*
 * Turns a repeated stream of build signals into a one-way decision to show the rebuilt view.
 * Update expects a non-decreasing clock on every call. It tracks when the chunk count last changed
 * and when the hold was armed, then latches done with a reason. After that, each wanted call
 * returns Shown, with Opened true only the first time, and only Reset clears the latch.
 */
namespace VsRtx.Scene;

/// <summary>
/// The live-handover state machine, kept plain and headless-testable so the
/// mod is a thin caller.
/// </summary>
/// <remarks>
/// The replacement view is published ONCE, only after the rebuild has SETTLED;
/// a stall or the ceiling also ends the hold.
///
/// CHUNK COUNT IS THE GATE, NOT THE QUEUE.
///</remarks>
internal sealed class LiveHandover
{
    public const int DefaultSettleMs = 750;
    public const int DefaultStallMs = 15000;
    /// <remarks>
    /// The publish is gated on the queue emptying, so a healthy fire-and-wait land
    /// costs nothing extra; the safety net can afford to sit above slow-but-healthy.
    /// </remarks>
    public const int DefaultCeilingMs = 90000;
    /// <summary>
    /// Durations in milliseconds, compared against differences of the caller's nowMs values.
    /// </summary>
    private readonly int settleMs, stallMs, ceilingMs;
    private bool seen, armed;
    /// <summary>
    /// armedAt is the clock when wanted last became true after a disarm; changedAt is the clock
    /// when the chunk count last differed.
    /// </summary>
    private long armedAt, changedAt;
    private uint chunksSeen;
    private bool done;
    private Reason why;
    private bool reported;

    public LiveHandover(int settleMs = DefaultSettleMs, int stallMs = DefaultStallMs, int ceilingMs = DefaultCeilingMs)
    {
        this.settleMs = settleMs;
        this.stallMs = stallMs;
        this.ceilingMs = ceilingMs;
    }

    /// <summary>True once there is nothing left for the caller to do until a real flow changes.</summary>
    public bool Done => this.done;

    public void Reset()
    {
        this.seen = false;
        this.armed = false;
        this.armedAt = 0;
        this.changedAt = 0;
        this.chunksSeen = 0;
        this.done = false;
        this.why = Reason.None;
        this.reported = false;
    }

    /// <summary>
    /// <paramref name="nearReady"/>: the TIGHTER "near-built" bar, supplied by
    /// the caller. The decision STAYS HERE: this struct only accepts what it is
    /// handed. It is OPT-IN -- callers that do not know the difference keep the
    /// old, strictly-tighter behaviour.
    ///
    /// <paramref name="worldHeld"/> suppresses the ceiling.
    /// </summary>
    public Step Update(long nowMs, bool wanted, bool failed, uint chunks, uint pendingChunks, bool ready,
        bool nearReady = false, bool worldHeld = false)
    {
        // Failure only disarms, so the ceiling timer restarts, while done, the reason and chunk
        // tracking survive.
        if (failed)
        {
            this.armed = false;
            return new Step(false, false, Reason.None, 0);
        }

        // Growth is judged by the CHUNK COUNT, not the queue depth.
        if (!seen || chunks != chunksSeen)
        {
            this.seen = true;
            this.chunksSeen = chunks;
            this.changedAt = nowMs;
        }

        // With settleMs 750, a count last changed at 1000 and pendingChunks 0, the view is not
        // settleable at 1700 but is at 1750; nearReady skips both the queue and quiet-time checks,
        // yet chunks must still exceed zero.
        var settleable = chunks > 0 && (nearReady || (pendingChunks == 0 && !(nowMs - this.changedAt < this.settleMs)));
        // Settling latches before the wanted check, so an already settled build shows as soon as
        // wanted returns.
        if (!this.done && ready && settleable)
        {
            this.done = true;
            this.why = Reason.Settled;
        }

        // Disarming here makes the next wanted call restart armedAt, and with it the ceiling
        // countdown.
        if (!wanted)
        {
            this.armed = false;
            return new Step(false, false, Reason.None, 0);
        }

        if (!this.armed)
        {
            this.armed = true;
            this.armedAt = nowMs;
        }

        // A genuine terminal state ends the hold on EITHER condition.
        if (!done)
        {
            // The stall is measured from the last chunk-count change, not from arming.
            if (ready && chunks > 0 && nowMs - this.changedAt >= this.stallMs)
            {
                this.done = true;
                this.why = Reason.Stalled;
            }
            else if (!worldHeld && nowMs - this.armedAt >= this.ceilingMs)
            {
                this.done = true;
                this.why = Reason.Ceiling;
            }
            else
            {
                // ViewAlone flags a build that looks settled while ready is still false.
                return new Step(false, false, Reason.None, 0, ViewAlone: settleable && !ready);
            }
        }

        // The reported latch makes the reason and wait time appear once; only Reset clears it.
        var firstReport = !this.reported;
        this.reported = true;
        return new Step(true, firstReport, firstReport ? this.why : Reason.None,
            firstReport ? (nowMs - this.armedAt) : 0);
    }

    public enum Reason
    {
        None,
        Settled,
        Stalled,
        Ceiling,
    }

    public readonly record struct Step(
        bool Shown,
        bool Opened,
        Reason Why,
        long WaitedMs,
        bool ViewAlone = false);
}
