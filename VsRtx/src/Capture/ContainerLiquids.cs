/*
 * Builds a copy of a mesh's per-vertex custom ints with the water bit added to every vertex of
 * qualifying triangles. Each vertex owns two ints, the second holding the flags. Vertices are
 * matched against the water rectangles through their UV pair, edges inclusive.
 */
using System;
using System.Collections.Generic;

namespace VsRtx.Capture;

/// <summary>
/// Marks the triangles of a container's contents that show water. A vertex counts as
/// contents when its flags carry the container bit with no corner bits; a triangle is
/// marked only when all three corners lie inside a water rectangle.
/// </summary>
public static class ContainerLiquids
{
    public const int ContainerBit = 1 << 28, WaterBit = 1 << 30;
    private const int CornerBits = 3;
    /// <summary>Returns null when nothing qualifies, so baking needs no flag buffer at all.</summary>
    public static int[] MarkWater(int[] customInts, int customIntCount, float[] uv, int[] indices,
        int vertexCount, int indexCount, IReadOnlyList<(float X, float Y, float W, float H)> water)
    {
        ArgumentNullException.ThrowIfNull(customInts); ArgumentNullException.ThrowIfNull(uv);
        ArgumentNullException.ThrowIfNull(indices); ArgumentNullException.ThrowIfNull(water);
        // With fewer than two custom ints per vertex the method returns null rather than reading
        // past the end.
        if (water.Count == 0 || vertexCount <= 0 || customIntCount < vertexCount * 2) return null;
        bool Contents(int v) => (customInts[v * 2 + 1] & (ContainerBit | CornerBits)) == ContainerBit;
        bool InWater(int v)
        {
            float u = uv[v * 2], t = uv[v * 2 + 1];
            foreach (var (x, y, w, h) in water)
                if (u >= x && u <= x + w && t >= y && t <= y + h) return true;
            return false;
        }
        int[] result = null;      // copied on the first qualifying triangle only
        // An index count that isn't a multiple of three drops the incomplete last triangle. A
        // triangle with an out-of-range index, negatives included through the unsigned cast, is
        // skipped.
        for (int i = 0; i + 2 < indexCount; i += 3)
        {
            int a = indices[i], b = indices[i + 1], c = indices[i + 2];
            if ((uint)a >= (uint)vertexCount || (uint)b >= (uint)vertexCount
                || (uint)c >= (uint)vertexCount) continue;
            if (!Contents(a) || !Contents(b) || !Contents(c)
                || !InWater(a) || !InWater(b) || !InWater(c)) continue;
            // The input array is never changed. A vertex shared by several triangles is simply set
            // again, which OR leaves unchanged.
            result ??= customInts.AsSpan(0, customIntCount).ToArray();
            result[a * 2 + 1] |= WaterBit; result[b * 2 + 1] |= WaterBit; result[c * 2 + 1] |= WaterBit;
        }
        return result;
    }
}
