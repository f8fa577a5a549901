/*
 * Sits in front of the client's SystemUnloadChunks. Defer holds the chunk coordinates of each
 * fitting packet as packed long keys. Pump, Flush and FlushAll later rebuild unload packets from
 * those keys through Replay. The pending queue keeps arrival order and may keep stale keys, while
 * the waiting set decides which keys are still held, so every drain removes a key from waiting
 * before replaying it. Per-column snapshots taken in Defer let Replay spot a column whose map
 * chunk was replaced meanwhile and restore it if the client's unload removed it. All state is
 * static, no member takes a lock, and Forget resets everything.
 */
using System.Collections.Generic;
using System.Diagnostics;
using Vintagestory.Client;
using Vintagestory.Client.NoObf;
using Vintagestory.Server;

namespace VsRtx.Engine;

/// <summary>
/// Holds back chunk unload packets whose coordinates fit the key packing and
/// hands them to the client's own unload handler later, in time-bounded
/// slices. A 2D map chunk that the replayed removal takes away although the
/// column was sent again meanwhile is put back afterwards.
/// </summary>
public static class RtxChunkUnloads
{
    /// <summary>
    /// Whether packets are held back at all.
    /// </summary>
    static bool enabled;

    /// <summary>
    /// The client system the held entries are replayed through, remembered
    /// from the last packet it deferred.
    /// </summary>
    static SystemUnloadChunks? system;

    /// <summary>
    /// True while <see cref="Replay"/> is handing its own packets over, so the
    /// ordinary path never re-defers them.
    /// </summary>
    static bool replaying;

    /// <summary>
    /// Keys in arrival order; a key can stay here after Flush has already replayed it.
    /// </summary>
    static readonly Queue<long> pending = new();
    /// <summary>
    /// The set that decides which keys are held; Pending reports its size.
    /// </summary>
    static readonly HashSet<long> waiting = new();
    /// <summary>
    /// Reused buffer for each replay batch, cleared before every fill.
    /// </summary>
    static readonly List<long> slice = new();

    /// <summary>
    /// Per (X,Z) column of held entries: the map chunk and its rain height map
    /// as they were when the first entry was held, and how many held entries
    /// share the column. A different map chunk or height map at replay time
    /// means the column was sent again meanwhile.
    /// </summary>
    static readonly Dictionary<long, ClientMapChunk?> columnMapChunks = new();
    static readonly Dictionary<long, ushort[]?> columnHeights = new();
    /// <summary>
    /// Counts the held entries that share a column; Replay drops the column's snapshot when the
    /// count runs out.
    /// </summary>
    static readonly Dictionary<long, int> columnWaiting = new();
    /// <summary>
    /// Filled on each Replay with the 2D indices and map chunks to restore after the client's
    /// unload.
    /// </summary>
    static readonly List<long> sentAgainIndices = new();
    static readonly List<ClientMapChunk> sentAgainMapChunks = new();

    /// <summary>
    /// Off by default; switching it off hands every held entry back at once.
    /// </summary>
    public static bool Enabled
    {
        get => enabled;
        set
        {
            enabled = value;
            // Held entries go back to the client before deferral stops.
            if (!value) FlushAll();
        }
    }

    /// <summary>
    /// Entries the client no longer holds which still await their slice, shown
    /// by the diagnostics readout: non-zero after the world has settled means
    /// the pump is starved.
    /// </summary>
    public static int Pending => waiting.Count;

    /// <summary>
    /// Entries handed to the replay since the session began.
    /// </summary>
    public static long Unloaded { get; private set; }

    /// <summary>
    /// The deepest the held queue has been, so a trace shows the most the
    /// session needed even once the queue has emptied.
    /// </summary>
    public static int MostPending { get; private set; }

    /// <summary>
    /// Ordinary 2D map chunks the replay found displaced by the client's
    /// removal and put back.
    /// </summary>
    public static int MapChunksKept { get; private set; }

