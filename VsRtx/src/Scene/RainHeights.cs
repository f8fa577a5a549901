/*
 * Which height the rain reaches in each block column near a chunk: the game keeps one rain height
 * map (32 x 32 heights, the highest rain-stopping block of each column) per map chunk, and every
 * chunk update brings its column's map along. The puddle bake reads a window reaching 4 blocks past
 * the chunk, so a lookup answers from whichever column's map covers the block, and with
 * int.MinValue (the bake's "outside") where no map has come yet. Updates arrive on the tesselator
 * threads and on the main thread, so the table is concurrent.
 */
using System.Collections.Concurrent;
using Vintagestory.API.Client;

namespace VsRtx.Scene;

/// <summary>The rain height maps of the columns the live view holds.</summary>
internal sealed class RainHeights(ICoreClientAPI world)
{
    const int ChunkSize = 32, Shift = 5;

    readonly ConcurrentDictionary<(int X, int Z, int Dimension), ushort[]> columns = new();

    /// <summary>How many columns have a map.</summary>
    public int Count => columns.Count;

    /// <summary>Keeps the map a chunk update brought for the column at this chunk origin; null forgets it.</summary>
    public void Update(int originX, int originZ, int dimension, ushort[]? heights)
    {
        var key = (originX >> Shift, originZ >> Shift, dimension);
        if (heights is { Length: ChunkSize * ChunkSize }) columns[key] = heights;
        else columns.TryRemove(key, out _);
    }

    /// <summary>The rain height over block column (x, z), or int.MinValue where no map is held.</summary>
    public int At(int x, int z, int dimension)
        // The shift floors, so block -1 lies in column -1 at its last cell, 31.
        => columns.TryGetValue((x >> Shift, z >> Shift, dimension), out var map)
            ? map[(z & (ChunkSize - 1)) * ChunkSize + (x & (ChunkSize - 1))]
            : int.MinValue;

    /// <summary>The lookup in the (x, y, z) shape the puddle bake takes; y does not matter.</summary>
    public Func<int, int, int, int> For(int dimension) => (x, _, z) => At(x, z, dimension);

    /// <summary>Forgets every column, at world unload.</summary>
    public void Forget() => columns.Clear();
}
