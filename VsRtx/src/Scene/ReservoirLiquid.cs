/*
 * Holds the geometry tweak for one modded liquid. Wanted picks the block by an ordinal prefix
 * match on its path. Apply then walks a flat x,y,z vertex array and moves only the X and Z
 * coordinates that lie on either plane, leaving Y alone.
 */
using System;

namespace VsRtx.Scene;

/// <summary>
/// One modded block's liquid has faces lying on the planes at -0.75 and 1.75 along X and Z.
/// Those faces are pulled inward by a fixed inset; faces anywhere else stay put.
/// </summary>
internal static class ReservoirLiquid
{
    /// <summary>How far the faces on either plane are pulled inward: one 256th of a block.</summary>
    public const float Inset = 1f / 256f;

    private const float Low = -0.75f;
    private const float High = 1.75f;
    /// <summary>
    /// The tolerance for lying on a plane: a coordinate within 0.0001 of -0.75 counts, so -0.75005
    /// becomes -0.75 + 1/256 = -0.74609375.
    /// </summary>
    private const float On = 0.0001f;

    public static bool Wanted(string? blockPath)
        => blockPath?.StartsWith("tamsin-hydraulicsystem-genmixer", StringComparison.Ordinal) == true;

    /// <summary>
    /// Pulls every X and Z coordinate that sits on either plane, and returns how many it moved.
    /// </summary>
    public static int Apply(Span<float> xyz, int vertexCount)
    {
        int nudged = 0;
        // Stops at whichever ends first, the vertex count or the span, so a count larger than the
        // span reads no further than the last full vertex.
        for (int v = 0; v < vertexCount && v * 3 + 2 < xyz.Length; v++)
        {
            nudged += Pull(ref xyz[v * 3 + 0]);
            nudged += Pull(ref xyz[v * 3 + 2]);
        }

        return nudged;
    }

    /// <summary>
    /// Returns 1 when the coordinate moved, so Apply can total how many it changed.
    /// </summary>
    private static int Pull(ref float c)
    {
        if (MathF.Abs(c - Low) < On)
        {
            c = Low + Inset;
            return 1;
        }

        if (MathF.Abs(c - High) < On)
        {
            c = High - Inset;
            return 1;
        }

        return 0;
    }
}