    /// <summary>
    /// Takes an unload packet whose coordinates all fit the key packing and
    /// holds its entries back; returns false to let the client handle it.
    /// </summary>
    internal static bool Defer(SystemUnloadChunks unloads, Packet_Server packet)
    {
        // Returning false hands the packet to the client untouched, which also happens during
        // Replay, so replayed packets pass straight through.
        if (!enabled || replaying || packet?.UnloadChunk is not { } entry) return false;
        int n = entry.GetXCount();
        // All coordinates are checked before any is held, so a packet is held whole or not at all:
        // one out-of-range Y leaves every entry to the client.
        for (int i = 0; i < n; i++)
        {
            if (!Fits(entry.X[i]) || !Fits(entry.Y[i]) || !Fits(entry.Z[i])) return false;
        }
        // Remembered from the latest deferred packet and used by every later replay.
        system = unloads;
        for (int i = 0; i < n; i++)
        {
            long key = Key(entry.X[i], entry.Y[i], entry.Z[i]);
            // A chunk already held is not queued twice.
            if (!waiting.Add(key)) continue;
            pending.Enqueue(key);
            // Only columns below Y 1024 are remembered.
            if (entry.Y[i] < 1024)
            {
                long column = ColumnKey(entry.X[i], entry.Z[i]);
                // The first held entry of a column takes the snapshot and later ones only raise
                // the count, so the snapshot shows the column as it was at the first hold.
                if (columnWaiting.TryGetValue(column, out int queued))
                {
                    columnWaiting[column] = queued + 1;
                }
                else
                {
                    var chunk = MapChunkAt(entry.X[i], entry.Z[i]);
                    columnMapChunks[column] = chunk;
                    // The height map reference is kept as well, so Replay can also detect a new
                    // height map on the same map chunk object.
                    columnHeights[column] = chunk?.RainHeightMap;
                    columnWaiting[column] = 1;
                }
            }
        }
        if (waiting.Count > MostPending) MostPending = waiting.Count;
        return true;
    }

    /// <summary>
    /// Hands the held entries back, bounded by time rather than chunk count so
    /// the cost is spread across frames.
    /// </summary>
    public static void Pump(double budgetMs)
    {
        if (pending.Count == 0 || system is null) return;
        long start = Stopwatch.GetTimestamp();
        // Milliseconds to Stopwatch ticks: 2 ms at a frequency of 10,000,000 gives 20,000 ticks.
        long budget = (long)(budgetMs * Stopwatch.Frequency / 1000);
        // The clock is checked only between slices, so one slice can run past the budget, and a
        // budget of zero replays nothing.
        while (pending.Count > 0 && Stopwatch.GetTimestamp() - start < budget)
        {
            slice.Clear();
            // Each slice takes up to SliceChunks live keys; stale keys are dequeued without being
            // counted, so one slice can use up more queue entries than that.
            while (pending.Count > 0 && slice.Count < SliceChunks)
            {
                long key = pending.Dequeue();
                // Skipped rather than faulted on if flushed or lost already.
                if (waiting.Remove(key)) slice.Add(key);
            }
            // A slice made only of stale keys is empty, and Replay returns at once for it.
            Replay(slice);
        }
    }

    /// <summary>
    /// Replays one held entry right away, before the client uses that chunk
    /// position again.
    /// </summary>
    internal static void Flush(int cx, int cy, int cz)
    {
        // Coordinates out of range could never have been held, so the method returns before
        // packing a key.
        if (waiting.Count == 0 || !Fits(cx) || !Fits(cy) || !Fits(cz)) return;
        long key = Key(cx, cy, cz);
        if (!waiting.Remove(key)) return;
        // A key may still be on the queue, but Pump and FlushAll skip
        // whatever the set no longer holds.
        slice.Clear();
        slice.Add(key);
        Replay(slice);
    }

    /// <summary>
    /// The player leaving the world, or this toggle switched off: no client
    /// state survives either, so the held entries go back outright rather
    /// than waiting out the timer.
    /// </summary>
    public static void FlushAll()
    {
        // Without a remembered system nothing can be replayed, so held entries are dropped
        // instead.
        if (waiting.Count == 0 || system is null)
        {
            pending.Clear();
            waiting.Clear();
            ForgetColumns();
            return;
        }
        // Read off the queue rather than the hash set, so the packets keep
        // the server's original order.
        slice.Clear();
        while (pending.Count > 0)
        {
            long key = pending.Dequeue();
            if (waiting.Remove(key)) slice.Add(key);
        }
        // Everything goes out as one packet rather than in slices.
        Replay(slice);
    }

    /// <summary>
    /// Releasing the system reference once dispose has fully run, so a stale
    /// queue can never index into a renderer that has been shut down.
    /// </summary>
    public static void Forget()
    {
        pending.Clear();
        waiting.Clear();
        ForgetColumns();
        // Counters reset too, so the diagnostics start again from zero.
        system = null;
        MostPending = 0;
        Unloaded = 0;
        MapChunksKept = 0;
    }

    static void ForgetColumns()
    {
        columnMapChunks.Clear();
        columnHeights.Clear();
        columnWaiting.Clear();
    }

