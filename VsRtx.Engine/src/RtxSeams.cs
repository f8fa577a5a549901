/*
 * The seams through which the game's chunk, mesh, particle and texture paths reach the add-on.
 * Chunk meshes come in two steps: on the tesselator thread StageChunkMeshes hands each half of a
 * tesselated chunk to ChunkStager, which may stage it and return a ticket kept on the chunk; on
 * the main thread RaiseChunkMeshes commits a staged half by its ticket, or raises the half
 * unstaged, and records where the chunk stands so that its removal can be told. A ticket that is
 * neither committed nor kept (a merge, a dispose, a chunk gone meanwhile) is dropped, once: every
 * taker swaps it for 0. The add-on finds the patched engine by this type's name.
 */
using System;
using System.Buffers;
using System.Threading;
using OpenTK.Graphics.OpenGL;
using Vintagestory.API.Client;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;

namespace VsRtx.Engine;

/// <summary>
/// Events and hand-overs between the game's engine and the add-on. All start empty, which
/// leaves the game's paths as they were.
/// </summary>
public static class RtxSeams
{
    /// <summary>Every tesselated half on the main thread, staged or not, once per half.</summary>
    public static event RtxChunkMeshesHandler? ChunkMeshes;

    /// <summary>The halves that <see cref="ChunkStager"/> did not stage, on the main thread.</summary>
    public static event RtxChunkMeshesHandler? ChunkMeshesUnstaged;

    /// <summary>A chunk whose meshes were raised has left the client.</summary>
    public static event RtxChunkRemovedHandler? ChunkRemoved;

    /// <summary>A multi-texture mesh was uploaded.</summary>
    public static event RtxMeshUploadedHandler? MeshUploaded;

    /// <summary>A particle pool's quad buffer, before it is drawn.</summary>
    public static event RtxParticlesHandler? Particles;

    /// <summary>A rectangle of a texture was written: texture id, x, y, width, height.</summary>
    public static event Action<int, int, int, int, int>? TextureWritten;

    /// <summary>Stages one half on the tesselator thread; returns its ticket, 0 when nothing was staged.</summary>
    public static RtxChunkStageHandler? ChunkStager;

    /// <summary>Makes a staged half current, on the main thread.</summary>
    public static Action<long>? ChunkStageCommitted;

    /// <summary>Drops a staged half that will not be committed, on any thread.</summary>
    public static Action<long>? ChunkStageDropped;

    /// <summary>Chunk meshes handed to <see cref="ChunkMeshes"/> must be whole, owned meshes.</summary>
    public static bool KeepChunkMeshes;

    /// <summary>Set while a player's own edit marks chunks dirty, so they are tesselated first.</summary>
    public static bool UrgentChange;

    /// <summary>The framebuffer the game binds where it means the window's.</summary>
    public static int DefaultFramebuffer;

    /// <summary>The GUI layer blends alpha separately, keeping the destination's alpha.</summary>
    public static bool GuiLayerBlend;

    /// <summary>Stopwatch ticks the last chunk took to tesselate, on this tesselator thread.</summary>
    [ThreadStatic] public static long LastTesselateTicks;

    /// <summary>Draw count of the last chunk tesselated on this thread.</summary>
    [ThreadStatic] public static int LastDrawCount;

    /// <summary>
    /// Whether a chunk may keep the tesselator's own meshes instead of copies: only while a stager
    /// reads them at once and nobody keeps them; <see cref="SettleSharedMeshes"/> copies the rest.
    /// </summary>
    public static bool CanShareChunkMeshes => ChunkStager is not null && !KeepChunkMeshes;

    /// <summary>Whether anyone listens to <see cref="Particles"/>.</summary>
    public static bool WantsParticles => Particles is not null;

    /// <summary>
    /// The main thread's turn with a tesselated chunk, before its uploads: commits or raises each
    /// half and records where the host chunk stands.
    /// </summary>
    internal static void RaiseChunkMeshes(TesselatedChunk tesschunk, int originX, int originY, int originZ, int dimension, ClientChunk? hostChunk)
    {
        // A chunk gone meanwhile could never be removed from the scene again, so nothing enters.
        if (hostChunk is null)
        {
            DropStaged(ref tesschunk.rtxCenterTicket);
            DropStaged(ref tesschunk.rtxEdgeTicket);
            return;
        }
        hostChunk.rtxOriginX = originX;
        hostChunk.rtxOriginY = originY;
        hostChunk.rtxOriginZ = originZ;
        hostChunk.rtxDimension = dimension;
        hostChunk.rtxInScene = true;
        var rain = RainHeights(originX, originZ);
        Offer(tesschunk.centerParts, ref tesschunk.rtxCenterTicket, false, originX, originY, originZ, dimension, rain);
        Offer(tesschunk.edgeParts, ref tesschunk.rtxEdgeTicket, true, originX, originY, originZ, dimension, rain);
    }

