/*
 * Works out a cap on the view distance from two separate ceilings, the graphics card's geometry
 * pools and the runtime's memory, each with its own cap, run timers and raise wait. Update is
 * meant to be called again and again with the time, the client's setting and a fresh snapshot of
 * each ceiling. It clears any cap at or above the setting, weighs video, then memory against the
 * cap video left, and returns the combined cap. Cuts from either ceiling reset the shared lastCut,
 * loadAtCut and lowSinceCut that judge whether the next memory cut is worth making. A note about a
 * held view is kept until TakeNote hands it out.
 */
using System;

namespace VsRtx.Scene;

/// <summary>
/// Sees to it that the view distance does not ask for more than the scene can hold. There are two
/// ceilings: the graphics card's geometry pools and the runtime's memory. When either is near full,
/// the view is cut. When room comes back, the view is raised again, one step at a time. A raise
/// that is soon taken back doubles the wait before the next one.
/// </summary>
internal sealed class ViewReach
{
    /// <summary>The unit a cap is rounded down to, in blocks; a raise adds two of them.</summary>
    public const int Step = 32;

    /// <summary>The least a cap goes down to, in blocks, unless the setting itself is lower.</summary>
    public const int Floor = 128;



    /// <summary>A cut is confirmed after the pools have been full for this long, in seconds.</summary>
    private const double FullFor = 2d;

    /// <summary>The spacing between video cuts, in seconds.</summary>
    private const double BetweenCuts = 10d;



    /// <summary>The wait before a video raise, in seconds, doubling after every raise taken back and returning to this after a long quiet.</summary>
    private const double RaiseQuiet = 30d;

    /// <summary>The share of the pools' free room a raise may ask for.</summary>
    private const double RaiseShare = 0.6;



    /// <summary>How far below the point where a collection is due the load counts as near, as a share of the runtime's whole memory.</summary>
    private const double MemoryNearShare = 0.02;

    /// <summary>A raise holds off above this far below the point where a collection is due, as a share of the runtime's whole memory.</summary>
    private const double MemoryWideShare = 0.05;



    /// <summary>How much the load must have fallen since the previous cut, and risen again since, before a cut goes again, as a share of the runtime's whole memory.</summary>
    private const double MemoryFallingShare = 0.01;

    /// <summary>The time memory must stay near the limit before the view is cut, in seconds: long enough that one object's allocation is not chased.</summary>
    private const double MemoryFor = 15d;

    /// <summary>The shorter time memory must stay near the limit before the view is cut, in seconds, once the load is beyond the point where a collection is due.</summary>
    private const double PastFor = 5d;

    /// <summary>The spacing between memory cuts, in seconds: longer than the video's, since a collection takes settling.</summary>
    private const double BetweenMemoryCuts = 30d;

    /// <summary>The spacing between memory cuts once the load is beyond the point where a collection is due, in seconds.</summary>
    private const double BetweenPastCuts = 10d;

    /// <summary>The time a memory cut is given to bring the load down, in seconds, before another is tried.</summary>
    private const double IneffectiveWait = 180d;

    /// <summary>The same, once the load is beyond the point where a collection is due, in seconds.</summary>
    private const double IneffectivePastWait = 60d;



    /// <summary>The time memory must stay below the raise mark before the range grows again, in seconds, and the wait a memory raise returns to after a long quiet.</summary>
    private const double MemoryQuiet = 60d;



    /// <summary>The time after a raise within which a cut doubles the wait before the next raise, in seconds.</summary>
    private const double SwingWindow = 180d;

    /// <summary>The longest wait, in seconds: the doubling stops here.</summary>
    private const double LongestWait = 900d;



    /// <summary>The view cap in blocks from the video ceiling, 0 meaning none.</summary>
    private int videoCap;

    /// <summary>The view cap in blocks from the memory ceiling.</summary>
    private int memoryCap;
    /// <summary>
    /// The raw caps, 0 when that ceiling is not capping; the value Update returns also applies the
    /// floor.
    /// </summary>
    public int VideoCap => videoCap;
    public int MemoryCap => memoryCap;

    /// <summary>The start of the run the video pools have been full, NaN when they are not full.</summary>
    private double fullSince = double.NaN;

    /// <summary>When the video cap last changed, in seconds.</summary>
    private double lastVideoChange = double.NegativeInfinity;