    /// <summary>
    /// One unload packet built from the given keys and handed to the client's
    /// own handler, after which any map chunk the removal displaced is put
    /// back.
    /// </summary>
    static void Replay(List<long> chunks)
    {
        if (chunks.Count == 0 || system is null) return;
        int[] xs = new int[chunks.Count];
        int[] ys = new int[chunks.Count];
        int[] zs = new int[chunks.Count];
        sentAgainIndices.Clear();
        sentAgainMapChunks.Clear();
        for (int i = 0; i < chunks.Count; i++)
        {
            long key = chunks[i];
            // Unpacking mirrors Key: Key(3, 100, 7) is 3<<42 | 100<<21 | 7, which gives x 3, y 100
            // and z 7 back.
            xs[i] = (int)(key >> 42);
            ys[i] = (int)((key >> CoordinateBits) & CoordinateMask);
            zs[i] = (int)(key & CoordinateMask);
            long column = ColumnKey(xs[i], zs[i]);
            // Only entries that Defer counted have a column entry, matching its Y test there.
            if (ys[i] < 1024 && columnWaiting.TryGetValue(column, out int queued))
            {
                var present = MapChunkAt(xs[i], zs[i]);
                // A column counts as sent again only when a map chunk is present now and either
                // that chunk or its height map differs by reference from the snapshot.
                if (present is not null && (!ReferenceEquals(present, columnMapChunks[column])
                    || !ReferenceEquals(present.RainHeightMap, columnHeights[column])))
                {
                    sentAgainIndices.Add(system.game.WorldMap.MapChunkIndex2D(xs[i], zs[i]));
                    sentAgainMapChunks.Add(present);
                }
                // The last held entry of a column removes its snapshot, so a later hold takes a
                // fresh one.
                if (queued <= 1)
                {
                    columnWaiting.Remove(column);
                    columnMapChunks.Remove(column);
                    columnHeights.Remove(column);
                }
                else columnWaiting[column] = queued - 1;
            }
        }
        var sendToClient = new Packet_UnloadServerChunk();
        sendToClient.SetX(xs);
        sendToClient.SetY(ys);
        sendToClient.SetZ(zs);
        // The flag is set only while the handler runs and is cleared even if it throws, so Defer
        // lets this packet through and goes back to deferring afterwards.
        replaying = true;
        try
        {
            system.HandleChunkUnload(new Packet_Server { Id = 11, UnloadChunk = sendToClient });
        }
        finally
        {
            replaying = false;
        }
        // Counts keys replayed, not packets.
        Unloaded += chunks.Count;
        // Put back only where the key is now empty; an object still under the
        // key is kept as it is.
        var mapChunks = system.game.WorldMap.MapChunks;
        for (int i = 0; i < sentAgainIndices.Count; i++)
        {
            // A key that holds any object again is left alone; only an empty key gets the old map
            // chunk back.
            if (!mapChunks.ContainsKey(sentAgainIndices[i]))
            {
                mapChunks[sentAgainIndices[i]] = sentAgainMapChunks[i];
                MapChunksKept++;
            }
        }
    }

    /// <summary>
    /// The client's 2D map chunk at the given column, if any.
    /// </summary>
    static ClientMapChunk? MapChunkAt(int cx, int cz)
    {
        if (system is not { } unloads) return null;
        var map = unloads.game.WorldMap;
        map.MapChunks.TryGetValue(map.MapChunkIndex2D(cx, cz), out var chunk);
        return chunk;
    }

    const int SliceChunks = 2;

    /// <summary>
    /// Bits per packed Y and Z coordinate in a key.
    /// </summary>
    const int CoordinateBits = 21;
    const long CoordinateMask = 2097151;

    /// <summary>
    /// Accepts 0 to 2,097,151, the range of 21 bits; negative coordinates are rejected.
    /// </summary>
    static bool Fits(int coordinate) => coordinate >= 0 && coordinate <= CoordinateMask;

    /// <summary>
    /// X takes bits 42 and up, Y bits 21 to 41 and Z bits 0 to 20, and because Fits caps each at 21
    /// bits no field overlaps another.
    /// </summary>
    static long Key(int x, int y, int z) => ((long)x << 42) | ((long)y << CoordinateBits) | z;

    /// <summary>
    /// Z is cast to uint so its sign bits cannot overwrite X in the upper 32 bits.
    /// </summary>
    static long ColumnKey(int x, int z) => ((long)x << 32) | (uint)z;
}
