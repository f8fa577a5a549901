/*
 * Stand-in for the game engine's client chunk pipeline (Vintagestory.Client.NoObf): chunks, the
 * world map that holds them, the tesselator that turns their blocks into meshes, the manager that
 * runs it off the main thread, and the renderer whose pools take the meshes. The patcher edits
 * these methods, so their bodies keep the shapes Patch.cs checks (one ret, the locals in order).
 */
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;

namespace Vintagestory.Client.NoObf;

/// <summary>A 32³ chunk of block ids on the client, with where its meshes sit in the pools.</summary>
public partial class ClientChunk
{
    public const int Size = 32;
    public int[] Blocks = new int[Size * Size * Size];
    internal int quantityDrawn;
    internal bool queuedForUpload, onlyEdges;
    internal readonly object packUnpackLock = new();
    internal List<ModelDataPoolLocation> centerModelPoolLocations, edgeModelPoolLocations;
    internal Action OnRetesselated;

    /// <summary>Frees the chunk's meshes from the renderer's pools.</summary>
    internal void RemoveDataPoolLocations(ChunkRenderer renderer)
    {
        renderer.masterPool.Remove(centerModelPoolLocations);
        renderer.masterPool.Remove(edgeModelPoolLocations);
        centerModelPoolLocations = null;
        edgeModelPoolLocations = null;
    }
}

/// <summary>Where one mesh of one chunk sits in a pool.</summary>
public partial class ModelDataPoolLocation
{
    public ClientChunk Chunk;
    public MeshData Mesh;
    public Vec3i Origin;
    public int Dimension;
}

/// <summary>Every pool, one per atlas and render pass.</summary>
public partial class MeshDataPoolMasterManager(ICoreClientAPI capi)
{
    public readonly ICoreClientAPI capi = capi;

    public readonly Dictionary<(int Atlas, EnumChunkRenderPass Pass), List<ModelDataPoolLocation>> Pools = new();

    public void Remove(List<ModelDataPoolLocation> locations)
    {
        if (locations == null) return;
        foreach (var pool in Pools.Values) pool.RemoveAll(locations.Contains);
    }
}

/// <summary>The meshes of one atlas and pass, at each level of detail.</summary>
public partial class TesselatedChunkPart
{
    public int atlasNumber;
    public EnumChunkRenderPass pass;
    public MeshData modelDataLod0, modelDataLod1, modelDataNotLod2Far, modelDataLod2Far;

    public int VerticesCount => (modelDataLod0?.VerticesCount ?? 0) + (modelDataLod1?.VerticesCount ?? 0)
        + (modelDataNotLod2Far?.VerticesCount ?? 0) + (modelDataLod2Far?.VerticesCount ?? 0);

    public IEnumerable<MeshData> Meshes => new[] { modelDataLod0, modelDataLod1, modelDataNotLod2Far, modelDataLod2Far }.Where(m => m != null);
}

/// <summary>A chunk's tesselated meshes on their way from the tesselator thread to the renderer.</summary>
public partial class TesselatedChunk
{
    public int positionX, positionY, positionZ, VerticesCount;
    public ClientChunk chunk;
    public bool priority;
    public TesselatedChunkPart[] centerParts, edgeParts;

    /// <summary>A newer tesselation of the same chunk takes over this one's parts.</summary>
    internal void MergeIfEqual(TesselatedChunk other)
    {
        if (other.chunk != chunk) return;
        centerParts = other.centerParts;
        edgeParts = other.edgeParts;
        VerticesCount = other.VerticesCount;
    }

    /// <summary>Drops the meshes of a tesselation that was superseded before upload.</summary>
    internal void UnusedDispose()
    {
        centerParts = null;
        edgeParts = null;
    }

    internal bool AddCenterToPools(ChunkRenderer renderer, Vec3i origin, int dimension, ClientChunk hostChunk)
        => (hostChunk.centerModelPoolLocations = renderer.AddToPools(centerParts, origin, dimension, hostChunk)).Count > 0;

