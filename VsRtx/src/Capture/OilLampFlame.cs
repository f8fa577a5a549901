/*
 * Rewrites, in place, the atlas texture coordinates of glowing triangles that lie on the fire cell
 * inside grid cells the caller reports as holding an oil lamp, packing them into a small window
 * near the cell's far corner. Apply first returns early when no vertex glows, then walks the
 * triangles and asks the lamp predicate about each grid cell, which Cell finds from the triangle's
 * centroid. It records each claimed triangle with its bounding-box centre and scale, and only
 * after the walk rewrites the vertices, each at most once.
 */
using System;
using System.Collections.Generic;

namespace VsRtx.Capture;

/// <summary>
/// Packs the oil lamp's flame into a small window of the FIRE cell in the block atlas.
/// </summary>
/// <remarks>
/// Only meshes with glowing vertices are touched. A glowing triangle whose three
/// vertices all stand on the FIRE cell, in a grid cell that holds an oil lamp, has
/// its texture coordinates moved about its own centre into a three-texel window
/// thirty texels into the cell, shrunk uniformly where it is larger than that
/// window. A block that is not the lamp, and a face that does not glow, is left
/// exactly as it is.
/// </remarks>
public static class OilLampFlame
{
    /// <summary>The flame's texture column in the image.</summary>
    public const int FirstTexel = 28;

    /// <summary>How many texel columns the flame occupies.</summary>
    public const int Texels = 4;

    /// <summary>The side of the block atlas's grid cell, in texels.</summary>
    private const float SheetTexels = 32f;