    static void Offer(TesselatedChunkPart[]? half, ref long ticket, bool edge, int x, int y, int z, int dimension, ushort[]? rain)
    {
        if (half is null) return;
        var parts = Parts(half);
        var span = new ReadOnlySpan<RtxChunkPart>(parts, 0, half.Length);
        // Taken before anyone sees the half, so the chunk's dispose right after cannot drop a
        // committed ticket.
        long staged = Interlocked.Exchange(ref ticket, 0);
        if (staged != 0) ChunkStageCommitted?.Invoke(staged);
        else ChunkMeshesUnstaged?.Invoke(x, y, z, dimension, edge, rain!, span);
        ChunkMeshes?.Invoke(x, y, z, dimension, edge, rain!, span);
        ArrayPool<RtxChunkPart>.Shared.Return(parts, true);
    }

    /// <summary>
    /// The tesselator thread's turn: hands each half to <see cref="ChunkStager"/> and keeps the
    /// tickets on the chunk, under the origin the main thread will give the same chunk.
    /// </summary>
    internal static void StageChunkMeshes(TesselatedChunk tessChunk, ClientChunk chunk)
    {
        if (ChunkStager is not { } stager) return;
        // As ChunkRenderer.AddTesselatedChunk reckons them from the same chunk position.
        const int size = GlobalConstants.ChunkSize, boundary = GlobalConstants.DimensionSizeInChunks * size;
        int x = tessChunk.positionX * size, z = tessChunk.positionZ * size;
        int y = tessChunk.positionY * size % boundary, dimension = tessChunk.positionY * size / boundary;
        var rain = RainHeights(x, z);
        tessChunk.rtxCenterTicket = Stage(stager, tessChunk.centerParts, false, x, y, z, dimension, rain);
        tessChunk.rtxEdgeTicket = Stage(stager, tessChunk.edgeParts, true, x, y, z, dimension, rain);
    }

    static long Stage(RtxChunkStageHandler stager, TesselatedChunkPart[]? half, bool edge, int x, int y, int z, int dimension, ushort[]? rain)
    {
        if (half is null) return 0;
        var parts = Parts(half);
        try { return stager(x, y, z, dimension, edge, rain!, new ReadOnlySpan<RtxChunkPart>(parts, 0, half.Length)); }
        finally { ArrayPool<RtxChunkPart>.Shared.Return(parts, true); }
    }

    /// <summary>
    /// Leaves the chunk no mesh of the tesselator's own, which its next chunk overwrites: a half
    /// that is still to be raised unstaged, uploaded or kept gets copies, any other loses them.
    /// </summary>
    internal static void SettleSharedMeshes(TesselatedChunk tessChunk)
    {
        bool uploaded = !(RtxWorldDraws.SkipChunkUploads && RtxWorldDraws.Skip);
        Settle(tessChunk.centerParts, tessChunk.rtxCenterTicket == 0 || uploaded || KeepChunkMeshes);
        Settle(tessChunk.edgeParts, tessChunk.rtxEdgeTicket == 0 || uploaded || KeepChunkMeshes);
    }

    static void Settle(TesselatedChunkPart[]? half, bool needed)
    {
        if (half is null) return;
        foreach (var part in half)
        {
            part.modelDataLod0 = needed ? part.modelDataLod0?.Clone() : null;
            part.modelDataLod1 = needed ? part.modelDataLod1?.Clone() : null;
            part.modelDataNotLod2Far = needed ? part.modelDataNotLod2Far?.Clone() : null;
            part.modelDataLod2Far = needed ? part.modelDataLod2Far?.Clone() : null;
        }
        // The pools miss these meshes, so vanilla drawing that resumes redraws every chunk.
        if (!needed) RtxWorldDraws.ChunkUploadsSkipped = true;
    }

