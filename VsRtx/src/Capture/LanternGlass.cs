/*
 * Finds lantern cells in a captured mesh and fixes their glow, using per-vertex glow flags,
 * triangle indices and a caller's test for whether a block cell holds a lantern. Apply clears the
 * glow on every glowing triangle in a lantern cell. ApplyFlame finds flame triangles by their
 * atlas texel, shifts their coordinates one texel on, and stretches each cluster of them in place.
 * In cells with no triangle on that texel, it stretches the brightest small cluster instead, and
 * the cell's other glowing vertices lose their glow. Both methods add their counts to process-wide
 * totals through Interlocked, so they may run on several meshes at once.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace VsRtx.Capture;

/// <summary>
/// Pulls lantern glass and lantern flames apart. The glass is a pane of the same mesh as the
/// flame, so it carried the same <see cref="VertexFlags"/> glow as the flame. Glow is treated
/// as emissive everywhere downstream, so the panes' glow is cleared.
///
/// <b>Flames.</b> A flame is <b>moved</b>, never removed. Its vertices are shifted one texel
/// on, and its complex is stretched about its horizontal centre and upwards from its base.
/// </summary>
public static class LanternGlass
{
    /// <summary>How many glass vertices have had their glow cleared, across all meshes.</summary>
    private static long cleared;

    /// <summary>How many flame vertices have been moved, across all meshes.</summary>
    private static long flames;

    /// <summary>How far a flame's complexes are stretched by default.</summary>
    public const float FlameScale = 2.4f;
    public const float PlacedFlameScale = 3.5f;

    /// <summary>
    /// Two triangles whose centroids are closer than this on every axis belong to one complex.
    /// A complex no larger than this on every axis is small enough to be a flame.
    /// </summary>
    private const float SameFlame = 0.0625f;

    public const float OwnFlameMaxSize = 0.0625f;

    public const float CandleFlameArea = 0.021600002f;

    /// <summary>How many glass vertices have had their glow cleared, across all meshes.</summary>
    public static long Cleared => Interlocked.Read(ref cleared);

    /// <summary>How many flame vertices have been moved, across all meshes.</summary>
    public static long FlamesMoved => Interlocked.Read(ref flames);

    /// <summary>
    /// Clears the glow on every vertex of every glowing triangle whose cell holds a lantern,
    /// returning how many vertices were cleared.
    /// </summary>
    public static int Apply(
        float[] xyz,
        int[] flags,
        int[] indices,
        int vertexCount,
        int indexCount,
        Func<int, int, int, bool> isLantern)
    {
        // All four arguments are needed before any work starts; xyz, flags and indices must hold
        // at least vertexCount vertices and indexCount indices.
        ArgumentNullException.ThrowIfNull(xyz);
        ArgumentNullException.ThrowIfNull(flags);
        ArgumentNullException.ThrowIfNull(indices);
        ArgumentNullException.ThrowIfNull(isLantern);

        // Most meshes carry no glow at all, and that answer should not cost an index walk.
        var anyGlow = false;
        // The scan stops at the first vertex with a nonzero glow level, so a mesh with no glow
        // costs one pass over its flags.
        for (var v = 0; v < vertexCount && !anyGlow; v++)
        {
            anyGlow = VertexFlags.GlowLevel(flags[v]) != 0;
        }
        if (!anyGlow)
        {
            return 0;
        }

        // isLantern is asked at most once per cell in each call; a cell holding many glowing
        // triangles reuses the first answer.
        var memo = new Dictionary<(int, int, int), bool>();
        var cleared = 0;
        // A trailing one or two indices that do not make a whole triangle are ignored.
        for (var t = 0; t + 2 < indexCount; t += 3)
        {
            var a = indices[t];
            var b = indices[t + 1];
            var c = indices[t + 2];
            // The uint casts turn negative indices into large values, so one comparison per corner
            // skips out-of-range and negative indices alike.
            if ((uint)a >= (uint)vertexCount || (uint)b >= (uint)vertexCount || (uint)c >= (uint)vertexCount)
            {
                continue;
            }
            // A triangle counts as glowing if any one of its corners glows, and then all three
            // corners are cleared.
            if ((VertexFlags.GlowLevel(flags[a]) | VertexFlags.GlowLevel(flags[b]) | VertexFlags.GlowLevel(flags[c])) == 0)
            {
                continue;
            }

            // The cell comes from the floor of the centroid on each axis, so a centroid of (-0.2,
            // 1.5, 3.9) gives the cell (-1, 1, 3).
            var cell = (Cell(xyz, a, b, c, 0), Cell(xyz, a, b, c, 1), Cell(xyz, a, b, c, 2));
            if (!memo.TryGetValue(cell, out var lantern))
            {
                lantern = isLantern(cell.Item1, cell.Item2, cell.Item3);
                memo[cell] = lantern;
            }
            if (!lantern)
            {
                continue;
            }

            // Clear returns 0 for a corner that no longer glows, so a vertex shared by several
            // triangles is counted only once.
            cleared += Clear(flags, a) + Clear(flags, b) + Clear(flags, c);
        }

        if (cleared > 0)
        {
            // The shared total is updated once per call rather than once per vertex.
            Interlocked.Add(ref LanternGlass.cleared, cleared);
        }
        return cleared;
    }

    /// <summary>
    /// Moves the flames of lantern cells and stretches their complexes.
    /// </summary>
    /// <param name="xyz">The mesh's positions. Moved in place.</param>
    /// <param name="uv">Its atlas coordinates, needed because the flames sort by texel.</param>
    /// <param name="flags">Its <see cref="VertexFlags"/>.</param>
    /// <param name="indices">Its triangles.</param>
    /// <param name="vertexCount">How many vertices are real.</param>
    /// <param name="indexCount">How many indices are real.</param>
    /// <param name="isLantern">Says whether a cell holds a lantern.</param>
    /// <param name="u0">Left edge of the first flame's first texel.</param>
    /// <param name="v0">Top edge of the first flame's first texel.</param>
    /// <param name="du">One texel across.</param>
    /// <param name="dv">One texel down.</param>
    /// <param name="scale">How far each complex is stretched.</param>
    public static int ApplyFlame(
        float[] xyz,
        float[] uv,
        int[] flags,
        int[] indices,
        int vertexCount,
        int indexCount,
        Func<int, int, int, bool> isLantern,
        float u0,
        float v0,
        float du,
        float dv,
        float scale = FlameScale)
    {
        // Same work as the overload below; the gathered flame is discarded.
        return ApplyFlame(xyz, uv, flags, indices, vertexCount, indexCount,
            isLantern, u0, v0, du, dv, out _, scale);
    }

    /// <summary>
    /// Moves the flames of lantern cells. Triangles on the first flame texel are shifted one
    /// texel on and their complexes stretched by <paramref name="scale"/>. In cells without such
    /// triangles, the brightest complexes small enough to be a flame are stretched instead, and
    /// what is left loses its glow.
    /// </summary>
    /// <param name="xyz">The mesh's positions. Moved in place.</param>
    /// <param name="uv">Its atlas coordinates, needed because the flames sort by texel.</param>
    /// <param name="flags">Its <see cref="VertexFlags"/>.</param>
    /// <param name="indices">Its triangles.</param>
    /// <param name="vertexCount">How many vertices are real.</param>
    /// <param name="indexCount">How many indices are real.</param>
    /// <param name="isLantern">Says whether a cell holds a lantern.</param>
    /// <param name="u0">Left edge of the first flame's first texel.</param>
    /// <param name="v0">Top edge of the first flame's first texel.</param>
    /// <param name="du">One texel across.</param>
    /// <param name="dv">One texel down.</param>
    /// <param name="own">Receives the stretched flames' area and strongest glow.</param>
    /// <param name="scale">How far each complex is stretched.</param>
    /// <returns>How many vertices were moved.</returns>
    public static int ApplyFlame(
        float[] xyz,
        float[] uv,
        int[] flags,
        int[] indices,
        int vertexCount,
        int indexCount,
        Func<int, int, int, bool> isLantern,
        float u0,
        float v0,
        float du,
        float dv,
        out LanternFlame own,
        float scale = FlameScale)
    {
        // The out value must be set before any return, including the early return for meshes
        // without glow.
        own = default;
        ArgumentNullException.ThrowIfNull(xyz);
        ArgumentNullException.ThrowIfNull(uv);
        ArgumentNullException.ThrowIfNull(flags);
        ArgumentNullException.ThrowIfNull(indices);
        ArgumentNullException.ThrowIfNull(isLantern);

        // Most meshes carry no glow at all, and that answer should not cost an index walk.
        var anyGlow = false;
        for (var v = 0; v < vertexCount && !anyGlow; v++)
        {
            anyGlow = VertexFlags.GlowLevel(flags[v]) != 0;
        }
        if (!anyGlow)
        {
            return 0;
        }

        // A hundredth of a texel of slack on either side of the first texel.
        var slackU = Math.Abs(du) * 0.01f;
        // Slack is taken from the size of each step, so the sign of du and dv does not affect it.
        // For example, u0 = 0.25 and du = 0.01 give a u range of 0.2499 to 0.2601.
        var slackV = Math.Abs(dv) * 0.01f;

        // Whether each vertex lies on the first flame texel, decided once per vertex.
        var inFirstTexel = new bool[vertexCount];
        // The texel test is computed once per vertex because the triangle walk below visits shared
        // vertices many times.
        for (var v = 0; v < vertexCount; v++)
        {
            inFirstTexel[v] =
                uv[v * 2] >= u0 - slackU && uv[v * 2] <= u0 + du + slackU
                && uv[v * 2 + 1] >= v0 - slackV && uv[v * 2 + 1] <= v0 + dv + slackV;
        }

        bool InFirstTexel(int v) => inFirstTexel[v];

        var memo = new Dictionary<(int, int, int), bool>();

        // First-texel complexes, each with the centroid of the triangle that started it and the
        // vertices it has gathered.
        var firstTexelComplexes = new List<(float X, float Y, float Z, List<int> Vertices)>();
        // Vertices of glowing lantern triangles that are off the first texel; any still unmoved at
        // the end lose their glow.
        var offTexelVertices = new HashSet<int>();
        // Off-texel candidates: their cell, the index of their triangle's first corner, and the
        // strongest glow of its three corners.
        var cands = new List<((int, int, int) Cell, int A, int Glow)>();
        // Cells with at least one first-texel triangle; their candidates are never stretched.
        var firstTexelCells = new HashSet<(int, int, int)>();
        // Marks vertices already texel-shifted or stretched, so none is moved twice and none of
        // them loses its glow.
        var moved = new bool[vertexCount];

        var recentred = 0;
        for (var t = 0; t + 2 < indexCount; t += 3)
        {
            var a = indices[t];
            var b = indices[t + 1];
            var c = indices[t + 2];
            if ((uint)a >= (uint)vertexCount || (uint)b >= (uint)vertexCount || (uint)c >= (uint)vertexCount)
            {
                continue;
            }
            if ((VertexFlags.GlowLevel(flags[a]) | VertexFlags.GlowLevel(flags[b]) | VertexFlags.GlowLevel(flags[c])) == 0)
            {
                continue;
            }

            var cell = (Cell(xyz, a, b, c, 0), Cell(xyz, a, b, c, 1), Cell(xyz, a, b, c, 2));
            if (!memo.TryGetValue(cell, out var lantern))
            {
                lantern = isLantern(cell.Item1, cell.Item2, cell.Item3);
                memo[cell] = lantern;
            }
            if (!lantern)
            {
                continue;
            }

            // Triangles off the first texel are kept as candidates for their cell.
            if (!InFirstTexel(a) || !InFirstTexel(b) || !InFirstTexel(c))
            {
                // A vertex may end up both here and in a moved complex; the moved flag decides at
                // the end.
                offTexelVertices.Add(a);
                offTexelVertices.Add(b);
                offTexelVertices.Add(c);
                cands.Add((cell,
                    t,
                    Math.Max(VertexFlags.GlowLevel(flags[a]),
                        Math.Max(VertexFlags.GlowLevel(flags[b]), VertexFlags.GlowLevel(flags[c])))));
                continue;
            }

            // The whole triangle lies on the first texel, so its cell counts as having a flame of
            // its own.
            firstTexelCells.Add(cell);

            // Triangles whose centroids lie within SameFlame of each other form one complex.
            var centreX = (xyz[a * 3] + xyz[b * 3] + xyz[c * 3]) / 3;
            var centreY = (xyz[a * 3 + 1] + xyz[b * 3 + 1] + xyz[c * 3 + 1]) / 3;
            var centreZ = (xyz[a * 3 + 2] + xyz[b * 3 + 2] + xyz[c * 3 + 2]) / 3;
            List<int>? group = null;
            // A triangle joins the first complex whose starting centroid lies within SameFlame on
            // every axis. The starting centroid never changes: with a seed at Y 0.5, triangles at
            // 0.55 and 0.57 join it, and one at 0.6 starts a new complex.
            foreach (var g in firstTexelComplexes)
            {
                if (Math.Abs(g.X - centreX) < SameFlame
                    && Math.Abs(g.Y - centreY) < SameFlame
                    && Math.Abs(g.Z - centreZ) < SameFlame)
                {
                    group = g.Vertices;
                    break;
                }
            }
            if (group == null)
            {
                group = new List<int>();
                firstTexelComplexes.Add((centreX, centreY, centreZ, group));
            }

            // Each vertex moves one texel on, once.
            ReadOnlySpan<int> corners = [a, b, c];
            foreach (var v in corners)
            {
                // Each vertex joins the complex of the first triangle that reaches it, so no
                // vertex belongs to two complexes.
                if (moved[v])
                {
                    continue;
                }
                // Only the atlas coordinates shift here; positions change in the stretch below.
                uv[v * 2] += du;
                uv[v * 2 + 1] += dv;
                moved[v] = true;
                group.Add(v);
                recentred++;
            }
        }

        // Each complex is stretched about its horizontal centre and upwards from its base.
        foreach (var complex in firstTexelComplexes)
        {
            // The top of the complex is not needed, because Y grows from the base.
            var vs = complex.Vertices;
            var minX = float.MaxValue;
            var minY = float.MaxValue;
            var minZ = float.MaxValue;
            var maxX = float.MinValue;
            var maxZ = float.MinValue;
            foreach (var v in vs)
            {
                minX = Math.Min(minX, xyz[v * 3]);
                maxX = Math.Max(maxX, xyz[v * 3]);
                minY = Math.Min(minY, xyz[v * 3 + 1]);
                minZ = Math.Min(minZ, xyz[v * 3 + 2]);
                maxZ = Math.Max(maxZ, xyz[v * 3 + 2]);
            }

            var cX = (minX + maxX) / 2;
            var cZ = (minZ + maxZ) / 2;
            foreach (var v in vs)
            {
                // With scale 2.4, a base at Y 0.3 and a centre at X 0.5, a vertex at (0.52, 0.35)
                // moves to (0.548, 0.42). The base and the horizontal centre stay where they were.
                xyz[v * 3] = cX + (xyz[v * 3] - cX) * scale;
                xyz[v * 3 + 1] = minY + (xyz[v * 3 + 1] - minY) * scale;
                xyz[v * 3 + 2] = cZ + (xyz[v * 3 + 2] - cZ) * scale;
            }
        }

        // In cells without a first-texel complex, only the brightest candidates count.
        var flameArea = 0.0f;
        var flameGlow = 0;
        // Strongest candidate glow per cell, for cells with no first-texel triangle.
        var strongestGlowByCell = new Dictionary<(int, int, int), int>();
        foreach (var c in cands)
        {
            if (!firstTexelCells.Contains(c.Cell))
            {
                strongestGlowByCell[c.Cell] = Math.Max(c.Glow, strongestGlowByCell.GetValueOrDefault(c.Cell));
            }
        }

        var groups = new List<(float X, float Y, float Z, List<int> TriangleStarts)>();
        foreach (var c in cands)
        {
            // Only candidates matching their cell's strongest glow go on; ties all go on.
            if (!strongestGlowByCell.TryGetValue(c.Cell, out var glow) || c.Glow != glow)
            {
                continue;
            }
            // Triangles already passed the bounds check, so their three indices can be read again
            // safely.
            var first = c.A;
            var va = indices[first];
            var vb = indices[first + 1];
            var vc = indices[first + 2];
            var centreX = (xyz[va * 3] + xyz[vb * 3] + xyz[vc * 3]) / 3;
            var centreY = (xyz[va * 3 + 1] + xyz[vb * 3 + 1] + xyz[vc * 3 + 1]) / 3;
            var centreZ = (xyz[va * 3 + 2] + xyz[vb * 3 + 2] + xyz[vc * 3 + 2]) / 3;

            List<int>? group = null;
            // Grouping here compares against each group's starting centroid, as above, and takes
            // no account of cells.
            foreach (var g in groups)
            {
                if (Math.Abs(g.X - centreX) < SameFlame
                    && Math.Abs(g.Y - centreY) < SameFlame
                    && Math.Abs(g.Z - centreZ) < SameFlame)
                {
                    group = g.TriangleStarts;
                    break;
                }
            }
            if (group == null)
            {
                group = new List<int>();
                groups.Add((centreX, centreY, centreZ, group));
            }

            // These groups hold triangle starts, not vertices; each corner is read back through
            // indices.
            group.Add(first);
        }

        foreach (var group in groups)
        {
            var starts = group.TriangleStarts;
            var minX = float.MaxValue;
            var minY = float.MaxValue;
            var minZ = float.MaxValue;
            var maxX = float.MinValue;
            var maxY = float.MinValue;
            var maxZ = float.MinValue;
            // Unlike the first-texel stretch, the Y maximum is measured here for the size test.
            foreach (var first in starts)
            {
                for (var corner = 0; corner < 3; corner++)
                {
                    var v = indices[first + corner];
                    minX = Math.Min(minX, xyz[v * 3]);
                    maxX = Math.Max(maxX, xyz[v * 3]);
                    minY = Math.Min(minY, xyz[v * 3 + 1]);
                    minZ = Math.Min(minZ, xyz[v * 3 + 2]);
                    maxY = Math.Max(maxY, xyz[v * 3 + 1]);
                    maxZ = Math.Max(maxZ, xyz[v * 3 + 2]);
                }
            }

            // Only a complex no larger than SameFlame on every axis is a flame.
            if (maxX - minX > SameFlame || maxY - minY > SameFlame || maxZ - minZ > SameFlame)
            {
                continue;
            }

            // A set, so a vertex shared by several triangles in the group is stretched only once.
            var groupVertices = new HashSet<int>();
            foreach (var first in starts)
            {
                var va = indices[first];
                var vb = indices[first + 1];
                var vc = indices[first + 2];
                // The area is read before the positions are stretched, so it is scaled by scale
                // squared: with scale 2.4, a triangle of 0.001 counts as 0.00576.
                flameArea += TriangleArea(xyz, va, vb, vc) * scale * scale;
                flameGlow = Math.Max(flameGlow,
                    Math.Max(VertexFlags.GlowLevel(flags[va]),
                        Math.Max(VertexFlags.GlowLevel(flags[vb]), VertexFlags.GlowLevel(flags[vc]))));
                // These vertices are marked moved so they keep their glow, although their atlas
                // coordinates are not shifted.
                moved[va] = moved[vb] = moved[vc] = true;
                groupVertices.Add(va);
                groupVertices.Add(vb);
                groupVertices.Add(vc);
            }

            var cX = (minX + maxX) / 2;
            var cZ = (minZ + maxZ) / 2;
            // Groups that failed the size test are skipped above, so their vertices stay unmoved
            // and lose their glow below.
            foreach (var v in groupVertices)
            {
                xyz[v * 3] = cX + (xyz[v * 3] - cX) * scale;
                xyz[v * 3 + 1] = minY + (xyz[v * 3 + 1] - minY) * scale;
                xyz[v * 3 + 2] = cZ + (xyz[v * 3 + 2] - cZ) * scale;
            }
        }

        // Area and glow are summed over every cell's stretched groups in the mesh; both are 0 if
        // none qualified.
        own = new LanternFlame(flameArea, flameGlow);

        // What was neither moved nor stretched loses its glow.
        foreach (var v in offTexelVertices)
        {
            if (!moved[v])
            {
                // Uses the same mask as Clear, so only the light byte is reset.
                flags[v] &= unchecked((int)0xFFFFFF00);
            }
        }
        // The count holds only the texel-shifted vertices; vertices stretched in the candidate
        // pass are not included.
        if (recentred > 0)
        {
            Interlocked.Add(ref flames, recentred);
        }
        return recentred;
    }

    /// <summary>
    /// The area of the triangle on three of a mesh's vertices.
    /// </summary>
    private static float TriangleArea(float[] xyz, int a, int b, int c)
    {
        // Two edge vectors from vertex a, to b and to c.
        var ax = xyz[b * 3] - xyz[a * 3];
        var ay = xyz[b * 3 + 1] - xyz[a * 3 + 1];
        var az = xyz[b * 3 + 2] - xyz[a * 3 + 2];
        var bx = xyz[c * 3] - xyz[a * 3];
        var by = xyz[c * 3 + 1] - xyz[a * 3 + 1];
        var bz = xyz[c * 3 + 2] - xyz[a * 3 + 2];
        // Cross product of the two edges; its length is twice the triangle's area.
        var nx = ay * bz - az * by;
        var ny = az * bx - ax * bz;
        var nz = ax * by - ay * bx;
        // A degenerate triangle, with collinear or repeated corners, gives 0.
        return 0.5f * MathF.Sqrt(nx * nx + ny * ny + nz * nz);
    }

    /// <summary>The block a triangle lies in, by the floor of its centroid.</summary>
    private static int Cell(float[] xyz, int a, int b, int c, int axis) =>
        (int)MathF.Floor((xyz[a * 3 + axis] + xyz[b * 3 + axis] + xyz[c * 3 + axis]) / 3f);

    /// <summary>
    /// Counts and clears one vertex's glow, so that the glass does not read as emissive.
    /// Only the light byte is touched - the rest of a vertex's flags are not ours to change.
    /// </summary>
    private static int Clear(int[] flags, int vertex)
    {
        // A vertex that already has no glow is not counted, which keeps Apply's total free of
        // duplicates.
        if (VertexFlags.GlowLevel(flags[vertex]) == 0)
        {
            return 0;
        }
        // Clears the low eight bits and keeps the upper 24.
        flags[vertex] &= unchecked((int)0xFFFFFF00);
        return 1;
    }

    /// <summary>The flame a lantern gathered.</summary>
    /// <param name="Area">Its stretched area.</param>
    /// <param name="Glow">Its strongest glow.</param>
    public readonly record struct LanternFlame(float Area, int Glow);
}