    /// <summary>When the video cap last rose rather than fell.</summary>
    private double lastVideoRaise = double.NegativeInfinity;

    /// <summary>The wait before the next video raise, in seconds.</summary>
    private double videoWait = RaiseQuiet;

    /// <summary>The start of the run memory has been near the limit, NaN when it has dipped clear.</summary>
    private double nearSince = double.NaN;

    /// <summary>The start of the run memory has been below the raise mark, NaN when it has not.</summary>
    private double wideSince = double.NaN;

    /// <summary>When the memory cap last changed, in seconds.</summary>
    private double lastMemoryChange = double.NegativeInfinity;

    /// <summary>When the memory cap last rose rather than fell.</summary>
    private double lastMemoryRaise = double.NegativeInfinity;

    /// <summary>The wait before the next memory raise, in seconds.</summary>
    private double memoryWait = MemoryQuiet;

    /// <summary>The lowest the load has been since the last cut.</summary>
    private long lowSinceCut = long.MaxValue;

    /// <summary>The load at the last cut.</summary>
    private long loadAtCut;

    /// <summary>The time of the last cut, negative infinity when there has been none.</summary>
    private double lastCut = double.NegativeInfinity;

    /// <summary>Whether the view being held has been noted since the last cut, so that it is noted once rather than every few seconds.</summary>
    private bool heldLogged;

    /// <summary>A line for the Game log about how the view stands, if it has one to give.</summary>
    public string? TakeNote()
    {
        // The note is cleared as it is taken, so each one is handed out only once.
        var reason = note;
        note = null;
        return reason;
    }
    private string? note;

    /// <summary>
    /// The cap on the view distance, in blocks. The video ceiling is weighed first and the memory
    /// ceiling after it.
    /// </summary>
    /// <param name="now">The time, in seconds.</param>
    /// <param name="setting">The client's setting, in blocks.</param>
    /// <param name="change">Why the cap changed this call, or null.</param>
    /// <returns>The cap in blocks, or 0 when the setting is not capped.</returns>
    public int Update(double now, int setting, Video video, Memory memory, out string? change)
    {
        change = null;
        // The floor never asks for more than the setting: a setting of 96 gives 96, one of 512
        // gives 128.
        var floor = Math.Min(setting, Floor);

        // A cap at or above the setting caps nothing, for instance after the player lowers the
        // setting, so it is dropped back to none.
        if (videoCap >= setting) videoCap = 0;
        if (memoryCap >= setting) memoryCap = 0;

        var current = Cap(setting);

        UpdateVideo(now, setting, floor, current, video, memory, ref change);
        // Taken again so that the memory step measures its cut from a video cut made in this same
        // call.
        current = Cap(setting);
        UpdateMemory(now, setting, floor, current, memory, ref change);

        var cap = Cap(setting);
        return cap >= setting ? 0 : cap;
    }

