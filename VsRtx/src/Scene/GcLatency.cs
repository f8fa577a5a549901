/*
 * Asks the garbage collector for its low-latency mode while the client plays, so long blocking
 * collections do not fall into frames, and gives back the mode it found on Dispose.
 */
using System.Runtime;
using Vintagestory.API.Client;

namespace VsRtx.Scene;

/// <summary>Holds the GC in sustained low latency for the client's life.</summary>
internal sealed class GcLatency : IDisposable
{
    readonly GCLatencyMode before = GCSettings.LatencyMode;

    public GcLatency(ICoreClientAPI api)
    {
        // Batch (a workstation GC with concurrency off) cannot take the mode; it stays as it is.
        if (before is GCLatencyMode.Batch or GCLatencyMode.SustainedLowLatency) return;
        GCSettings.LatencyMode = GCLatencyMode.SustainedLowLatency;
        api.Logger.Notification($"[vspt] GC latency: {GCSettings.LatencyMode} (was {before}).");
    }

    public void Dispose() => GCSettings.LatencyMode = before;
}
