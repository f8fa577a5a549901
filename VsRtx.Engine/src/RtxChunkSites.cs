/*
 * Static entry points that the client's chunk tesselation, chunk rendering and particle code call
 * into. Each one forwards to RtxSeams, RtxWorldDraws or RtxProfile, or repeats a small client
 * step. Tesselated chunks start at TesselateStart and then go through StageChunk or OfferChunk.
 * Chunks whose upload is skipped go through RecycleChunk, which sets
 * RtxWorldDraws.ChunkUploadsSkipped just as DropPools does. Particle pools gain a per-particle
 * displacement array through EnsureMoved, which RecordStep fills and TapPool passes on.
 * RtxWorldDraws reaches DropPools through the delegate that RegisterDropPools installs, and
 * timings from worker threads are added with Interlocked.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.Client;
using Vintagestory.Client.NoObf;
using Vintagestory.Common;
using Vintagestory.Server;

namespace VsRtx.Engine;

/// <summary>
/// The seams that reshape how the client handles chunks, behind one flag each.
/// They change loading, not the rendering technique, so they are optional and
/// sitting at the default, where each site returns at its first test, adds
/// nothing, and omits its shared step.
/// </summary>
public static class RtxChunkSites
{
    /// <summary>
    /// Assigned only by RegisterDropPools, and DropPools dereferences it without a null check, so
    /// registration has to come before any drop. RtxSeams finds the game's map through it.
    /// </summary>
    internal static ChunkRenderer? dropRenderer;

    /// <summary>
    /// Remembers which renderer the server drop empties its pools through.
    /// </summary>
    internal static void RegisterDropPools(ChunkRenderer renderer)
    {
        dropRenderer = renderer;
        RtxWorldDraws.DropTerrainPools = DropPools;
    }

    /// <summary>
    /// Clears every loaded chunk's pool locations, disposes the renderer's
    /// pools and rebuilds them for every atlas and pass, then returns the
    /// renderer's first statistic.
    /// </summary>
    static long DropPools()
    {
        var renderer = dropRenderer!;
        var game = renderer.game;
        // The first statistic is read before the pools are torn down, so the returned count
        // reflects what was rendering before the drop.
        renderer.GetStats(out long removedchunks, out _, out _);
        // Holding chunksLock while pool locations are cleared and the master pool is replaced
        // means no other holder of that lock sees a chunk that still points into a disposed pool.
        lock (game.WorldMap.chunksLock)
        {
            foreach (var chunk in game.WorldMap.chunks.Values)
            {
                chunk.centerModelPoolLocations = null;
                chunk.edgeModelPoolLocations = null;
            }
            renderer.masterPool.DisposeAllPools(game.api);
            renderer.masterPool = new MeshDataPoolMasterManager(game.api)
            {
                DelayedPoolLocationRemoval = true
            };
            // One AddPoolsForAtlasAndPass call per pass per atlas, so P passes and A atlases give
            // P times A pool sets, each allowing twice ModelDataPoolMaxParts parts.
            foreach (EnumChunkRenderPass pass in Enum.GetValues(typeof(EnumChunkRenderPass)))
            {
                for (int atlasNum = 0; atlasNum < renderer.textureIds.Length; atlasNum++)
                {
                    renderer.AddPoolsForAtlasAndPass(
                        atlasNum, pass,
                        ClientSettings.ModelDataPoolMaxVertexSize,
                        ClientSettings.ModelDataPoolMaxIndexSize,
                        ClientSettings.ModelDataPoolMaxParts * 2);
                }
            }
            // No chunk owns pool space after the rebuild, so the rendering count restarts at zero.
            renderer.QuantityRenderingChunks = 0;
        }
        // The same flag RecycleChunk raises, marking that chunk uploads were bypassed.
        RtxWorldDraws.ChunkUploadsSkipped = true;
        return removedchunks;
    }

    /// <summary>
    /// Offers a tesselated chunk's opaque meshes, once the client has sorted
    /// its effective own path, to anyone holding meshes separately.
    /// </summary>
    internal static void OfferChunk(TesselatedChunk tesschunk, Vec3i chunkOrigin, int dimension, ClientChunk? hostChunk)
    {
        ScreenManager.FrameProfiler.Mark("chunk-queue");
        // The origin goes over as three integers, and hostChunk may be null and is passed on as it
        // is.
        RtxSeams.RaiseChunkMeshes(tesschunk, chunkOrigin.X, chunkOrigin.Y, chunkOrigin.Z, dimension, hostChunk);
        ScreenManager.FrameProfiler.Mark("chunk-rtx-rest");
    }

    /// <summary>
    /// A skipped tail still has to take its chunk's pool space back, since they
    /// are the source of this frame's new pool space, and leaving it there
    /// would starve the next draw of room the same way a stuck queued
    /// dispose does.
    /// </summary>
    internal static void RecycleChunk(
        ChunkRenderer renderer, TesselatedChunk tesschunk, ClientChunk hostChunk)
    {
        // Center locations are released without touching QuantityRenderingChunks; only the count
        // that the edge removal returns is subtracted from it.
        if (tesschunk.centerParts is not null) hostChunk.RemoveCenterDataPoolLocations(renderer);
        if (tesschunk.edgeParts is not null)
        {
            renderer.QuantityRenderingChunks -= hostChunk.RemoveEdgeDataPoolLocations(renderer);
        }
        // The tesselated data is disposed only after both removals, because the removals test its
        // parts first.
        tesschunk.UnusedDispose();
        RtxWorldDraws.ChunkUploadsSkipped = true;
    }

    /// <summary>
    /// Opens the slice the GL path closes right after it queues a chunk's
    /// meshes.
    /// </summary>
    internal static void ChunkUploaded() => ScreenManager.FrameProfiler.Mark("chunk-gl-upload");

    /// <summary>
    /// The tesselation cost the profile line shows, so the seam can put its own
    /// meshes into the same sum.
    /// </summary>
    internal static long TesselateStart() => Stopwatch.GetTimestamp();

    /// <summary>
    /// Stages a chunk's meshes on the client, so the draw's existing walk draws
    /// them, and clears the shared bookkeeping through the same calls the
    /// first load uses.
    /// </summary>
    internal static void StageChunk(
        TesselatedChunk tessChunk, ClientChunk chunk, long start, int drawCount, bool shared)
    {
        var staged = Stopwatch.GetTimestamp();
        // start comes from TesselateStart, so the difference is in Stopwatch ticks: a start of
        // 1,000 and a staged stamp of 26,000 give 25,000 ticks.
        RtxSeams.LastTesselateTicks = staged - start;
        RtxSeams.LastDrawCount = drawCount;
        RtxSeams.StageChunkMeshes(tessChunk, chunk);
        // Settling runs after staging, and only when the caller marks the meshes shared.
        if (shared) RtxSeams.SettleSharedMeshes(tessChunk);
        // Both of these are worker threads with no place on the client's
        // profiler to put the cost, so they keep their own sum.
        Interlocked.Add(ref RtxProfile.TesselateTicks, staged - start);
        Interlocked.Add(ref RtxProfile.StageTicks, Stopwatch.GetTimestamp() - staged);
        Interlocked.Increment(ref RtxProfile.TesselatedChunks);
    }

    /// <summary>
    /// How long the client may sleep between its own tesselation passes, moved
    /// rather than changed, since the seams decide only whether work is waiting.
    /// </summary>
    internal static int TickInterval(ClientMain game)
    {
        // Returns -1 while either the urgent or the priority queue holds an entry, and 0 when both
        // are empty; the property patterns read each Count without taking the queue locks.
        return game is { dirtyChunksUrgent.Count: > 0 } or { dirtyChunksPriority.Count: > 0 } ? -1 : 0;
    }

    /// <summary>
    /// The urgent queue, the client's own loop against the seam's predicate, in
    /// the same dequeue, set and test order so nothing it measures changes.
    /// </summary>
    internal static void TesselateUrgent(ChunkTesselatorManager manager, Vec3i chunkPos)
    {
        var game = manager.game;
        // The count is read once, so entries re-enqueued on tryagain go to the tail and wait for
        // the next pass instead of keeping this loop running.
        int count = game.dirtyChunksUrgent.Count;
        bool tryagain = false;
        while (count-- > 0)
        {
            long index3d;
            lock (game.dirtyChunksUrgentLock) index3d = game.dirtyChunksUrgent.Dequeue();
            // PosInt3d writes into the caller's chunkPos, and the same object is reused on every
            // iteration.
            MapUtil.PosInt3d(index3d, game.WorldMap.index3dMulX, game.WorldMap.index3dMulZ, chunkPos);
            if (!game.ShouldTesselateTerrain) break;
            manager.TesselateChunk(chunkPos.X, chunkPos.Y, chunkPos.Z, true, false, ref tryagain);
            if (tryagain) lock (game.dirtyChunksUrgentLock) game.dirtyChunksUrgent.Enqueue(index3d);
        }
    }

    /// <summary>
    /// Where a dirty chunk does or does not join the urgent queue, kept next to
    /// the RequeuePriority the replays share.
    /// </summary>
    internal static void EnqueueUrgent(ClientMain game, long index3d, bool edgeOnly)
    {
        // Edge-only changes never enter the urgent queue, and nothing is queued unless
        // RtxSeams.UrgentChange is set.
        if (RtxSeams.UrgentChange && !edgeOnly)
        {
            lock (game.dirtyChunksUrgentLock) game.dirtyChunksUrgent.Enqueue(index3d);
        }
    }

    /// <summary>
    /// What both replays do with a dirty chunk that is now in reach: the
    /// priority queue only ever holds one within two chunks of the player, so
    /// the replays check where the chunk is now rather than where it was
    /// queued.
    /// </summary>
    internal static void RequeuePriority(
        ClientMain game, long index3d, int cx, int cz, bool priority, bool edgeOnly)
    {
        // Chebyshev distance in chunks: with the player in column (10, 10), chunk (12, 8) gives
        // max(2, 2) = 2 and is queued, while (13, 10) gives 3 and is not.
        if (priority && !edgeOnly
            && Math.Max(Math.Abs(cx - (int)game.player.Entity.Pos.X / GlobalConstants.ChunkSize),
                         Math.Abs(cz - (int)game.player.Entity.Pos.Z / GlobalConstants.ChunkSize)) <= 2)
        {
            lock (game.dirtyChunksPriorityLock) game.dirtyChunksPriority.Enqueue(index3d);
        }
    }

    /// <summary>
    /// The numeric the redraw reports: the client's own until the seam reports
    /// its own mesh.
    /// </summary>
    internal static int DrawCount(ClientChunk chunk, int uploadedDrawCount)
    {
        // A negative upload count means the seam has no count of its own, so -1 returns
        // chunk.quantityDrawn, while 0 or more is returned as given.
        return uploadedDrawCount < 0 ? chunk.quantityDrawn : uploadedDrawCount;
    }

    /// <summary>
    /// Creates a pool's displacement store the first time a hook is listening,
    /// so motion-aware consumers keep their per-particle displacement.
    /// Nothing is allocated while no one listens.
    /// </summary>
    internal static void EnsureMoved(ParticlePoolQuads pool)
    {
        // Allocated once per pool and then kept, with three floats per particle slot, so a pool of
        // 1,000 gets 3,000.
        if (RtxSeams.WantsParticles && pool.rtxMoved is null)
        {
            pool.rtxMoved = new float[pool.poolSize * 3];
        }
    }

    /// <summary>
    /// What one particle's physics pass reports for itself.
    /// </summary>
    internal static void RecordStep(float[]? moved, int posPosition, ParticleBase particle)
    {
        if (moved is null) return;
        // posPosition indexes a buffer with four floats per particle, while this store uses three:
        // posPosition 8 is particle 2, written at 6, 7 and 8.
        int i = posPosition / 4 * 3;
        moved[i] = (float)particle.prevPosDeltaX;
        moved[i + 1] = (float)particle.prevPosDeltaY;
        moved[i + 2] = (float)particle.prevPosDeltaZ;
    }

    /// <summary>
    /// One of the client's own quad buffers, offered where building it ended.
    /// </summary>
    internal static void TapPool(ParticlePoolQuads pool, MeshData buffer, Vec3d cameraPos, float dt)
    {
        // The step fraction is dt over the physics tick, capped at one: dt 0.01 with a tick of
        // 0.04 gives 0.25, and dt 0.06 gives 1.
        RtxSeams.RaiseParticles(
            pool,
            pool.ModelType == EnumParticleModel.Cube,
            buffer, cameraPos, pool.rtxMoved,
            Math.Min(1f, dt / pool.partPhysics.PhysicsTickTime));
    }

    /// <summary>
    /// What a finished off-thread pass reports, at the moment it swaps its own
    /// buffer in for the one a hook may now read, with the velocity the render
    /// thread's hand-off moved.
    /// </summary>
    internal static void TapOffThread(
        ParticlePoolQuads pool, MeshData buffer, Vec3d cameraPos, float[]? velocity, float step)
    {
        // Unlike TapPool, this takes the velocity array and the step from the caller, not from the
        // pool.
        RtxSeams.RaiseParticles(pool, pool.ModelType == EnumParticleModel.Cube, buffer, cameraPos, velocity, step);
    }

    /// <summary>
    /// The OIT textures the seam read are now held by it, so the renderer
    /// releases its own rather than leaking them on the quit.
    /// </summary>
    public static void FreeOitLayers()
    {
        OpenTK.Graphics.OpenGL.GL.DeleteTexture(SystemRenderOITLayers.accumTextureId);
        OpenTK.Graphics.OpenGL.GL.DeleteTexture(SystemRenderOITLayers.revealTextureId);
        // Zeroing the ids means a repeated call deletes texture name 0, which GL ignores.
        SystemRenderOITLayers.accumTextureId = 0;
        SystemRenderOITLayers.revealTextureId = 0;
    }
}