    internal bool AddEdgeToPools(ChunkRenderer renderer, Vec3i origin, int dimension, ClientChunk hostChunk)
        => (hostChunk.edgeModelPoolLocations = renderer.AddToPools(edgeParts, origin, dimension, hostChunk)).Count > 0;
}

/// <summary>Turns a chunk's blocks into meshes: one quad per solid block, split into centre and edge.</summary>
public partial class ChunkTesselator
{
    public const int Lods = 4;
    /// <summary>The render pass of a block id, from the world's blocks; set when a world starts.</summary>
    internal Func<int, EnumChunkRenderPass> passOf = _ => EnumChunkRenderPass.Opaque;

    /// <summary>Meshes the chunk, returning its vertex count.</summary>
    public int NowProcessChunk(ClientChunk chunk, bool skipChunkCenter, out TesselatedChunkPart[] center, out TesselatedChunkPart[] edge)
    {
        List<float>[] centerQuads = [.. Enum.GetValues<EnumChunkRenderPass>().Select(_ => new List<float>())], edgeQuads = [.. centerQuads.Select(_ => new List<float>())];
        const int n = ClientChunk.Size;
        for (int i = 0; i < chunk.Blocks.Length; i++)
        {
            if (chunk.Blocks[i] == 0) continue;
            int x = i % n, z = i / n % n, y = i / (n * n);
            bool atEdge = x == 0 || y == 0 || z == 0 || x == n - 1 || y == n - 1 || z == n - 1;
            if (!atEdge && skipChunkCenter) continue;
            (atEdge ? edgeQuads : centerQuads)[(int) passOf(chunk.Blocks[i])].AddRange([x, y + 1, z, x + 1, y + 1, z, x + 1, y + 1, z + 1, x, y + 1, z + 1]);
        }
        MeshData[][][] centerMeshes = NewMeshes(centerQuads), edgeMeshes = NewMeshes(edgeQuads);
        center = null;
        edge = null;
        return populateTesselatedChunkPart(centerMeshes, ref center) + populateTesselatedChunkPart(edgeMeshes, ref edge);
    }

    /// <summary>One atlas; each pass's top faces at the first level of detail.</summary>
    static MeshData[][][] NewMeshes(List<float>[] quads)
    {
        MeshData[][] passes = [.. Enum.GetValues<EnumChunkRenderPass>().Select(_ => Enumerable.Range(0, Lods).Select(_ => new MeshData()).ToArray())];
        // Each quad as two triangles, with texture coordinates and flags (no normal) as the game's meshes have them.
        for (int pass = 0; pass < passes.Length; pass++)
        {
            var top = passes[pass][0];
            for (int q = 0; q < quads[pass].Count; q += 12)
            {
                for (int v = 0; v < 4; v++) top.AddVertexWithFlagsSkipColor(quads[pass][q + v * 3], quads[pass][q + v * 3 + 1], quads[pass][q + v * 3 + 2], 0, 0, 0);
                foreach (int i in (int[]) [0, 1, 2, 0, 2, 3]) top.AddIndex(top.VerticesCount - 4 + i);
            }
        }
        return [passes];
    }

    /// <summary>One part per atlas and pass that has vertices; its meshes are copies the tesselator can't overwrite.</summary>
    int populateTesselatedChunkPart(MeshData[][][] meshes, ref TesselatedChunkPart[] parts)
    {
        var made = new List<TesselatedChunkPart>();
        int vertices = 0;
        for (int atlas = 0; atlas < meshes.Length; atlas++)
        {
            for (int pass = 0; pass < meshes[atlas].Length; pass++)
            {
                MeshData lod0 = meshes[atlas][pass][0], lod1 = meshes[atlas][pass][1];
                MeshData notFar = meshes[atlas][pass][2], far = meshes[atlas][pass][3];
                var part = new TesselatedChunkPart
                {
                    atlasNumber = atlas,
                    pass = (EnumChunkRenderPass) pass,
                    modelDataLod0 = lod0.VerticesCount == 0 ? null : lod0.CloneUsingRecycler(),
                    modelDataLod1 = lod1.VerticesCount == 0 ? null : lod1.CloneUsingRecycler(),
                    modelDataNotLod2Far = notFar.VerticesCount == 0 ? null : notFar.CloneUsingRecycler(),
                    modelDataLod2Far = far.VerticesCount == 0 ? null : far.CloneUsingRecycler()
                };
                if (part.VerticesCount == 0) continue;
                vertices += part.VerticesCount;
                made.Add(part);
            }
        }
        parts = made.ToArray();
        return vertices;
    }
}

