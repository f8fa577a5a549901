/*
 * Stand-in for the game engine's client (Vintagestory.Client.NoObf): what the engine hooks use of
 * it beyond the patched methods. The halves of a chunk's pool removal, the pools' statistics and
 * rebuild with their settings, the 2D map chunks with their rain heights, the unload packet's
 * accessors and the player whose position decides which dirty chunks are near.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.Client;

namespace Vintagestory.Client.NoObf
{
    public partial class ClientChunk
    {
        internal void RemoveCenterDataPoolLocations(ChunkRenderer renderer)
        {
            renderer.masterPool.Remove(centerModelPoolLocations);
            centerModelPoolLocations = null;
        }

        /// <summary>Frees the edge meshes; returns how many chunks stop rendering, 1 or 0.</summary>
        internal int RemoveEdgeDataPoolLocations(ChunkRenderer renderer)
        {
            int had = edgeModelPoolLocations?.Count > 0 ? 1 : 0;
            renderer.masterPool.Remove(edgeModelPoolLocations);
            edgeModelPoolLocations = null;
            return had;
        }
    }

    public partial class ChunkRenderer
    {
        /// <summary>Chunks with meshes in the pools.</summary>
        public int QuantityRenderingChunks;

        /// <summary>The bytes of vertex data, the mesh parts and the chunks the pools hold.</summary>
        public void GetStats(out long bytes, out long parts, out long chunks)
        {
            var locations = masterPool.Pools.Values.SelectMany(pool => pool).ToList();
            bytes = locations.Sum(location => (long) location.Mesh.xyz.Length * sizeof(float));
            parts = locations.Count;
            chunks = locations.Select(location => location.Chunk).Distinct().Count();
        }
    }

    public partial class MeshDataPoolMasterManager
    {
        /// <summary>Pool locations are freed at the next frame rather than at once.</summary>
        public bool DelayedPoolLocationRemoval;

        public void DisposeAllPools(ICoreClientAPI api) => Pools.Clear();
    }

    public partial class ClientSettings
    {
        public static int ModelDataPoolMaxVertexSize { get; set; } = 1024;
        public static int ModelDataPoolMaxIndexSize { get; set; } = 4096;
        public static int ModelDataPoolMaxParts { get; set; } = 16;
    }

    /// <summary>A column's 2D data: the height rain falls to at each of its 32x32 positions.</summary>
    public partial class ClientMapChunk
    {
        public ushort[] RainHeightMap { get; set; } = new ushort[ClientChunk.Size * ClientChunk.Size];
    }

    public partial class ClientWorldMap
    {
        public readonly Dictionary<long, ClientMapChunk> MapChunks = new();

        public long MapChunkIndex2D(int chunkX, int chunkZ) => (long) chunkZ * index3dMulX + chunkX;
    }

    public partial class ClientPlayer
    {
        public EntityPlayer Entity;
    }

    public partial class ClientMain
    {
        public ClientPlayer player;
    }
}

public partial class Packet_UnloadServerChunk
{
    public int GetXCount() => X.Length;
    public void SetX(int[] value) => X = value;
    public void SetY(int[] value) => Y = value;
    public void SetZ(int[] value) => Z = value;
}
