/*
 * Builds per-dimension closures that return the sun light byte at a block, reading chunk light
 * through a lock-free accessor and a byte table converted from the world's sun light levels. The
 * accessor and the table are created lazily and kept until Forget. Each closure remembers the last
 * chunk and its rain height map, so runs of nearby lookups skip the chunk fetch.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;

namespace VsRtx.Scene;

/// <summary>
/// The sun light at a block, read from the chunks' light data through a lock-free accessor.
/// </summary>
internal sealed class Sunlight(ICoreClientAPI api)
{
    private const int DimensionBoundary = 32768;
    private const int ChunkSize = GlobalConstants.ChunkSize;

    private IBlockAccessor? accessor;
    private byte[]? levels;

    /// <summary>
    /// The reader for sun at a block of the dimension named, in dimension-local coordinates. On the surface dimension a block
    /// above the column's rain height gets full sun; elsewhere the chunk's light is read, with the last chunk remembered.
    /// </summary>
    public Func<int, int, int, byte>? For(int dimension)
    {
        var reader = accessor ??= api.World?.GetLockFreeBlockAccessor();
        var table = levels ??= Levels(api.World?.SunLightLevels);
        if (reader is null || table is null) return null;
        // The open-sky value is the table entry at the world's current sun brightness, clamped
        // into the table. It is fixed when the closure is made.
        var open = table[Math.Clamp(api.World!.SunBrightness, 0, table.Length - 1)];
        var surface = dimension == 0;
        // Dimensions are stacked along Y, so local y is shifted by dimension times
        // DimensionBoundary before any lookup.
        var offset = dimension * DimensionBoundary;
        var lastX = int.MinValue;
        var lastY = int.MinValue;
        var lastZ = int.MinValue;
        IWorldChunk? last = null;
        ushort[]? heights = null;
        return (x, y, z) =>
        {
            y += offset;
            // Negative coordinates skip the bit arithmetic below and take the top 8 bits of the
            // accessor's packed light.
            if (x < 0 || y < 0 || z < 0) return (byte)(reader.GetLightRGBsAsInt(x, y, z) >>> 24);
            var cx = x / ChunkSize;
            var cy = y / ChunkSize;
            var cz = z / ChunkSize;
            // The chunk is fetched again only when the chunk changes. Off dimension 0 the heights
            // stay null, so only the surface applies the rain height test.
            if (cx != lastX || cy != lastY || cz != lastZ)
            {
                last = reader.GetChunk(cx, cy, cz);
                heights = surface ? last?.MapChunk?.RainHeightMap : null;
                (lastX, lastY, lastZ) = (cx, cy, cz);
            }
            var column = (z & (ChunkSize - 1)) * ChunkSize + (x & (ChunkSize - 1));
            // A block strictly above its column's rain height gets the open-sky value; at or below
            // it, the chunk's stored light is used.
            if (heights is not null && column < heights.Length && y > heights[column]) return open;
            if (last is null) return (byte)(reader.GetLightRGBsAsInt(x, y, z) >>> 24);
            var index = ((y & (ChunkSize - 1)) * ChunkSize + (z & (ChunkSize - 1))) * ChunkSize + (x & (ChunkSize - 1));
            // The index runs y-major, then z, then x within the chunk, and the low 5 bits of the
            // unpacked light pick the table entry.
            return table[last.Unpack_AndReadLight(index) & 31];
        };
    }

    /// <summary>
    /// Drops the accessor and the level table, so the next reader takes them afresh.
    /// </summary>
    public void Forget()
    {
        accessor = null;
        levels = null;
    }

    /// <summary>
    /// The world's sun light levels as bytes, one per light level.
    /// </summary>
    private static byte[]? Levels(float[]? sunLightLevels)
    {
        if (sunLightLevels is not { Length: > 0 }) return null;
        // Levels beyond the source array reuse its last value. Each float is scaled to 0..255,
        // truncated and clamped, so 0.5 becomes 127.
        var table = new byte[ChunkSize];
        for (var index = 0; index < table.Length; ++index)
            table[index] = (byte)Math.Clamp((int)(sunLightLevels[Math.Min(index, sunLightLevels.Length - 1)] * 255f), 0, 255);
        return table;
    }
}