/// <summary>Tesselates dirty chunks on its own thread and hands them to the renderer each frame.</summary>
public partial class ChunkTesselatorManager(ClientMain game) : ClientSystem(game)
{
    internal readonly Queue<TesselatedChunk> tesselatedChunks = new(), tesselatedChunksPriority = new();
    internal Vec3i chunkPos = new();

    public override string Name => "tete";

    public override int SeperateThreadTickIntervalMs() => 0;

    /// <summary>Tesselates the priority chunks first, then the rest, while terrain may be tesselated.</summary>
    public override void OnSeperateThreadGameTick(float dt)
    {
        if (!game.ShouldTesselateTerrain) return;
        bool tryagain = false;
        while (game.ShouldTesselateTerrain && Take(game.dirtyChunksPriority, game.dirtyChunksPriorityLock, out long index))
        {
            MapUtil.PosInt3d(index, game.WorldMap.index3dMulX, game.WorldMap.index3dMulZ, chunkPos);
            TesselateChunk(chunkPos.X, chunkPos.Y, chunkPos.Z, true, false, ref tryagain);
        }
        while (game.ShouldTesselateTerrain && Take(game.dirtyChunks, game.dirtyChunksLock, out long index))
        {
            MapUtil.PosInt3d(index, game.WorldMap.index3dMulX, game.WorldMap.index3dMulZ, chunkPos);
            if (game.ShouldTesselateTerrain) TesselateChunk(chunkPos.X, chunkPos.Y, chunkPos.Z, false, false, ref tryagain);
        }
    }

    static bool Take(Queue<long> queue, object sync, out long index)
    {
        lock (sync) return queue.TryDequeue(out index);
    }

    /// <summary>Meshes one chunk and queues it for upload; on failure asks to be tried again.</summary>
    internal bool TesselateChunk(int cx, int cy, int cz, bool priority, bool skipChunkCenter, ref bool requeue)
    {
        requeue = false;
        ClientChunk upload = game.WorldMap.GetClientChunk(cx, cy, cz);
        if (upload == null) return false;
        ChunkTesselator tesselator = game.TerrainChunkTesselator;
        TesselatedChunkPart[] center, edge;
        int verticesCount = 0;
        try
        {
            verticesCount = tesselator.NowProcessChunk(upload, skipChunkCenter, out center, out edge);
        }
        catch (Exception e)
        {
            game.Logger.Error("Tesselating chunk {0},{1},{2} failed: {3}", cx, cy, cz, e);
            requeue = true;
            return false;
        }
        lock (upload.packUnpackLock)
        {
            // A chunk still waiting for its last upload counts that one as drawn.
            if (upload.queuedForUpload) upload.quantityDrawn++;
            else
            {
                upload.queuedForUpload = true;
                upload.quantityDrawn++;
            }
        }
        TesselatedChunk stored = new TesselatedChunk
        {
            chunk = upload, positionX = cx, positionY = cy, positionZ = cz, priority = priority, centerParts = center, edgeParts = edge
        };
        stored.VerticesCount = verticesCount;
        var queue = priority ? tesselatedChunksPriority : tesselatedChunks;
        lock (queue) queue.Enqueue(stored);
        return true;
    }

    /// <summary>Hands every tesselated chunk to the renderer, the priority ones first.</summary>
    public override void OnBeforeFrame(float dt)
    {
        while (Dequeue(tesselatedChunksPriority) is TesselatedChunk first)
        {
            game.chunkRenderer.AddTesselatedChunk(first, first.chunk);
            game.eventManager.TriggerChunkRetesselated(new Vec3i(first.positionX, first.positionY, first.positionZ), first.chunk);
        }
        while (Dequeue(tesselatedChunks) is TesselatedChunk next)
        {
            game.chunkRenderer.AddTesselatedChunk(next, next.chunk);
            game.eventManager.TriggerChunkRetesselated(new Vec3i(next.positionX, next.positionY, next.positionZ), next.chunk);
        }
    }

