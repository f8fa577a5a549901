/*
 * Keeps a once-a-second record of memory use while the game client runs. A game tick every 1000 ms
 * first runs any test compaction that is due, then reads the native core's counters. It may start
 * a worker read of the process's counters, then writes one CSV row from the managed heap's
 * counters and per-tick deltas. Every thirtieth second it also writes a summary line to the log.
 * The worker hands back its results through a lock-guarded pair and an interlocked string, so the
 * game thread never waits on that read. Dispose stops the ticks before closing the CSV.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Config;

namespace VsRtx.Scene;

/// <summary>
/// The system's own side of System memory (docs/ram.md): one line a second to a CSV in Logs, and
/// a line every half minute to the log file, so a run reads, or is read from outside, as its memory
/// went. The managed heap's counters, the native core's and the process's are set side by side.
/// Read-only, and it never collects on its own: only a test compaction asked for by
/// VS_RTX_TEST_COMPACT_AT does.
/// </summary>
internal sealed partial class RamLedger : IDisposable
{
    const string LogPrefix = "[vspt] ";
    const int SessionsKept = 6;
    const double MiB = 1024.0 * 1024.0;
    const double GiB = 1024.0 * 1024.0 * 1024.0;
    /// <summary>
    /// A tick logs when seconds is a nonzero multiple of this, so at 30, 60, 90 and so on.
    /// </summary>
    const int LineEvery = 30;   // half a minute of seconds, to the log
    const int ProcessEvery = 5;  // the process's own counters, at most this often
    const int SitesFirst = 60;   // a minute in, the large allocation sites, once
    const int SitesEvery = 300;  // and once in five minutes after
    const int SitesListed = 12;  // the largest blocks listed

    /// <summary>Whether VS_RTX_RAM_HEAPS is set to 1.</summary>
    static readonly bool Heaps = Environment.GetEnvironmentVariable("VS_RTX_RAM_HEAPS") == "1";

    /// <summary>Whether VS_RTX_RAM_REGIONS is set to 1.</summary>
    static readonly bool Regions = Environment.GetEnvironmentVariable("VS_RTX_RAM_REGIONS") == "1";

    /// <summary>
    /// Also used by Compact and the ticks to write to the log after construction.
    /// </summary>
    readonly ICoreClientAPI api;
    readonly long listener;
    readonly StreamWriter csv;
    readonly DateTime started = DateTime.UtcNow;
    /// <summary>
    /// Whole seconds since started, truncated. A tick that runs late or early can repeat a value or
    /// skip one, and the every-Nth-second checks test this value.
    /// </summary>
    int seconds;

    /// <summary>The native core's own counters (docs/ram.md), read on the tick.</summary>
    bool nativeGone;
    /// <summary>
    /// Ticks still to skip after the native library was not found. It counts down in ReadNative.
    /// </summary>
    int nativeRetry;
    RamNative.Ram native;
    bool nativeKnown;

    /// <summary>The process's own counters, and when they were filled (seconds, -1 before any).</summary>
    readonly object processLock = new object();
    RamNative.Ram process;
    int processAt = -1;
    /// <summary>
    /// Set to 1 while a worker's process read is running and back to 0 in its finally, so at most
    /// one read is ever in flight.
    /// </summary>
    int reading;

    /// <summary>
    /// The large-object sites as one text block, handed over by the worker's read that walked them,
    /// and taken and written to the log on a later tick, like every other log line.
    /// </summary>
    string sites;
    /// <summary>
    /// The second from which the next worker read also walks the large-object sites: 60 at first,
    /// then 300 after each read that asked for them.
    /// </summary>
    int nextSites = SitesFirst;
    /// <summary>
    /// Index of the next entry in compactAt still to run. The array is sorted, so only this entry
    /// needs checking.
    /// </summary>
    int compactNext;
    readonly int[] compactAt = CompactTimes();

    /// <summary>
    /// Baselines for the per-tick deltas, taken at construction, so the first row covers the time
    /// since the ledger was built.
    /// </summary>
    long allocatedBefore = GC.GetTotalAllocatedBytes();
    TimeSpan pauseBefore = GC.GetTotalPauseDuration();
    int gc0Before = GC.CollectionCount(0), gc1Before = GC.CollectionCount(1), gc2Before = GC.CollectionCount(2);

    public RamLedger(ICoreClientAPI api)
    {
        ArgumentNullException.ThrowIfNull(api);
        this.api = api;
        // The sessions a run keeps, this one among them.
        try
        {
            string logs = GamePaths.Logs;
            // The names carry a yyyy-MM-dd_HH-mm-ss stamp, so ordinal order is age order.
            // SkipLast(5) deletes all but the newest five, which leaves six with the new file.
            // With five or fewer old files, nothing is deleted.
            foreach (var old in Directory.GetFiles(logs, "vspt-ram-*.csv").OrderBy(p => p, StringComparer.Ordinal).SkipLast(SessionsKept - 1))
                File.Delete(old);
            string path = Path.Combine(logs, "vspt-ram-" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture) + ".csv");
            // With AutoFlush off, rows reach the disk only when WriteRow flushes or Dispose closes
            // the writer.
            csv = new StreamWriter(path, false, new UTF8Encoding(false)) { AutoFlush = false };
            csv.WriteLine("seconds,gc_index,gc_generation,gc_compacted,full_gc_index,"
                + "gc_committed_mib,heap_mib,fragmented_mib,gen0_mib,gen1_mib,gen2_mib,loh_mib,poh_mib,gen2_free_mib,loh_free_mib,"
                + "load_mib,threshold_mib,total_mib,allocated_mib_s,pause_ms,gc0,gc1,gc2,"
                + "native_mib,native_large_mib,native_allocations,vulkan_mib,"
                + "private_ws_mib,ws_mib,commit_mib,heaps_mib,heaps_allocated_mib,default_heap_mib,gc_regions_mib,arenas_mib,arenas,write_combined_mib,other_private_mib,"
                + "image_mib,mapped_mib,process_age_s,read_ms");
            api.Logger.Notification(LogPrefix
                + "System memory ledger: a row a second to " + path + " (docs/ram.md)");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            api.Logger.Warning(LogPrefix + "System memory ledger: no CSV: " + ex.Message);
            // A null writer makes WriteRow return at once. The tick still runs, so the log lines
            // and test compactions go on without a CSV.
            csv = null;
        }
        // Registered after the CSV is set up, so the first tick never sees a half-built writer.
        listener = api.Event.RegisterGameTickListener(_ => Tick(), 1000);
    }
    /// <summary>
    /// Returns null when VS_RTX_RAM_LEDGER is "0", so callers must allow for no ledger.
    /// </summary>
    public static RamLedger Start(ICoreClientAPI api)
        => Environment.GetEnvironmentVariable("VS_RTX_RAM_LEDGER") == "0" ? null : new RamLedger(api);

    void Tick()
    {
        seconds = (int)(DateTime.UtcNow - started).TotalSeconds;

        // Before the rest of the tick reads any of it, so the row shows what the test compaction moved.
        if (compactNext < compactAt.Length && seconds >= compactAt[compactNext])
        {
            compactNext++;
            Compact();
        }

        ReadNative();
        int nowAt = seconds;

        // The worker starts only once the native counters have been read. It also needs at least
        // ProcessEvery seconds since the last fill. With processAt at -1 at first, the first read
        // can start at second 4. The compare-exchange claims the reading flag, so a tick that
        // finds a read still running skips starting another.
        if (nativeKnown && nowAt - Process().Item2 >= ProcessEvery && Interlocked.CompareExchange(ref reading, 1, 0) == 0)
        {
            bool wantSites = nowAt >= nextSites;
            // The next site walk is scheduled at request time, so a walk that returns nothing
            // still waits the full 300 seconds.
            if (wantSites) nextSites = nowAt + SitesEvery;
            // The process's own read on a worker, never on the game thread.
            Task.Run(() => ReadProcess(wantSites));
        }

        var gc = GC.GetGCMemoryInfo();
        var full = LastFull();
        long allocated = GC.GetTotalAllocatedBytes();
        var pause = GC.GetTotalPauseDuration();
        int gc0 = GC.CollectionCount(0), gc1 = GC.CollectionCount(1), gc2 = GC.CollectionCount(2);

        WriteRow(gc, full, allocated - allocatedBefore, (pause - pauseBefore).TotalMilliseconds,
            gc0 - gc0Before, gc1 - gc1Before, gc2 - gc2Before);
        // The current totals become the next tick's baselines, so each row holds one tick's
        // allocations, pause time and collection counts.
        allocatedBefore = allocated;
        pauseBefore = pause;
        gc0Before = gc0;
        gc1Before = gc1;
        gc2Before = gc2;

        // Every half minute: the figures of the log line are the same counters the CSV row's are,
        // read in the same instant.
        if (nowAt > 0 && nowAt % LineEvery == 0)
            api.Logger.Notification(LogPrefix + Line(gc, full));

        // The large blocks, on the tick after a read that had walked them, to the log only.
        string doneSites = Interlocked.Exchange(ref sites, null);
        // The exchange takes the worker's block and clears it in one step, so each block is logged
        // once, on the game thread.
        if (doneSites != null)
            foreach (var site in doneSites.Split('\n', StringSplitOptions.RemoveEmptyEntries))
                api.Logger.Notification(LogPrefix + site);
    }

    /// <summary>The native core's own every tick, read from its buffer (docs/ram.md).</summary>
    void ReadNative()
    {
        // Once nativeRetry is set to 30, each later tick decrements it and returns while it stays
        // above zero. That skips 29 ticks, and the tick that takes it from 1 to 0 tries the read
        // again.
        if (nativeGone || nativeRetry > 0 && --nativeRetry > 0) return;
        try
        {
            var ram = new RamNative.Ram { Size = (uint)Marshal.SizeOf<RamNative.Ram>() };
            // Only a return of exactly 1 counts as known. Any other result blanks the native
            // columns and stops the process read from starting.
            nativeKnown = RamNative.Read(ref ram) == 1;
            native = ram;
        }
        catch (EntryPointNotFoundException)
        {
            nativeGone = true; // the core in the tree predates the export, for good
            nativeKnown = false;
        }
        catch (DllNotFoundException)
        {
            nativeRetry = LineEvery; // not yet loaded: tried again later
            nativeKnown = false;
        }
    }

    /// <summary>
    /// The large-object sites of the native heap, two calls where the first tells the size the
    /// second's buffer needs, so the churn that made them grow is visible in kind, not as a total alone.
    /// </summary>
    static unsafe string Describe()
    {
        // A null buffer with length 0 asks only for the size needed.
        int wanted = RamNative.Describe(null, 0, SitesListed);
        if (wanted <= 1) return string.Empty; // nothing but a terminator, so nothing to list
        // The extra 4096 bytes leave room for text that grew between the two calls.
        var bytes = new byte[wanted + 4096];
        int total;
        fixed (byte* pointer = bytes) total = RamNative.Describe(pointer, bytes.Length, SitesListed);
        // Looks for the terminator only within the bytes the second call reported, bounded by the
        // buffer. For example, total 100 with a zero byte at index 99 gives length 100, and 99
        // bytes are decoded.
        int nul = Array.IndexOf(bytes, (byte)0, 0, Math.Min(Math.Max(total, 1), bytes.Length));
        int length = nul < 0 ? Math.Min(total, bytes.Length) : nul + 1;
        var siteLines = new StringBuilder();
        var threads = new StringBuilder();
        int named = 0;
        foreach (var line in Encoding.UTF8.GetString(bytes, 0, length - 1).Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            // Lines are tab-separated. A "thread" line contributes its second and third fields,
            // and a "site" line its second through fourth fields. Either needs at least four
            // fields, and other lines are ignored.
            var fields = line.Split('\t');
            if (fields[0] == "thread" && fields.Length >= 4)
                threads.Append(threads.Length == 0 ? "" : ", ").Append(fields[1]).Append(' ').Append(Mib(fields[2]));
            else if (fields[0] == "site" && fields.Length >= 4)
                siteLines.Append(string.Create(CultureInfo.InvariantCulture,
                    $"System memory, the native core's large allocation site {++named}: {Mib(fields[1])} in {fields[2]}, {fields[3]}\n"));
        }
        return "System memory, the native core's own by thread: " + threads + "\n" + siteLines;
    }

    /// <summary>
    /// Only a plain unsigned integer is converted, so "3145728" becomes "3.0 MiB". Anything else,
    /// including a sign or spaces, is returned as it came.
    /// </summary>
    static string Mib(string bytes) => ulong.TryParse(bytes, NumberStyles.None, CultureInfo.InvariantCulture, out var value)
        ? string.Create(CultureInfo.InvariantCulture, $"{value / MiB:0.0} MiB")
        : bytes;

    /// <summary>One read of the OS's own accounting for the process, on a worker, never on the game thread (docs/ram.md).</summary>
    void ReadProcess(bool wantSites)
    {
        try
        {
            var counters = new RamNative.Ram { Size = (uint)Marshal.SizeOf<RamNative.Ram>() };
            int read = RamNative.ReadProcess(ref counters);
            // The walk rides on a read only when the tick asked for it.
            string block = wantSites ? Describe() : null;
            // A block of Length 0 clears any pending block, so nothing is logged. A null block,
            // when no walk was asked for, leaves a pending block alone.
            if (block != null) Interlocked.Exchange(ref sites, block.Length == 0 ? null : block);
            // The counters and the second they were filled are set together under the lock, so
            // Process never returns one without the other.
            lock (processLock) { process = counters; processAt = seconds; }
        }
        finally { Interlocked.Exchange(ref reading, 0); }
    }

    /// <summary>The row reads the last filled process counters, so the row and the log line agree.</summary>
    (RamNative.Ram, int) Process()
    {
        // Copies the pair under the lock, so the game thread reads a whole set written by one
        // worker read.
        lock (processLock) return (process, processAt);
    }

    void WriteRow(GCMemoryInfo gc, GCMemoryInfo full, long allocated, double pauseMs, int gc0, int gc1, int gc2)
    {
        // An unknown value writes an empty field, keeping the column count fixed.
        string N(double v, bool known) => known ? v.ToString("0.0", CultureInfo.InvariantCulture) : "";
        // Generations 3 and 4 go to the loh and poh columns. Sizes and free space come from the
        // last full collection, not from the latest one.
        double Gen(int n) => SizeAfter(full, n) / MiB;
        double Free(int gen) => FreeAfter(full, gen) / MiB;
        if (csv == null) return;
        var own = native;
        var (os, at) = Process();

        // These read back as empty and not zero wherever their source did not, so a run that asked
        // for neither reads as it ever did (docs/ram.md, Where the rest are).
        bool processOs = at >= 0 && (os.Flags & 4u) != 0;
        bool regions = processOs && (os.Flags & 16u) != 0;
        bool heaps = processOs && (os.Flags & 8u) != 0;

        csv.WriteLine(string.Join(',',
            seconds.ToString(CultureInfo.InvariantCulture),
            gc.Index.ToString(CultureInfo.InvariantCulture), gc.Generation.ToString(CultureInfo.InvariantCulture),
            gc.Compacted ? "1" : "0", full.Index.ToString(CultureInfo.InvariantCulture),
            N(gc.TotalCommittedBytes / MiB, true), N(gc.HeapSizeBytes / MiB, true), N(full.FragmentedBytes / MiB, true),
            N(Gen(0), true), N(Gen(1), true), N(Gen(2), true), N(Gen(3), true), N(Gen(4), true),
            N(Free(2), true), N(Free(3), true),
            N(gc.MemoryLoadBytes / MiB, true), N(gc.HighMemoryLoadThresholdBytes / MiB, true), N(gc.TotalAvailableMemoryBytes / MiB, true),
            N(allocated / MiB, true), pauseMs.ToString("0.0", CultureInfo.InvariantCulture),
            gc0.ToString(CultureInfo.InvariantCulture), gc1.ToString(CultureInfo.InvariantCulture), gc2.ToString(CultureInfo.InvariantCulture),
            N(own.NativeBytes / MiB, nativeKnown && (own.Flags & 1u) != 0),
            N(own.NativeLargeBytes / MiB, nativeKnown && (own.Flags & 1u) != 0),
            nativeKnown ? own.NativeAllocations.ToString(CultureInfo.InvariantCulture) : "",
            N(own.VulkanTotal / MiB, nativeKnown && (own.Flags & 2u) != 0),
            N(os.PrivateWorkingSet / MiB, regions), N(os.WorkingSet / MiB, processOs), N(os.Commit / MiB, processOs),
            N(os.HeapsCommitted / MiB, heaps), N(os.HeapsAllocated / MiB, heaps), N(os.DefaultHeapCommitted / MiB, heaps), N(os.GcCommitted / MiB, regions),
            N(os.ArenasCommitted / MiB, regions), regions ? os.Arenas.ToString(CultureInfo.InvariantCulture) : "", N(os.WriteCombinedCommitted / MiB, regions),
            N(os.OtherPrivateCommitted / MiB, regions),
            N(os.ImageCommitted / MiB, regions), N(os.MappedCommitted / MiB, regions),
            processOs ? (seconds - at).ToString(CultureInfo.InvariantCulture) : "",
            N(os.ReadMicroseconds / 1000.0, processOs)));
        // Every tenth second, not once a second.
        if (seconds % 10 == 0) csv.Flush();
    }

    string Line(GCMemoryInfo gc, GCMemoryInfo full)
    {
        double Gen(int n) => SizeAfter(full, n) / GiB;

        var line = new StringBuilder("System memory: ");
        var (os, at) = Process();
        bool processKnown = at >= 0 && (os.Flags & 4u) != 0;
        bool osKnown = processKnown && (os.Flags & 16u) != 0;
        // With region counters, the line gives the private working set. Without them, it falls
        // back to the whole working set.
        if (osKnown)
            line.Append(string.Create(CultureInfo.InvariantCulture, $"the process {os.PrivateWorkingSet / GiB:0.00} GB in RAM of its own, {os.Commit / GiB:0.00} committed (write-combined, video memory: {os.WriteCombinedCommitted / GiB:0.00}); "));
        else if (processKnown)
            line.Append(string.Create(CultureInfo.InvariantCulture, $"the process {os.WorkingSet / GiB:0.00} GB in RAM, {os.Commit / GiB:0.00} committed (video memory among it); "));
        // Alive is the heap size less its free space, both at the last full collection.
        line.Append(string.Create(CultureInfo.InvariantCulture, $"the managed heap {gc.TotalCommittedBytes / GiB:0.00} GB committed, {(full.HeapSizeBytes - full.FragmentedBytes) / GiB:0.00} alive (gen2 {Gen(2):0.00}, large {Gen(3):0.00}) and {full.FragmentedBytes / GiB:0.00} free at the last full collection"));
        // The native core's own share, and the driver's, separately; with the heaps below, the rest apart too.
        var own = native;
        if (nativeKnown) line.Append(string.Create(CultureInfo.InvariantCulture, $"; the native core's own {own.NativeBytes / GiB:0.00} GB ({own.NativeLargeBytes / GiB:0.00} in large blocks)"));
        if (nativeKnown && (own.Flags & 2u) != 0) line.Append(string.Create(CultureInfo.InvariantCulture, $", the Vulkan driver's {own.VulkanTotal / GiB:0.00}"));
        if (nativeKnown && own.ForeignFrees != 0) line.Append(string.Create(CultureInfo.InvariantCulture, $" ({own.ForeignFrees} frees of blocks not the ledger's, left alone)"));
        if (osKnown && (os.Flags & 8u) != 0)
            line.Append(string.Create(CultureInfo.InvariantCulture, $"; every heap {os.HeapsCommitted / GiB:0.00} GB (the default {os.DefaultHeapCommitted / GiB:0.00}), other private {(os.OtherPrivateCommitted - Math.Min(os.OtherPrivateCommitted, os.HeapsCommitted)) / GiB:0.00}"));
        else if (osKnown)
            line.Append(string.Create(CultureInfo.InvariantCulture, $"; other private memory, the heaps in it, {os.OtherPrivateCommitted / GiB:0.00} GB"));
        if (osKnown) line.Append(string.Create(CultureInfo.InvariantCulture, $", arenas {os.ArenasCommitted / GiB:0.00} in {os.Arenas}, DLLs {os.ImageCommitted / GiB:0.00} (read in {os.ReadMicroseconds / 1000.0:0.0} ms)"));
        // Math.Max with 1 keeps the percentages finite when the available memory reads as zero.
        line.Append(string.Create(CultureInfo.InvariantCulture, $"; the system {100.0 * gc.MemoryLoadBytes / Math.Max(gc.TotalAvailableMemoryBytes, 1):0} % in use (the runtime blocks from {100.0 * gc.HighMemoryLoadThresholdBytes / Math.Max(gc.TotalAvailableMemoryBytes, 1):0} %)"));
        return line.ToString();
    }

    static GCMemoryInfo LastFull()
    {
        // A kind that has not happened yet has Index 0. Of the two kinds, the one with the higher
        // Index is the more recent full collection, and ties go to the background one.
        var background = GC.GetGCMemoryInfo(GCKind.Background);
        var blocking = GC.GetGCMemoryInfo(GCKind.FullBlocking);
        return background.Index >= blocking.Index ? background : blocking;
    }

    void Compact()
    {
        // VS_RTX_TEST_COMPACT_AT is the times, seconds into a run, comma separated.
        bool aggressive = Environment.GetEnvironmentVariable("VS_RTX_TEST_COMPACT") == "aggressive";
        // The counters taken before the collection and again after it, so the change is in the log's own numbers.
        var before = GC.GetGCMemoryInfo();
        long committedBefore = before.TotalCommittedBytes;
        long workingSetBefore = Environment.WorkingSet;
        var begun = Stopwatch.StartNew();
        // CompactOnce applies to the next blocking full collection, which the Collect call below
        // is.
        GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
        GC.Collect(2, aggressive ? GCCollectionMode.Aggressive : GCCollectionMode.Forced, blocking: true, compacting: true);
        // Before anything that runs on after this, so what is printed is what the call cost.
        double called = begun.Elapsed.TotalMilliseconds;
        var after = GC.GetGCMemoryInfo(GCKind.FullBlocking);
        double pause = 0;
        // The pause is summed over the pause periods recorded for the last full blocking
        // collection, which is the one just forced.
        foreach (var p in after.PauseDurations) pause += p.TotalMilliseconds;
        long committedAfter = after.TotalCommittedBytes;
        long workingSetAfter = Environment.WorkingSet;
        api.Logger.Notification(LogPrefix + string.Create(CultureInfo.InvariantCulture,
            $"System memory, a test compaction ({(aggressive ? "aggressive" : "forced, the large object heap with it")}) at {seconds} s: the call took {called:0} ms, the collector paused {pause:0} ms; "
            + $"the heap {before.HeapSizeBytes / GiB:0.00} to {after.HeapSizeBytes / GiB:0.00} GB, free {before.FragmentedBytes / GiB:0.00} to {after.FragmentedBytes / GiB:0.00}, "
            + $"committed {committedBefore / GiB:0.00} to {committedAfter / GiB:0.00}; the working set {workingSetBefore / GiB:0.00} to {workingSetAfter / GiB:0.00} GB; "
            + $"the system {100.0 * before.MemoryLoadBytes / Math.Max(before.TotalAvailableMemoryBytes, 1):0} to {100.0 * after.MemoryLoadBytes / Math.Max(after.TotalAvailableMemoryBytes, 1):0} % in use"));
    }

    static int[] CompactTimes()
    {
        string raw = Environment.GetEnvironmentVariable("VS_RTX_TEST_COMPACT_AT");
        if (string.IsNullOrWhiteSpace(raw)) return [];
        // Entries that do not parse, or are negative, become -1 and are dropped. The rest are
        // sorted, so "120, x, 60" gives [60, 120]. A duplicate stays and runs a second compaction
        // on the following tick.
        return raw.Split(',').Select(t => int.TryParse(t.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : -1)
            .Where(v => v >= 0).Order().ToArray();
    }

    public void Dispose()
    {
        // The tick is unregistered first, so no tick can write to a writer that is already closed.
        api.Event.UnregisterGameTickListener(listener);
        csv?.Dispose();
    }
}
