/*
 * Places a far region's sample grid in world coordinates and packs the small values each grid
 * point stores. Block coordinates are turned into a region and then into one long key, and grid
 * indices are turned into world positions at an even spacing. Values in 0..1 go to and from a
 * byte, and Dither gives a repeatable pseudo-random value per point and salt. Every member is
 * static and keeps no state, so calls can come in any order.
 */
using System.Runtime.CompilerServices;

namespace VsRtx.Scene;

/// <summary>
/// Geometry of a far terrain region: which points are sampled, where they lie in the world,
/// and how a sampled value is quantised to a byte and read back.
/// </summary>
public static class FarTerrainGrid
{
    /// <summary>Grid cells per side of a region; the grid has one more point than cells per side.</summary>
    public const int DefaultGridSize = 128;

    /// <summary>How far a region's grid reaches past its own edges, in points at the grid's spacing.</summary>
    public const int DefaultMargin = 1;

    /// <summary>The default supersampling of a far region's grid.</summary>
    public const int DefaultSupersample = 3;

    /// <summary>Points per side of a grid with <paramref name="gridSize"/> cells per side.</summary>
    public static int PointsPerSide(int gridSize) => gridSize + 1;

    /// <summary>Points in a whole grid with <paramref name="gridSize"/> cells per side.</summary>
    public static int PointCount(int gridSize) => PointsPerSide(gridSize) * PointsPerSide(gridSize);

    /// <summary>The spacing of the grid's points in blocks; the grid has to divide the region evenly.</summary>
    public static int Step(int regionSize, int gridSize)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(gridSize, 1);
        // A regionSize below gridSize would make the integer step 0.
        ArgumentOutOfRangeException.ThrowIfLessThan(regionSize, gridSize);
        // With a remainder, integer division would leave the last point short of the region's
        // edge: regionSize 256 with gridSize 128 gives step 2, but gridSize 100 throws.
        if (regionSize % gridSize != 0)
            throw new ArgumentException("The grid has to divide the region evenly.", nameof(gridSize));
        return regionSize / gridSize;
    }

    /// <summary>The world coordinate of point <paramref name="i"/> along one axis of a region.</summary>
    public static int SampleWorld(int region, int regionSize, int gridSize, int i) =>
        region * regionSize + i * Step(regionSize, gridSize);

    /// <summary>The index of (<paramref name="ix"/>, <paramref name="iz"/>) in a flat grid without margin.</summary>
    public static int Index(int gridSize, int ix, int iz) => iz * PointsPerSide(gridSize) + ix;

    /// <summary>The region a block coordinate falls in, rounding towards negative infinity.</summary>
    public static int RegionOf(int blockCoord, int regionSize)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(regionSize, 1);
        // Floor keeps negative coordinates in the region below: with regionSize 256, block -1
        // gives floor(-0.004) = -1, where integer division would truncate to region 0.
        return (int)Math.Floor((double)blockCoord / regionSize);
    }

    /// <summary>Packs a region's coordinates into one key.</summary>
    public static long Key(int regionX, int regionZ) => (long)(uint)regionX << 32 | (uint)regionZ;

    /// <summary>Unpacks a key made by <see cref="Key"/>.</summary>
    public static (int X, int Z) FromKey(long key) => ((int)(key >> 32), (int)(uint)key);

    /// <summary>Maps a value in 0..1 to a byte, clamping what lies outside.</summary>
    public static byte Quantise(float value) => (byte)Math.Clamp((int)MathF.Round(value * 255f), 0, 255);

    /// <summary>The inverse of <see cref="Quantise"/>.</summary>
    public static float Unquantise(byte value) => value / 255f;

    /// <summary>A deterministic value in 0..1 for a point and a salt.</summary>
    public static float Dither(int x, int z, int salt)
    {
        // The same three inputs always give the same hash, so a point's dither never changes
        // between runs.
        int hash = x * -1918454973 ^ z * -669632447 ^ salt * -887442657;
        int mixed = (hash ^ hash >>> 16) * 2146121005;
        int final = (mixed ^ mixed >>> 15) * -2073254261;
        // Shifting right by 8 keeps the top 24 bits of the mix, and dividing by 2^24 gives a float
        // in [0, 1) that never reaches 1, because 24 bits fit a float's mantissa exactly.
        return (uint)((final ^ final >>> 16) >>> 8) / 16777216f;
    }
}
