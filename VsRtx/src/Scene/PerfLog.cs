/*
 * Writes one CSV row per game frame to Logs/vspt-game-frames-<stamp>.csv: when the frame ended (in
 * Stopwatch ticks, whose rate a "# qpc_frequency=" comment gives, as the report's CSV reader
 * expects), how long it took, how long the frame cap and pacing waited, and the collections and
 * bytes allocated since the frame before. The writer is buffered and flushed about once a second.
 */
using System.Diagnostics;
using System.Globalization;
using Vintagestory.API.Client;

namespace VsRtx.Scene;

/// <summary>The game's frame times, one CSV row a frame.</summary>
internal sealed class PerfLog : IRenderer, IDisposable
{
    readonly ICoreClientAPI api;
    StreamWriter? writer;
    long frame, lastEnd = Stopwatch.GetTimestamp(), lastFlush, lastBytes = GC.GetTotalAllocatedBytes();
    int lastGen0 = GC.CollectionCount(0), lastGen2 = GC.CollectionCount(2);

    public PerfLog(ICoreClientAPI api)
    {
        this.api = api;
        try
        {
            var path = Path.Combine(api.DataBasePath, "Logs", string.Create(CultureInfo.InvariantCulture, $"vspt-game-frames-{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.csv"));
            var w = new StreamWriter(path);
            w.WriteLine("frame,end_qpc,frame_ms,pacing_ms,gen0,gen2,allocated_kb");
            w.WriteLine(string.Create(CultureInfo.InvariantCulture, $"# qpc_frequency={Stopwatch.Frequency}"));
            writer = w;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            api.Logger.Warning($"[vspt] Game frame log not started: {e.Message}");
            return;
        }
        api.Event.RegisterRenderer(this, EnumRenderStage.Done, "vsrtx-perf-log");
    }

    /// <summary>Last of the Done stage, so the row closes the frame.</summary>
    public double RenderOrder => 2.0;

    public int RenderRange => 0;

    public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
    {
        if (writer is null) return;
        var end = Stopwatch.GetTimestamp();
        var bytes = GC.GetTotalAllocatedBytes();
        int gen0 = GC.CollectionCount(0), gen2 = GC.CollectionCount(2);
        writer.WriteLine(string.Create(CultureInfo.InvariantCulture,
            $"{frame++},{end},{Stopwatch.GetElapsedTime(lastEnd, end).TotalMilliseconds:0.###},{LiveLink.LastPacingSleepMs:0.###},{gen0 - lastGen0},{gen2 - lastGen2},{(bytes - lastBytes) / 1024}"));
        (lastEnd, lastBytes, lastGen0, lastGen2) = (end, bytes, gen0, gen2);
        if (end - lastFlush > Stopwatch.Frequency)
        {
            writer.Flush();
            lastFlush = end;
        }
    }

    public void Dispose()
    {
        if (writer is null) return;
        api.Event.UnregisterRenderer(this, EnumRenderStage.Done);
        writer.Dispose();
        writer = null;
    }
}