    /// <summary>Drops a ticket that will not be committed; the field is left 0, so it is dropped once.</summary>
    internal static void DropStaged(ref long ticket)
    {
        long staged = Interlocked.Exchange(ref ticket, 0);
        if (staged != 0) ChunkStageDropped?.Invoke(staged);
    }

    /// <summary>A chunk's pool locations go: the scene loses it too, if it was ever raised.</summary>
    internal static void RaiseChunkRemoved(ClientChunk chunk)
    {
        if (!chunk.rtxInScene) return;
        chunk.rtxInScene = false;
        ChunkRemoved?.Invoke(chunk.rtxOriginX, chunk.rtxOriginY, chunk.rtxOriginZ, chunk.rtxDimension);
    }

    internal static void RaiseTextureWritten(int textureId, int x, int y, int width, int height)
        => TextureWritten?.Invoke(textureId, x, y, width, height);

    internal static void RaiseParticles(object pool, bool cubes, MeshData buffer, Vec3d cameraPos, float[]? moved, float advance)
        => Particles?.Invoke(pool, cubes, buffer, cameraPos, moved!, advance);

    internal static void RaiseMeshUploaded(MultiTextureMeshRef meshRef, MeshData data)
        => MeshUploaded?.Invoke(meshRef, data);

    /// <summary>Level 0 of a texture as RGBA bytes, rows as uploaded. Main thread.</summary>
    public static byte[] ReadTexturePixels(int textureId, int width, int height)
    {
        var pixels = new byte[width * height * 4];
        ReadTexturePixels(textureId, pixels);
        return pixels;
    }

    /// <summary>A rectangle of level 0 into the start of <paramref name="into"/>.</summary>
    public static void ReadTexturePixels(int textureId, int x, int y, int width, int height, byte[] into)
        => GL.GetTextureSubImage(textureId, 0, x, y, 0, width, height, 1, PixelFormat.Rgba, PixelType.UnsignedByte, into.Length, into);

    /// <summary>All of level 0 into a buffer of its size.</summary>
    public static void ReadTexturePixels(int textureId, byte[] into)
        => GL.GetTextureImage(textureId, 0, PixelFormat.Rgba, PixelType.UnsignedByte, into.Length, into);

    /// <summary>Whether the loaded chunk at these chunk coordinates has been handed to the scene.</summary>
    public static bool ChunkShown(ClientMain main, int chunkX, int chunkY, int chunkZ)
    {
        var map = main.WorldMap;
        lock (map.chunksLock)
            return map.chunks.TryGetValue(MapUtil.Index3dL(chunkX, chunkY, chunkZ, map.index3dMulX, map.index3dMulZ), out var chunk) && chunk.rtxInScene;
    }

    /// <summary>
    /// Asks for the loaded chunk at these chunk coordinates to be tesselated before the rest;
    /// false while no chunk is loaded there. Asking again is harmless.
    /// </summary>
    public static bool PromoteChunk(ClientMain main, int chunkX, int chunkY, int chunkZ)
    {
        var map = main.WorldMap;
        long index = MapUtil.Index3dL(chunkX, chunkY, chunkZ, map.index3dMulX, map.index3dMulZ);
        lock (map.chunksLock)
            if (!map.chunks.ContainsKey(index)) return false;
        lock (main.dirtyChunksUrgentLock) main.dirtyChunksUrgent.Enqueue(index);
        return true;
    }

    static RtxChunkPart[] Parts(TesselatedChunkPart[] half)
    {
        var parts = ArrayPool<RtxChunkPart>.Shared.Rent(half.Length);
        for (int i = 0; i < half.Length; i++)
        {
            var part = half[i];
            parts[i] = new RtxChunkPart
            {
                AtlasNumber = part.atlasNumber, Pass = part.pass,
                Lod0 = part.modelDataLod0, Lod1 = part.modelDataLod1,
                Lod2Near = part.modelDataNotLod2Far, Lod2Far = part.modelDataLod2Far
            };
        }
        return parts;
    }

    /// <summary>The rain height map of the column holding this block position, if it is loaded.</summary>
    static ushort[]? RainHeights(int x, int z)
    {
        if (RtxChunkSites.dropRenderer?.game.WorldMap is not { } map) return null;
        const int size = GlobalConstants.ChunkSize;
        return map.MapChunks.TryGetValue(map.MapChunkIndex2D(x / size, z / size), out var column) ? column?.RainHeightMap : null;
    }
}
