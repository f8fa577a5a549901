/*
 * The integrated server's chunk thread sites. The chunk thread used to queue one main-thread task
 * per loaded column; EnqueueMainThreadLoad now collects the columns and ChunkQueuePass hands each
 * pass's collection to the main thread as one task, which does for every column what the task
 * did for one.
 */
using System.Collections.Concurrent;
using Vintagestory.Server;

namespace VsRtx.Engine;

/// <summary>
/// Hooks on the server's chunk thread.
/// </summary>
internal static class RtxServerSites
{
    /// <summary>Columns loaded on the chunk thread that await the main thread.</summary>
    static readonly ConcurrentQueue<ChunkColumnLoadRequest> loaded = new();

    /// <summary>The system that loaded them: the running server's.</summary>
    static volatile ServerSystemSupplyChunks? supply;

    /// <summary>The chunk thread's interval term, as the game computes it.</summary>
    internal static int ChunkThreadInterval(int value) => value;

    /// <summary>Hands the columns of this pass to the main thread, as one task.</summary>
    internal static void ChunkQueuePass()
    {
        if (loaded.IsEmpty || supply is not { } system) return;
        system.Server.EnqueueMainThreadTask(() =>
        {
            while (loaded.TryDequeue(out var request)) system.mainThreadLoadChunkColumn(request);
        });
    }

    /// <summary>Collects a loaded column for the next pass, in place of its own main-thread task.</summary>
    internal static void EnqueueMainThreadLoad(ServerSystemSupplyChunks system, ChunkColumnLoadRequest request)
    {
        supply = system;
        loaded.Enqueue(request);
    }
}