    static TesselatedChunk Dequeue(Queue<TesselatedChunk> queue)
    {
        lock (queue)
        {
            if (!queue.TryDequeue(out var chunk)) return null;
            lock (chunk.chunk.packUnpackLock) chunk.chunk.queuedForUpload = false;
            return chunk;
        }
    }
}

/// <summary>Keeps the chunk meshes in pools, one per atlas and pass, and draws them by pass.</summary>
public partial class ChunkRenderer
{
    internal ClientMain game;
    internal MeshDataPoolMasterManager masterPool;
    internal int[] textureIds;
    public int DrawnParts;

    public ChunkRenderer(int[] textureIds, ClientMain game)
    {
        this.game = game;
        this.textureIds = textureIds;
        masterPool = new MeshDataPoolMasterManager(game.api as ICoreClientAPI);
        foreach (EnumChunkRenderPass pass in Enum.GetValues<EnumChunkRenderPass>())
            for (int atlas = 0; atlas < textureIds.Length; atlas++)
                AddPoolsForAtlasAndPass(atlas, pass, 1024, 4096, 16);
        game.eventManager.ReloadShader += () => true;
    }

    void AddPoolsForAtlasAndPass(int atlasNumber, EnumChunkRenderPass pass, int vertexCapacity, int indexCapacity, int maxParts)
        => masterPool.Pools[(atlasNumber, pass)] = new List<ModelDataPoolLocation>(maxParts);

    internal List<ModelDataPoolLocation> AddToPools(TesselatedChunkPart[] parts, Vec3i origin, int dimension, ClientChunk chunk)
    {
        var locations = new List<ModelDataPoolLocation>();
        foreach (var part in parts ?? [])
            foreach (var mesh in part.Meshes)
            {
                var location = new ModelDataPoolLocation { Chunk = chunk, Mesh = mesh, Origin = origin, Dimension = dimension };
                masterPool.Pools[(part.atlasNumber, part.pass)].Add(location);
                locations.Add(location);
            }
        return locations;
    }

    /// <summary>Replaces the chunk's old meshes in the pools with the new ones.</summary>
    public void AddTesselatedChunk(TesselatedChunk tesschunk, ClientChunk hostChunk)
    {
        Vec3i origin = new Vec3i(tesschunk.positionX * ClientChunk.Size, tesschunk.positionY * ClientChunk.Size % 32768, tesschunk.positionZ * ClientChunk.Size);
        int dimension = tesschunk.positionY * ClientChunk.Size / 32768;
        hostChunk.RemoveDataPoolLocations(this);
        tesschunk.AddCenterToPools(this, origin, dimension, hostChunk);
        tesschunk.AddEdgeToPools(this, origin, dimension, hostChunk);
    }

    public void OnBeforeRenderOpaque(float dt) => DrawnParts = 0;
    public void RenderOpaque(float dt) => Draw(EnumChunkRenderPass.Opaque, EnumChunkRenderPass.OpaqueNoCull, EnumChunkRenderPass.BlendNoCull, EnumChunkRenderPass.TopSoil);
    public void RenderOIT(float dt) => Draw(EnumChunkRenderPass.Transparent);
    public void RenderAfterOIT(float dt) => Draw(EnumChunkRenderPass.Liquid);

    void Draw(params EnumChunkRenderPass[] passes)
    {
        foreach (var ((_, pass), pool) in masterPool.Pools)
            if (passes.Contains(pass)) DrawnParts += pool.Count;
    }
}

/// <summary>The client's chunks, by their 3D index.</summary>
public partial class ClientWorldMap
{
    internal ClientMain game;
    public readonly object chunksLock = new();
    public readonly Dictionary<long, ClientChunk> chunks = new();
    public long index3dMulX = 1024, index3dMulZ = 1024;

    public ClientChunk GetClientChunk(int cx, int cy, int cz)
    {
        lock (chunksLock) return chunks.GetValueOrDefault(MapUtil.Index3dL(cx, cy, cz, index3dMulX, index3dMulZ));
    }

