/*
 * Runs the patched engine stand-in (build/engine) the way the client does: a chunk is marked
 * dirty, tesselated, handed to the renderer and unloaded by a server packet, and the hooks the
 * patcher cloned into it answer through RtxSeams and RtxChunkUnloads.
 */
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;
using VsRtx.Engine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VsRtx.Hooks.Tests;

public sealed class ChunkSeamTests : IDisposable
{
    readonly ClientMain game = new(new ClientPlatformWindows(new ConsoleLogger()));

    public ChunkSeamTests() => RtxChunkUnloads.Forget();

    public void Dispose()
    {
        RtxChunkUnloads.Enabled = false;
        RtxChunkUnloads.Forget();
    }

    /// <summary>A loaded chunk with one block at chunk coordinates (x, 0, 1).</summary>
    void Load(int x)
    {
        var chunk = new ClientChunk();
        chunk.Blocks[0] = 1;
        // Index3dL with the map's own multipliers files the chunk where GetClientChunk(x, 0, 1)
        // later looks it up.
        game.WorldMap.chunks[MapUtil.Index3dL(x, 0, 1, game.WorldMap.index3dMulX, game.WorldMap.index3dMulZ)] = chunk;
    }

    bool Loaded(int x) => game.WorldMap.GetClientChunk(x, 0, 1) is not null;

    /// <summary>
    /// Y is all zeros and Z all ones, so each x names chunk (x, 0, 1), the same chunk Load placed.
    /// </summary>
    void Unload(params int[] xs) => game.HandlePacket(new Packet_Server
    {
        Id = Packet_ServerIdEnum.UnloadChunk,
        UnloadChunk = new Packet_UnloadServerChunk { X = xs, Y = new int[xs.Length], Z = xs.Select(_ => 1).ToArray() }
    });

    [Fact]
    public void AChunkEntersTheSceneWhenDrawnAndLeavesItWhenUnloaded()
    {
        // The patched engine resolves RtxSeams by name, so this check shows the events subscribed
        // here are the ones it raises.
        Assert.Equal(typeof(RtxSeams), Type.GetType("VsRtx.Engine.RtxSeams, VintagestoryLib"));
        var meshes = new List<(int, int, int, int, bool)>();
        var removed = new List<(int, int, int, int)>();
        RtxChunkMeshesHandler onMeshes = (x, y, z, dimension, edge, rain, parts) => meshes.Add((x, y, z, dimension, edge));
        RtxChunkRemovedHandler onRemoved = (x, y, z, dimension) => removed.Add((x, y, z, dimension));
        RtxSeams.ChunkMeshes += onMeshes;
        RtxSeams.ChunkRemoved += onRemoved;
        try
        {
            Load(2);
            game.WorldMap.MarkChunkDirty(2, 0, 1);
            var tesselator = game.clientSystems.OfType<ChunkTesselatorManager>().Single();
            tesselator.OnSeperateThreadGameTick(0);
            tesselator.OnBeforeFrame(0);
            // Chunk (2, 0, 1) is reported by its block origin: 2 × 32 = 64 and 1 × 32 = 32, in
            // dimension 0, with the edge flag set.
            Assert.Contains((64, 0, 32, 0, true), meshes);
            Assert.True(RtxSeams.ChunkShown(game, 2, 0, 1));

            Unload(2);
            Assert.Equal([(64, 0, 32, 0)], removed);
            Assert.False(RtxSeams.ChunkShown(game, 2, 0, 1));
        }
        finally
        {
            RtxSeams.ChunkMeshes -= onMeshes;
            RtxSeams.ChunkRemoved -= onRemoved;
        }
    }

    [Fact]
    public void HeldUnloadsGoBackWithinTheBudgetOrAllAtOnceWhenSwitchedOff()
    {
        foreach (var x in new[] { 1, 2, 3, 4 }) Load(x);
        RtxChunkUnloads.Enabled = true;

        Unload(1, 2);
        // Unloading chunk 1 again adds no second hold, so Pending stays at 2.
        Unload(1);
        Assert.True(Loaded(1) && Loaded(2));
        Assert.Equal(2, RtxChunkUnloads.Pending);

        // One coordinate that cannot be held hands the whole packet to the client.
        Unload(3, -1);
        Assert.False(Loaded(3));
        Assert.Equal(2, RtxChunkUnloads.Pending);

        // A budget of 0 releases nothing; 1000 lets both held chunks go, and they are counted in
        // Unloaded.
        RtxChunkUnloads.Pump(0);
        Assert.Equal(2, RtxChunkUnloads.Pending);
        RtxChunkUnloads.Pump(1000);
        Assert.False(Loaded(1) || Loaded(2));
        Assert.Equal((0, 2L), (RtxChunkUnloads.Pending, RtxChunkUnloads.Unloaded));

        Unload(4);
        Assert.True(Loaded(4));
        // Switching holding off hands back the held unload of chunk 4 at once.
        RtxChunkUnloads.Enabled = false;
        Assert.False(Loaded(4));
    }
}
