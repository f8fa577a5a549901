/*
 * Watches for pauses between frames and logs what the processor was doing during them. The
 * renderer callbacks on the game thread only stamp the times a frame starts and finishes. A
 * background thread wakes every 2 ms, and once the last finished frame is older than the threshold
 * it snapshots every process and thread through NtQuerySystemInformation. It adds up per-gap
 * counts from those snapshots, and when the next frame starts it writes one summary line if the
 * gap was long enough. The snapshot buffer, the per-process tables and the game thread's last
 * state belong to the watcher thread, apart from the free in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Vintagestory.API.Client;

namespace VsRtx.Scene;

/// <summary>
/// Says what else was on the processor while the game stopped between frames. Switched on by
/// &lt;c&gt;VS_RTX_LIVE_TEST_STALLS&lt;/c&gt;; writes its findings to the log, where they are read
/// along with the pauses themselves.
///
/// A thread can also not run without being asleep - preempted, or waiting for a
/// processor like any other - so "which state a thread was in" is not the same
/// question as "who was ahead of the game on the processor". Both are kept.
/// </summary>
internal sealed class LiveTestStallSampler : IRenderer, IDisposable
{
    const string LogPrefix = "[vspt] ";
    const int SystemProcessInformation = 5;
    const uint StatusInfoLengthMismatch = 0xC0000004;
    /// <summary>
    /// Indexed by the thread state number read in Snapshot, so 2 is "running" and 5 is "waiting";
    /// numbers outside the array are printed raw by StateName.
    /// </summary>
    static readonly string[] States =
    [
        "initialised", "ready", "running", "standby", "terminated", "waiting",
        "transition", "deferred ready"
    ];
    static readonly string[] WaitReasons =
    [
        "Executive", "FreePage", "PageIn", "PoolAllocation", "DelayExecution", "Suspended",
        "UserRequest", "WrExecutive", "WrFreePage", "WrPageIn", "WrPoolAllocation", "WrDelayExecution",
        "WrSuspended", "WrUserRequest", "WrEventPair", "WrQueue", "WrLpcReceive", "WrLpcReply",
        "WrVirtualMemory", "WrPageOut", "WrRendezvous", "WrKeyedEvent", "WrTerminated", "WrProcessInSwap",
        "WrCpuRateControl", "WrCalloutStack", "WrKernel", "WrResource", "WrPushLock", "WrMutex",
        "WrQuantumEnd", "WrDispatchInt", "WrPreempted", "WrYieldExecution", "WrFastMutex", "WrGuardedMutex",
        "WrRundown", "WrAlertByThreadId", "WrDeferredPreempt", "WrPhysicalFault", "WrIoRing", "WrMdlCache",
        "WrRcu"
    ];

    readonly ICoreClientAPI api;
    readonly long thresholdTicks;
    /// <summary>
    /// Taken on the thread that constructs the sampler, so IfWanted must be called from the game
    /// thread for the right thread to be watched.
    /// </summary>
    readonly uint gameThread = GetCurrentThreadId();
    bool nativeWatch;
    readonly int ownProcess = Environment.ProcessId;
    /// <summary>
    /// Per-process processor total from the latest snapshot; previousCpu keeps the one before, so
    /// each sample can add the difference.
    /// </summary>
    readonly Dictionary<int, long> processCpu = new(1024);
    readonly Dictionary<int, long> previousCpu = new(1024);
    readonly List<(int Process, uint Thread)> running = new(64);
    /// <summary>
    /// Cached once per process id, because the name only needs reading the first time an id
    /// appears.
    /// </summary>
    readonly Dictionary<int, string> names = new(1024);
    readonly Thread watcher;
    volatile bool stop;
    /// <summary>
    /// Both stay 0 until the first frame, and the watcher does nothing until a Done stamp exists.
    /// </summary>
    long frameStartQpc, frameDoneQpc;
    IntPtr buffer;
    /// <summary>
    /// gameState and gameWait stay -1 until the game thread is found in a snapshot; logged caps the
    /// number of reports.
    /// </summary>
    int bufferSize = 4 * 1024 * 1024, gameState = -1, gameWait = -1, logged;

    [DllImport("ntdll.dll")]
    static extern uint NtQuerySystemInformation(int infoClass, IntPtr buffer, int length, out int returned);

    [DllImport("kernel32.dll")]
    static extern uint GetCurrentThreadId();

    public static LiveTestStallSampler IfWanted(ICoreClientAPI api, bool always = false)
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        // On when a threshold is given, and on with the default threshold when always is set,
        // unless the variable is "0".
        var set = Environment.GetEnvironmentVariable("VS_RTX_LIVE_TEST_STALLS");
        // For example "40" gives a 40 ms threshold, "0.5" is raised to 15 ms, and with always set
        // an unset or unreadable value gives 15 ms while "0" gives null.
        if (double.TryParse(set, NumberStyles.Float, CultureInfo.InvariantCulture, out var ms) && ms > 0)
        {
            return new LiveTestStallSampler(api, ms <= 1 ? 15 : ms);
        }
        return always && set != "0" ? new LiveTestStallSampler(api, 15) : null;
    }

    LiveTestStallSampler(ICoreClientAPI api, double thresholdMs)
    {
        this.api = api;
        // With a Stopwatch frequency of 10,000,000 per second, 15 ms becomes 150,000 ticks.
        thresholdTicks = (long)(thresholdMs / 1000 * Stopwatch.Frequency);
        buffer = Marshal.AllocHGlobal(bufferSize);
        // Aimed at the start and the end of the frame, these being late is how the frames are
        // known to be slow - the sampling itself runs on its own thread, since the game
        // cannot sample itself across a frame it is stuck in.
        api.Event.RegisterRenderer(this, EnumRenderStage.Before, "vsrtx-test-stalls-start");
        api.Event.RegisterRenderer(this, EnumRenderStage.Done, "vsrtx-test-stalls-done");
        // As a background thread it does not keep the process alive if Dispose is never called.
        watcher = new Thread(Watch) { IsBackground = true, Name = "vsrtx stall sampler", Priority = ThreadPriority.Highest };
        watcher.Start();
        // The native core watches the same thread from its side; a core without the watch says nothing.
        try { nativeWatch = LiveNative.StallWatchStart(gameThread, (float)thresholdMs) == 1; }
        catch (Exception e) when (e is EntryPointNotFoundException or DllNotFoundException) { }
        api.Logger.Notification(string.Create(CultureInfo.InvariantCulture,
            $"{LogPrefix}Stall sampler: on, the game thread {gameThread} sampled every 2 ms once it has been {thresholdMs:0} ms away from a frame"));
    }

    public double RenderOrder => -1;

    public int RenderRange => 0;

    /// <summary>
    /// Writes the timestamps with Volatile.Write so the watcher thread reads fresh values; a Done
    /// stamp later than the Before stamp means the game is between frames.
    /// </summary>
    public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
    {
        if (stage == EnumRenderStage.Before)
        {
            Volatile.Write(ref frameStartQpc, Stopwatch.GetTimestamp());
            return;
        }
        Volatile.Write(ref frameDoneQpc, Stopwatch.GetTimestamp());
    }

    void Watch()
    {
        // Per gap: processor time gained by each process, how often each thread was running,
        // and which states the game thread was seen in. The first sample of a gap only sets
        // the baseline.
        var cpuInGap = new Dictionary<int, long>();
        var runningInGap = new Dictionary<(int Process, uint Thread), int>();
        var inGapState = new Dictionary<string, int>();
        long gapFrom = 0;
        int samples = 0;
        double sampleMs = 0;
        while (!stop)
        {
            Thread.Sleep(2);
            var done = Volatile.Read(ref frameDoneQpc);
            var start = Volatile.Read(ref frameStartQpc);
            var now = Stopwatch.GetTimestamp();
            // A gap has begun when the last frame finished after the last one started and more
            // than the threshold has passed since it finished.
            if (done != 0 && done > start && now - done > thresholdTicks)
            {
                var at = Stopwatch.GetTimestamp();
                if (Snapshot())
                {
                    // Each snapshot's own cost is added up so the report can show the average time
                    // one sample took.
                    sampleMs += (Stopwatch.GetTimestamp() - at) * 1000.0 / Stopwatch.Frequency;
                    // A new Done stamp means a new gap, so this sample only resets the totals and
                    // becomes the baseline; its time is dropped because sampleMs is zeroed.
                    if (gapFrom != done)
                    {
                        gapFrom = done;
                        cpuInGap.Clear();
                        runningInGap.Clear();
                        inGapState.Clear();
                        samples = 0;
                        sampleMs = 0;
                    }
                    else
                    {
                        samples++;
                        // A waiting game thread is labelled by its wait reason, any other state by
                        // its state name.
                        var state = gameState == 5 ? WaitName(gameWait) : StateName(gameState);
                        inGapState[state] = inGapState.GetValueOrDefault(state) + 1;
                        foreach (var (p, c) in processCpu)
                        {
                            // Only processes seen in the previous sample count, and only for an
                            // increase, so a process that appears mid-gap adds nothing on its
                            // first sample.
                            if (previousCpu.TryGetValue(p, out var was) && c > was)
                            {
                                cpuInGap[p] = cpuInGap.GetValueOrDefault(p) + (c - was);
                            }
                        }
                        foreach (var r in running)
                        {
                            runningInGap[r] = runningInGap.GetValueOrDefault(r) + 1;
                        }
                    }
                    // The baseline moves forward on every successful sample, so each difference
                    // covers only about 2 ms.
                    previousCpu.Clear();
                    foreach (var (p, c) in processCpu)
                    {
                        previousCpu[p] = c;
                    }
                }
            }
            else if (gapFrom != 0 && start > gapFrom)
            {
                var ms = (start - gapFrom) * 1000.0 / Stopwatch.Frequency;
                // With a 15 ms threshold, a 25 ms gap is dropped and a 30 ms gap is logged, as
                // long as at least one sample followed the baseline.
                if (samples > 0 && ms >= 2 * thresholdTicks * 1000.0 / Stopwatch.Frequency && logged < 2000)
                {
                    logged++;
                    Log(ms, samples, sampleMs, inGapState, cpuInGap, runningInGap);
                }
                gapFrom = 0;
            }
        }
    }

    // What dominated the samples, by state and by processor.
    void Log(double gapMs, int samples, double sampleMs, Dictionary<string, int> gameStates,
             Dictionary<int, long> cpuInGap, Dictionary<(int Process, uint Thread), int> runningInGap)
    {
        // The sampler's own process is shown as "game"; ids never cached show "?".
        string Name(int process) => process == ownProcess
            ? "game"
            : names.GetValueOrDefault(process, "?");

        var report = new StringBuilder();
        report.Append(CultureInfo.InvariantCulture,
            $"{LogPrefix}Stall sampler: {gapMs:0} ms between frames, {samples} samples ({sampleMs / Math.Max(1, samples):0.0} ms each); the game thread ");
        report.Append(string.Join(", ", gameStates.OrderByDescending(s => s.Value)
            .Select(s => string.Create(CultureInfo.InvariantCulture, $"{s.Key} {100.0 * s.Value / samples:0}%"))));
        report.Append("; processor time meanwhile: ");
        // Process 0 is left out; dividing by 10000 prints the totals as milliseconds, which reads
        // them as 100-nanosecond units.
        report.Append(string.Join(", ", cpuInGap.Where(c => c.Key != 0).OrderByDescending(c => c.Value).Take(8)
            .Select(c => string.Create(CultureInfo.InvariantCulture, $"{Name(c.Key)} {c.Value / 10000.0:0.0} ms"))));
        report.Append("; running in most samples: ");
        // Percentages are of the post-baseline samples, so a thread running in 3 of 4 samples
        // shows 75%.
        report.Append(string.Join(", ", runningInGap.Where(r => r.Key.Process != 0).OrderByDescending(r => r.Value).Take(6)
            .Select(r => string.Create(CultureInfo.InvariantCulture, $"{Name(r.Key.Process)}/{r.Key.Thread} {100.0 * r.Value / samples:0}%"))));
        api.Logger.Notification(report.ToString());
    }

    static string StateName(int state) => state >= 0 && state < States.Length
        ? States[state] : "state " + state.ToString(CultureInfo.InvariantCulture);

    static string WaitName(int reason) => reason >= 0 && reason < WaitReasons.Length
        ? WaitReasons[reason] : "wait " + reason.ToString(CultureInfo.InvariantCulture);

    // What the OS reports for every process and thread right this moment.
    unsafe bool Snapshot()
    {
        uint status;
        int length;
        // Retries with a larger buffer while the call reports a length mismatch; for example a 4
        // MiB buffer with 5 MiB needed becomes max(8 MiB, 6 MiB) = 8 MiB.
        while ((status = NtQuerySystemInformation(SystemProcessInformation, buffer, bufferSize, out length))
            == StatusInfoLengthMismatch)
        {
            Marshal.FreeHGlobal(buffer);
            bufferSize = Math.Max(bufferSize * 2, length + (1 << 20));
            buffer = Marshal.AllocHGlobal(bufferSize);
        }
        // On any other failure the caller skips this round, and the tables keep their previous
        // contents.
        if (status != 0)
        {
            return false;
        }
        processCpu.Clear();
        running.Clear();
        var offset = (byte*)buffer;
        while (true)
        {
            // Each process entry begins with the byte distance to the next entry and its thread
            // count.
            var next = *(int*)offset;
            var threads = *(int*)(offset + 4);
            var process = (int)*(long*)(offset + 80);
            // The two 64-bit values at 40 and 48 are summed into the process's processor figure,
            // and the value at 80 is used as its id.
            processCpu[process] = *(long*)(offset + 40) + *(long*)(offset + 48);
            if (!names.ContainsKey(process))
            {
                var nameLength = *(ushort*)(offset + 56);
                var characters = *(char**)(offset + 64);
                // The length is in bytes, so it is halved to give UTF-16 characters; entries
                // without a name become "idle" for id 0 and "system" otherwise.
                names[process] = nameLength > 0 && (nint)characters != 0 ? new string(characters, 0, nameLength / 2)
                    : process == 0 ? "idle" : "system";
            }
            // Thread entries follow the process entry at 256 bytes, each 80 bytes long, with the
            // id at 48, the state at 68 and the wait reason at 72.
            var thread = offset + 256;
            for (var i = 0; i < threads; i++)
            {
                var state = *(int*)(thread + 68);
                var id = (uint)*(long*)(thread + 48);
                if (process == ownProcess && id == gameThread)
                {
                    gameState = state;
                    gameWait = *(int*)(thread + 72);
                }
                // State 2 is "running", so the threads in that state are the ones on a processor
                // at this moment.
                if (state == 2)
                {
                    running.Add((process, id));
                }
                thread += 80;
            }
            // A distance of 0 marks the last entry.
            if (next == 0)
            {
                break;
            }
            offset += next;
        }
        return true;
    }

    public void Dispose()
    {
        // The watcher is stopped and joined before the buffer is freed, so its loop ends before
        // the memory goes away.
        stop = true;
        watcher.Join(1000);
        api.Event.UnregisterRenderer(this, EnumRenderStage.Before);
        api.Event.UnregisterRenderer(this, EnumRenderStage.Done);
        Marshal.FreeHGlobal(buffer);
        buffer = 0;
        if (nativeWatch) LiveNative.StallWatchStop();
    }
}