    /// <summary>Queues the chunk for tesselation, the priority queue when it is already drawn.</summary>
    public void MarkChunkDirty(int cx, int cy, int cz, bool priority = false, bool sunRelight = false, Action OnRetesselated = null, bool fireEvent = true, bool edgeOnly = false)
    {
        long index3d = MapUtil.Index3dL(cx, cy, cz, index3dMulX, index3dMulZ);
        ClientChunk chunk;
        lock (chunksLock) chunk = chunks.GetValueOrDefault(index3d);
        if (chunk == null) return;
        chunk.OnRetesselated += OnRetesselated;
        if (priority && chunk.quantityDrawn != 0)
        {
            lock (game.dirtyChunksPriorityLock) game.dirtyChunksPriority.Enqueue(index3d);
        }
        else
        {
            lock (game.dirtyChunksLock) game.dirtyChunks.Enqueue(index3d);
        }
        chunk.onlyEdges = edgeOnly && chunk.quantityDrawn > 0;
        if (fireEvent)
        {
            if (chunk.quantityDrawn == 0) game.eventManager.TriggerChunkDirty(new Vec3i(cx, cy, cz), chunk, EnumChunkDirtyReason.NewlyCreated);
            else game.eventManager.TriggerChunkDirty(new Vec3i(cx, cy, cz), chunk, EnumChunkDirtyReason.MarkedDirty);
        }
    }

    /// <summary>Marks the block's chunk, and the neighbour whose faces touch it when it lies on an edge.</summary>
    public void MarkBlockDirty(BlockPos pos, Action OnRetesselated)
    {
        int cx = pos.X / ClientChunk.Size, cy = pos.Y / ClientChunk.Size, cz = pos.Z / ClientChunk.Size;
        MarkChunkDirty(cx, cy, cz, true, false, OnRetesselated);
        int dx = Edge(pos.X), dy = Edge(pos.Y), dz = Edge(pos.Z);
        if (dx != 0) MarkChunkDirty(cx + dx, cy, cz, true);
        if (dy != 0) MarkChunkDirty(cx, cy + dy, cz, true);
        if (dz != 0) MarkChunkDirty(cx, cy, cz + dz, true);
    }

    static int Edge(int coordinate) => (coordinate % ClientChunk.Size) switch { 0 => -1, ClientChunk.Size - 1 => 1, _ => 0 };

    /// <summary>Called off the main thread by the network: the new chunk replaces the old one on the main thread.</summary>
    internal void OverloadChunkMT(Packet_ServerChunk p, ClientChunk newchunk)
    {
        game.EnqueueMainThreadTask(() =>
        {
            long index3d = MapUtil.Index3dL(p.X, p.Y, p.Z, index3dMulX, index3dMulZ);
            ClientChunk old;
            lock (chunksLock)
            {
                old = chunks.GetValueOrDefault(index3d);
                chunks[index3d] = newchunk;
            }
            old?.RemoveDataPoolLocations(game.chunkRenderer);
            MarkChunkDirty(p.X, p.Y, p.Z, true);
        }, "overloadchunk");
    }

    public int GetBlockId(BlockPos pos) => GetClientChunk(pos.X / ClientChunk.Size, pos.Y / ClientChunk.Size, pos.Z / ClientChunk.Size)?.Blocks[BlockIndex(pos)] ?? 0;

    public void SetBlockId(BlockPos pos, int blockId)
    {
        ClientChunk chunk = GetClientChunk(pos.X / ClientChunk.Size, pos.Y / ClientChunk.Size, pos.Z / ClientChunk.Size);
        if (chunk != null) chunk.Blocks[BlockIndex(pos)] = blockId;
    }

    static int BlockIndex(BlockPos pos) => ((pos.Y % ClientChunk.Size) * ClientChunk.Size + pos.Z % ClientChunk.Size) * ClientChunk.Size + pos.X % ClientChunk.Size;

    internal ClientChunk RemoveChunk(int cx, int cy, int cz)
    {
        lock (chunksLock) return chunks.Remove(MapUtil.Index3dL(cx, cy, cz, index3dMulX, index3dMulZ), out var chunk) ? chunk : null;
    }
}

