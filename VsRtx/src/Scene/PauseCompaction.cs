/*
 * Checks the pause state every frame from the Done render stage. Once the game has stayed paused
 * for 1.5 seconds, it decides a single time whether to force a full compacting collection. It
 * estimates unused committed memory from the most recent full collection and compacts, large
 * object heap included, only when that reaches 512 MiB, then logs the sizes before and after.
 * Start returns null when VS_RTX_GC_PAUSE_COMPACT is "0", and Dispose unregisters the renderer.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Runtime;
using Vintagestory.API.Client;

namespace VsRtx.Scene;

/// <summary>
/// Once per pause, after the game has been paused a while, compacts the managed heap when enough committed
/// memory sits unused, and logs what it gave back.
/// </summary>
internal sealed class PauseCompaction : IRenderer, IDisposable
{
    private const string LogPrefix = "[vspt] ";
    private const double GiB = 1073741824d;
    private const long WorthBytes = 536870912L;

    /// <summary>
    /// Number of Stopwatch ticks in 1.5 seconds: Frequency * 3 / 2.
    /// </summary>
    private static readonly long AfterTicks = Stopwatch.Frequency * 3L / 2L;

    private readonly ICoreClientAPI api;
    private bool doneThisPause;
    /// <summary>
    /// -1 means not paused; otherwise it holds the timestamp of the first paused frame.
    /// </summary>
    private long pausedSince = -1L;

    private PauseCompaction(ICoreClientAPI api)
    {
        this.api = api;
        api.Event.RegisterRenderer(this, EnumRenderStage.Done, "vsrtx-pause-compaction");
    }

    public double RenderOrder => 1d;

    public int RenderRange => 0;

    public static PauseCompaction? Start(ICoreClientAPI api)
    {
        ArgumentNullException.ThrowIfNull(api);
        if (Environment.GetEnvironmentVariable("VS_RTX_GC_PAUSE_COMPACT") == "0")
        {
            return null;
        }

        return new PauseCompaction(api);
    }

    public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
    {
        if (!api.IsGamePaused)
        {
            // Unpausing resets both fields, so the next pause gets its own wait and its own check.
            pausedSince = -1L;
            doneThisPause = false;
            return;
        }

        long now = Stopwatch.GetTimestamp();
        if (pausedSince < 0L)
        {
            pausedSince = now;
        }

        if (doneThisPause || now - pausedSince < AfterTicks)
        {
            return;
        }

        // Set before the memory test, so a pause that falls short of WorthBytes is not checked
        // again on every frame.
        doneThisPause = true;
        GCMemoryInfo last = LastFull();
        // Committed bytes minus the live bytes of the last full collection (heap size less
        // fragmentation). For example, 3 GiB committed with a 2 GiB heap and 0.5 GiB fragmented
        // gives 1.5 GiB unused, which is enough to compact.
        long unused = GC.GetGCMemoryInfo().TotalCommittedBytes - (last.HeapSizeBytes - last.FragmentedBytes);
        if (unused < WorthBytes)
        {
            return;
        }

        long committedBefore = GC.GetGCMemoryInfo().TotalCommittedBytes;
        long workingSetBefore = Environment.WorkingSet;
        Stopwatch watch = Stopwatch.StartNew();
        // CompactOnce makes the next blocking generation 2 collection also compact the large
        // object heap; the runtime resets the setting afterwards.
        GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
        GC.Collect(2, GCCollectionMode.Aggressive, true, true);
        double milliseconds = watch.Elapsed.TotalMilliseconds;
        GCMemoryInfo after = GC.GetGCMemoryInfo(GCKind.FullBlocking);
        api.Logger.Notification(LogPrefix + string.Create(CultureInfo.InvariantCulture,
            $"Garbage collector: the heap compacted while the game is paused, in {milliseconds:0} ms: committed {committedBefore / GiB:0.00} to {after.TotalCommittedBytes / GiB:0.00} GB ({unused / GiB:0.00} unused before), the working set {workingSetBefore / GiB:0.00} to {Environment.WorkingSet / GiB:0.00} GB"));
    }

    /// <summary>
    /// Returns whichever of the latest background and full blocking collections has the higher
    /// Index, that is, the more recent one.
    /// </summary>
    private static GCMemoryInfo LastFull()
    {
        GCMemoryInfo background = GC.GetGCMemoryInfo(GCKind.Background);
        GCMemoryInfo blocking = GC.GetGCMemoryInfo(GCKind.FullBlocking);
        return background.Index < blocking.Index ? blocking : background;
    }

    public void Dispose()
    {
        api.Event.UnregisterRenderer(this, EnumRenderStage.Done);
    }
}