    private void UpdateVideo(double now, int setting, int floor, int current, Video video, Memory memory, ref string? change)
    {
        // An unknown reading changes nothing, not even the run timers.
        if (!video.Known) return;

        if (video.Full && video.ChunkVertices > 0)
        {
            // The run starts at the first full reading; a cut needs two seconds of it and ten
            // seconds since the last video change.
            if (double.IsNaN(fullSince)) fullSince = now;
            if (now - fullSince < FullFor || now - lastVideoChange < BetweenCuts) return;
            // Rounded down to whole steps: a fit reach of 300.5 gives 288, kept no lower than the
            // floor.
            var cut = Math.Max(floor, Down(video.FitReach));
            // Only a cut below the present video cap, or below the setting when there is none,
            // goes ahead.
            if (cut >= (videoCap == 0 ? setting : videoCap)) return;
            // A cut soon after a raise doubles the wait before the next raise.
            if (cut < current && now - lastVideoRaise < SwingWindow) videoWait = Math.Min(videoWait * 2d, LongestWait);
            // The video cap is lowered even when the memory cap already holds the view lower; then
            // only the cap's value and lastVideoChange move, with no note and no reset of the
            // memory bookkeeping.
            videoCap = cut;
            lastVideoChange = now;
            if (cut < current)
            {
                lastCut = now;
                // When memory is unknown the load at the previous cut is kept.
                loadAtCut = memory.Known ? memory.LoadBytes : loadAtCut;
                // The low mark restarts here so the memory step measures any fall from this cut.
                lowSinceCut = loadAtCut;
                heldLogged = false;
                change = string.Create(System.Globalization.CultureInfo.InvariantCulture,
                    $"the geometry pools are full at the graphics card's budget, and what the chunks hold fits within {cut} blocks ({video.Waiting} chunk units waiting for room)");
            }
            return;
        }

        // Any reading that is not full breaks the run, so the two seconds start over.
        fullSince = double.NaN;

        // After 1800 seconds without a video change the doubled wait returns to 30 seconds.
        if (now - lastVideoChange > RaiseQuiet * 60) videoWait = RaiseQuiet;

        if (videoCap == 0 || now - lastVideoChange < videoWait) return;
        // A raise holds off while memory is within the wide band of where a collection is due.
        if (memory.Known && memory.TotalBytes > 0 && memory.ThresholdBytes > 0 && memory.LoadBytes >= memory.ThresholdBytes - (long)(memory.TotalBytes * MemoryWideShare)) return;
        // A raise adds 64 blocks and is weighed by the vertices it would bring: these grow with
        // the area, so with the square of the reach.
        var raised = videoCap + Step * 2;
        // Kept at least one step so a tiny traced reach cannot blow up the division.
        double tracedReach = Math.Max(video.TracedReach, Step);
        // Example: 10 M vertices traced at 256 blocks, cap 256 raised to 320, gives 10 M × (102400
        // − 65536) / 65536 ≈ 5.6 M, so the pools need about 9.4 M free for the 0.6 share to allow
        // it.
        var demand = video.ChunkVertices * ((double)raised * raised - (double)videoCap * videoCap) / (tracedReach * tracedReach);
        if (demand > RaiseShare * video.RoomVertices) return;
        // A raise that reaches the setting removes the cap.
        videoCap = raised >= setting ? 0 : raised;
        lastVideoChange = now;
        lastVideoRaise = now;
        change = string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"the geometry pools have room for {video.RoomVertices / 1e6:0.0} M more vertices and the next {Step * 2} blocks need about {demand / 1e6:0.0} M");
    }

    private void UpdateMemory(double now, int setting, int floor, int current, Memory memory, ref string? change)
    {
        // With no total or threshold the marks cannot be placed, so nothing changes.
        if (!memory.Known || memory.TotalBytes <= 0 || memory.ThresholdBytes <= 0) return;

        // Example: 16 GB in all with a collection due at 12 GB puts the near mark at 11.68 GB and
        // the raise mark at 11.2 GB.
        var near = memory.ThresholdBytes - (long)(memory.TotalBytes * MemoryNearShare);
        var wide = memory.ThresholdBytes - (long)(memory.TotalBytes * MemoryWideShare);
        // The low mark is kept up to date on every reading, whether near or not.
        lowSinceCut = Math.Min(lowSinceCut, memory.LoadBytes);
        if (memory.LoadBytes >= near)
        {
            // Being near breaks any run below the raise mark.
            wideSince = double.NaN;

            if (double.IsNaN(nearSince)) nearSince = now;

            // Beyond the point where a collection is due, the waits are shorter.
            var past = memory.LoadBytes >= memory.ThresholdBytes;
            // One percent of all memory is the step that counts as a fall or a rise.
            var memoryStep = (long)(memory.TotalBytes * MemoryFallingShare);
            var noCutYet = double.IsNegativeInfinity(lastCut);
            // A cut is judged to have helped when the load dropped at least that step below its
            // level at the cut.
            var falling = lowSinceCut <= loadAtCut - memoryStep;
            var risen = memory.LoadBytes >= lowSinceCut + memoryStep;
            var waited = now - lastCut >= (past ? IneffectivePastWait : IneffectiveWait);
            // The first cut ever goes ahead; after that, a cut that helped allows another only
            // once the load has climbed back a step above its low, and a cut that did not help
            // allows another only after the long wait; a load that fell and stayed down holds the
            // view.
            var proceed = noCutYet || falling && risen || !falling && waited;
            // The held note is set once per cut, only when the last cut freed nothing, the wait is
            // not over and the usual spacing has passed.
            if (!noCutYet && !falling && !waited && !heldLogged && now - lastCut >= (past ? BetweenPastCuts : BetweenMemoryCuts))
            {
                heldLogged = true;
                note = string.Create(System.Globalization.CultureInfo.InvariantCulture,
                    $"the system's memory is {Percent(memory.LoadBytes, memory.TotalBytes)} % in use, but the last cut freed none of it; the view is held, and tried once more in {(past ? IneffectivePastWait : IneffectiveWait) - (now - lastCut):0} s");
            }
            if (now - nearSince >= (past ? PastFor : MemoryFor) && now - lastCut >= (past ? BetweenPastCuts : BetweenMemoryCuts) && proceed)
            {
                // Beyond the collection point a cut takes 128 blocks, otherwise 64.
                var target = past ? Floor : Step * 2;
                // Never below half the setting or the floor: with setting 512 and current 512 a
                // plain cut gives 448 and a past one 384; with current 192 the half-setting bound
                // of 256 leaves no cut at all.
                var cut = Math.Max(Math.Max(floor, Down((double)setting / 2)), Down(current - target));
                if (cut < current)
                {
                    // A memory cut within 180 seconds of a memory raise doubles the memory raise
                    // wait, up to 900 seconds.
                    if (now - lastMemoryRaise < SwingWindow) memoryWait = Math.Min(memoryWait * 2d, LongestWait);
                    memoryCap = cut;
                    lastMemoryChange = now;
                    lastCut = now;
                    loadAtCut = memory.LoadBytes;
                    lowSinceCut = memory.LoadBytes;
                    heldLogged = false;
                    change = string.Create(System.Globalization.CultureInfo.InvariantCulture,
                        $"the system's memory is {Percent(memory.LoadBytes, memory.TotalBytes)} % in use, near the {Percent(memory.ThresholdBytes, memory.TotalBytes)} % where the runtime stops the game for a full collection");
                }
            }
            return;
        }

        // Below the near mark the near run ends, so the 15 or 5 seconds start over next time.
        nearSince = double.NaN;

        // Between the raise mark and the near mark the view neither shrinks nor grows.
        if (memory.LoadBytes >= wide)
        {
            wideSince = double.NaN;
            return;
        }

        if (double.IsNaN(wideSince)) wideSince = now;

        // After 1800 seconds without a memory change the doubled wait returns to 60 seconds.
        if (now - lastMemoryChange > MemoryQuiet * 30) memoryWait = MemoryQuiet;

        // A raise needs a cap, a run below the raise mark as long as the wait, and as long again
        // since the last memory change.
        if (memoryCap == 0 || now - wideSince < memoryWait || now - lastMemoryChange < memoryWait) return;

        var raised = memoryCap + Step * 2;
        memoryCap = raised >= setting ? 0 : raised;
        lastMemoryChange = now;
        lastMemoryRaise = now;
        change = string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"the system's memory is down to {Percent(memory.LoadBytes, memory.TotalBytes)} % in use");
    }

    /// <summary>
    /// The lower of the setting and any cap that is set, but never below the floor.
    /// </summary>
    private int Cap(int setting)
    {
        var cap = setting;
        if (videoCap > 0) cap = Math.Min(cap, videoCap);
        if (memoryCap > 0) cap = Math.Min(cap, memoryCap);
        return Math.Max(cap, Math.Min(setting, Floor));
    }

    /// <summary>
    /// Rounds down to a multiple of 32 and treats negatives as 0: 300 gives 288.
    /// </summary>
    private static int Down(double blocks) => (int)Math.Floor(Math.Max(0d, blocks) / Step) * Step;
    /// <summary>
    /// Callers pass a whole already checked to be above zero.
    /// </summary>
    private static int Percent(long part, long whole) => (int)Math.Round(100d * part / whole);

    /// <summary>What the video scene reports: whether it is known, whether the geometry pools are full, the reach the chunks fit within, the reach last traced, the chunk units waiting for room, the vertices the chunks hold and the room left in the pools.</summary>
    public readonly record struct Video(bool Known, bool Full, float FitReach, float TracedReach, uint Waiting, ulong ChunkVertices, ulong RoomVertices);

    /// <summary>What the runtime reports: whether it is known, its load, where its full collection starts, and the whole of its memory.</summary>
    public readonly record struct Memory(bool Known, long LoadBytes, long ThresholdBytes, long TotalBytes);

}