public enum EnumChunkDirtyReason { NewlyCreated, MarkedDirty }

/// <summary>Removes the chunks the server unloads.</summary>
public partial class SystemUnloadChunks : ClientSystem
{
    public SystemUnloadChunks(ClientMain game) : base(game) => game.PacketHandlers[Packet_ServerIdEnum.UnloadChunk] = HandleChunkUnload;

    public override string Name => "uc";

    void HandleChunkUnload(Packet_Server packet)
    {
        Packet_UnloadServerChunk unload = packet.UnloadChunk;
        for (int i = 0; i < unload.X.Length; i++)
            game.WorldMap.RemoveChunk(unload.X[i], unload.Y[i], unload.Z[i])?.RemoveDataPoolLocations(game.chunkRenderer);
    }
}

/// <summary>Draws the terrain at its render stages through the chunk renderer.</summary>
public partial class SystemRenderTerrain : ClientSystem
{
    public SystemRenderTerrain(ClientMain game) : base(game)
    {
        game.eventManager.RegisterRenderer(OnRenderBefore, EnumRenderStage.Before, "chunkbefore", 0.99);
        game.eventManager.RegisterRenderer(OnRenderOpaque, EnumRenderStage.Opaque, "chunkopaque", 0.37);
        game.eventManager.RegisterRenderer(OnRenderOIT, EnumRenderStage.OIT, "chunkoit", 0.37);
        game.eventManager.RegisterRenderer(OnRenderAfterOIT, EnumRenderStage.AfterOIT, "chunkafteroit", 0.37);
        game.eventManager.RegisterRenderer(OnRenderShadow, EnumRenderStage.ShadowFar, "chunkshadow", 0.37);
    }

    public override string Name => "rete";

    public void OnRenderBefore(float dt) => game.chunkRenderer.DrawnParts = 0;

    public void OnRenderShadow(float dt) => game.chunkRenderer.RenderOpaque(dt);

    public void OnRenderOpaque(float dt)
    {
        game.Platform.GlToggleBlend(false, EnumBlendMode.Standard);
        game.chunkRenderer.OnBeforeRenderOpaque(dt);
        game.chunkRenderer.RenderOpaque(dt);
    }

    public void OnRenderOIT(float dt)
    {
        game.chunkRenderer.RenderOIT(dt);
        game.Platform.GlToggleBlend(true, EnumBlendMode.Standard);
    }

    public void OnRenderAfterOIT(float dt)
    {
        game.chunkRenderer.RenderAfterOIT(dt);
        game.Platform.GlToggleBlend(true, EnumBlendMode.Standard);
    }
}

/// <summary>A block highlight: the positions and colours it was last tesselated for.</summary>
public partial class BlockHighlight
{
    BlockPos origin = new();
    int defaultColor = ColorWhite;
    const int ColorWhite = -1;
    internal int[] colors = [];
    internal MeshRef modelRef;

    internal void TesselateModel(ClientMain game, BlockPos[] positions, int[] colors)
    {
        origin = positions.Length == 0 ? new BlockPos() : positions[0];
        this.colors = positions.Select((_, i) => i < colors.Length ? colors[i] : defaultColor).ToArray();
        var mesh = new MeshData { xyz = positions.SelectMany(p => new float[] { p.X - origin.X, p.Y - origin.Y, p.Z - origin.Z }).ToArray(), VerticesCount = positions.Length };
        modelRef?.Dispose();
        modelRef = game.Platform.UploadMesh(mesh);
    }
}

/// <summary>The highlights each player's slot asked for.</summary>
public partial class SystemHighlightBlocks(ClientMain game) : ClientSystem(game)
{
    Dictionary<int, BlockHighlight> highlightsByslotId = new();

    public override string Name => "hibl";

    public void Highlight(int slotId, BlockPos[] positions, int[] colors)
    {
        if (!highlightsByslotId.TryGetValue(slotId, out var highlight)) highlightsByslotId[slotId] = highlight = new BlockHighlight();
        highlight.TesselateModel(game, positions, colors);
    }
}