    /// <summary>
    /// Packs the lamp's flame into its window of the FIRE cell.
    /// </summary>
    /// <param name="xyz">Vertex positions, three floats per vertex.</param>
    /// <param name="uv">Atlas texture coordinates, two floats per vertex.</param>
    /// <param name="flags">Per-vertex flags.</param>
    /// <param name="indices">Triangle indices.</param>
    /// <param name="vertexCount">Vertex count.</param>
    /// <param name="indexCount">Index count.</param>
    /// <param name="isOilLamp">
    /// Whether a grid cell contains an oil lamp. Must be deterministic for a position.
    /// </param>
    /// <param name="u0">The FIRE cell's u0.</param>
    /// <param name="v0">The FIRE cell's v0.</param>
    /// <param name="width">The FIRE cell's width.</param>
    /// <param name="height">The FIRE cell's height.</param>
    /// <returns>The vertices moved.</returns>
    public static int Apply(
        float[] xyz,
        float[] uv,
        int[] flags,
        int[] indices,
        int vertexCount,
        int indexCount,
        Func<int, int, int, bool> isOilLamp,
        float u0,
        float v0,
        float width,
        float height)
    {
        ArgumentNullException.ThrowIfNull(xyz);
        ArgumentNullException.ThrowIfNull(uv);
        ArgumentNullException.ThrowIfNull(flags);
        ArgumentNullException.ThrowIfNull(indices);
        ArgumentNullException.ThrowIfNull(isOilLamp);

        // A mesh with no glowing vertex returns 0 before anything is allocated, and the loop stops
        // at the first glowing vertex it meets.
        var anyGlow = false;
        for (var v = 0; v < vertexCount && !anyGlow; v++)
            anyGlow = VertexFlags.GlowLevel(flags[v]) != 0;
        if (!anyGlow)
            return 0;

        const float SheetSlackFactor = 0.01f;

        // One texel of the cell in atlas units: a cell 0.032 wide gives cellU 0.001, so the slack
        // is a hundredth of a texel, and a coordinate that far past the cell's edge still passes
        // InFire.
        var cellU = width / SheetTexels;
        var cellV = height / SheetTexels;
        var slackU = cellU * SheetSlackFactor;
        var slackV = cellV * SheetSlackFactor;

        bool InFire(int vertex)
            => uv[vertex * 2] >= u0 - slackU && uv[vertex * 2] <= u0 + width + slackU
               && uv[vertex * 2 + 1] >= v0 - slackV && uv[vertex * 2 + 1] <= v0 + height + slackV;

        // The window the flame is packed into, in texels from the cell's origin.
        const float FlameOffsetTexels = 30f;
        const float FlameTexels = 3f;
        // With cellU 0.001 the window starts 0.030 past u0 and is 0.003 wide, and the same
        // arithmetic runs along v.
        var flameU = u0 + cellU * FlameOffsetTexels;
        var flameV = v0 + cellV * FlameOffsetTexels;
        var flameWidth = cellU * FlameTexels;
        var flameHeight = cellV * FlameTexels;

        // The predicate runs once per grid cell.
        var outcome = new Dictionary<(int, int, int), bool>();
        // Triangles are collected first and moved afterwards, so every triangle's fire-cell test
        // and bounds read coordinates before any vertex is rewritten.
        var claimed = new List<(int Start, float OriginU, float OriginV, float Scale)>();

        // Only glowing triangles whose every vertex stands on the cell are considered.
        for (var i = 0; i + 2 < indexCount; i += 3)
        {
            var a = indices[i];
            var b = indices[i + 1];
            var c = indices[i + 2];
            // The unsigned casts reject negative indices as well as those at or past vertexCount,
            // and such a triangle is skipped instead of throwing.
            if ((uint)a >= (uint)vertexCount || (uint)b >= (uint)vertexCount || (uint)c >= (uint)vertexCount)
                continue;
            // One glowing vertex is enough for the whole triangle to count as glowing.
            if ((VertexFlags.GlowLevel(flags[a]) | VertexFlags.GlowLevel(flags[b]) | VertexFlags.GlowLevel(flags[c])) == 0)
                continue;
            if (!InFire(a) || !InFire(b) || !InFire(c))
                continue;

            var cell = (Cell(xyz, a, b, c, 0), Cell(xyz, a, b, c, 1), Cell(xyz, a, b, c, 2));
            // A cached false skips the triangle just as a fresh answer would, which is why the
            // predicate must answer the same way every time for a position.
            if (!outcome.TryGetValue(cell, out var lamp))
            {
                lamp = isOilLamp(cell.Item1, cell.Item2, cell.Item3);
                outcome[cell] = lamp;
            }
            if (!lamp)
                continue;

            // A triangle larger than the flame window is shrunk uniformly to fit it.
            var minU = MathF.Min(uv[a * 2], MathF.Min(uv[b * 2], uv[c * 2]));
            var maxU = MathF.Max(uv[a * 2], MathF.Max(uv[b * 2], uv[c * 2]));
            var minV = MathF.Min(uv[a * 2 + 1], MathF.Min(uv[b * 2 + 1], uv[c * 2 + 1]));
            var maxV = MathF.Max(uv[a * 2 + 1], MathF.Max(uv[b * 2 + 1], uv[c * 2 + 1]));

            // The scale is the tighter of the two axis ratios, so the shape keeps its proportions:
            // a span of 0.006 in u and 0.0015 in v against a 0.003 window gives 0.5 from u, and v
            // leaves it at 0.5.
            float finalScale = 1.0f;
            var triWidth = maxU - minU;
            if (triWidth > flameWidth)
                finalScale = flameWidth / triWidth;

            var triHeight = maxV - minV;
            if (triHeight > flameHeight)
                finalScale = MathF.Min(finalScale, flameHeight / triHeight);

            // The origin is the centre of the triangle's bounding box, not its centroid, and in
            // the rewrite below that centre lands exactly on flameU, flameV.
            claimed.Add((i, 0.5f * (minU + maxU), 0.5f * (minV + maxV), finalScale));
        }

        // A vertex shared by several claimed triangles is rewritten once, with the origin and
        // scale of the first claimed triangle that reaches it; rewriting it again would shift it
        // from its already moved position.
        var moved = new bool[vertexCount];
        var result = 0;
        foreach (var (start, originU, originV, scale) in claimed)
        {
            for (var j = 0; j < 3; j++)
            {
                var v = indices[start + j];
                if (moved[v])
                    continue;
                // Trace with centre 0.515 and scale 0.5: a vertex at 0.512 becomes flameU + (0.512
                // − 0.515) × 0.5, that is flameU − 0.0015.
                uv[v * 2] = flameU + (uv[v * 2] - originU) * scale;
                uv[v * 2 + 1] = flameV + (uv[v * 2 + 1] - originV) * scale;
                moved[v] = true;
                // The result counts distinct vertices rewritten, not triangles.
                result++;
            }
        }
        return result;
    }

    /// <summary>The grid cell a triangle stands in, along one axis.</summary>
    /// <remarks>
    /// The <b>centroid</b>, not a corner: a face lying on a cell's boundary has
    /// corners that fall in the neighbouring cell, while its centroid lies inside
    /// the face.
    /// </remarks>
    private static int Cell(float[] xyz, int a, int b, int c, int axis)
        => (int)MathF.Floor((xyz[a * 3 + axis] + xyz[b * 3 + axis] + xyz[c * 3 + axis]) / 3f);

}
