/*
 * VS_RTX_LIVE_TEST_SLOWHOOKS=<ms>: makes every chunk mesh hand-over on the main thread take that
 * much longer, as a slow listener of another mod would, so a run shows how the view's handover and
 * the frame pacing hold up when the seams are slow. The total time added is logged at the end.
 */
using System.Diagnostics;
using System.Globalization;
using Vintagestory.API.Client;
using VsRtx.Engine;

namespace VsRtx.Scene;

/// <summary>A deliberately slow chunk mesh listener.</summary>
internal sealed class LiveTestSlowHooks : IDisposable
{
    readonly ICoreClientAPI api;
    readonly double delayMs;
    readonly RtxChunkMeshesHandler handler;
    int calls;

    LiveTestSlowHooks(ICoreClientAPI api, double delayMs)
    {
        this.api = api;
        this.delayMs = delayMs;
        handler = Slow;
        RtxSeams.ChunkMeshes += handler;
        api.Logger.Notification(string.Create(CultureInfo.InvariantCulture, $"[vspt] Test slow hooks: every chunk hand-over takes {delayMs:0.#} ms longer."));
    }

    public static LiveTestSlowHooks? IfWanted(ICoreClientAPI api)
        => double.TryParse(Environment.GetEnvironmentVariable("VS_RTX_LIVE_TEST_SLOWHOOKS"), NumberStyles.Float, CultureInfo.InvariantCulture, out var ms) && ms > 0
            ? new LiveTestSlowHooks(api, ms)
            : null;

    void Slow(int originX, int originY, int originZ, int dimension, bool edge, ushort[] rainHeights, ReadOnlySpan<RtxChunkPart> parts)
    {
        calls++;
        // Busy, not asleep: a slow listener holds the thread.
        var until = Stopwatch.GetTimestamp() + (long)(delayMs / 1000 * Stopwatch.Frequency);
        while (Stopwatch.GetTimestamp() < until) Thread.SpinWait(64);
    }

    public void Dispose()
    {
        RtxSeams.ChunkMeshes -= handler;
        api.Logger.Notification(string.Create(CultureInfo.InvariantCulture, $"[vspt] Test slow hooks: {calls} hand-overs slowed, {calls * delayMs / 1000:0.0} s added."));
    }
}
