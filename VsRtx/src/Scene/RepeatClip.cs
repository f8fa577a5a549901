/*
 * For each triangle, Clip finds the whole-number tiles its U and V cover and clips a copy against
 * each tile's bounding lines. Cut does one side at a time, passing the polygon back and forth
 * between two arrays. Emit drops pieces with no area, rebases U and V to the tile's 0..1, maps
 * them into the rectangle from x1,y1 to x2,y2, and appends corners and a triangle fan to the
 * Result lists. Every corner of a piece carries the flag of the triangle's first vertex.
 */
using System;
using System.Collections.Generic;

namespace VsRtx.Scene;

/// <summary>
/// Cuts triangles whose texture coordinates repeat over several whole tiles into one piece
/// per tile, and maps each piece's coordinates into a single atlas rectangle.
/// </summary>
internal static class RepeatClip
{
    /// <summary>
    /// Tolerance when flooring the U and V bounds: a range of 0.0 to 2.0 covers tiles 0 and 1, not
    /// 0 to 2, and -0.00005 counts as tile 0.
    /// </summary>
    private const float Snap = 0.0001f;

    public static Result Clip(ReadOnlySpan<float> xyz, ReadOnlySpan<float> uv, ReadOnlySpan<int> flags,
        ReadOnlySpan<int> indices, float x1, float y1, float x2, float y2)
    {
        var result = new Result();
        Span<Corner> triangle = stackalloc Corner[3];
        // Eight slots hold any piece: each of the four cutting lines adds at most one corner to a
        // convex polygon, so 3 + 4 = 7.
        var piece = new Corner[8];
        var scratch = new Corner[8];

        // Trailing indices that do not make a full triangle are ignored.
        for (int t = 0; t + 2 < indices.Length; t += 3)
        {
            for (int k = 0; k < 3; k++)
            {
                int v = indices[t + k];
                triangle[k] = new Corner
                {
                    X = xyz[v * 3], Y = xyz[v * 3 + 1], Z = xyz[v * 3 + 2],
                    U = uv[v * 2], V = uv[v * 2 + 1]
                };
            }

            int flag = flags[indices[t]];

            float minU = MathF.Min(triangle[0].U, MathF.Min(triangle[1].U, triangle[2].U));
            float maxU = MathF.Max(triangle[0].U, MathF.Max(triangle[1].U, triangle[2].U));
            float minV = MathF.Min(triangle[0].V, MathF.Min(triangle[1].V, triangle[2].V));
            float maxV = MathF.Max(triangle[0].V, MathF.Max(triangle[1].V, triangle[2].V));

            int firstU = (int)MathF.Floor(minU + Snap);
            // Max keeps at least one tile per axis, even when the range sits within Snap of a
            // single line.
            int lastU = Math.Max(firstU, (int)MathF.Floor(maxU - Snap));
            int firstV = (int)MathF.Floor(minV + Snap);
            int lastV = Math.Max(firstV, (int)MathF.Floor(maxV - Snap));

            // A triangle with no area in texture space is kept in its first tile.
            if (MathF.Abs((triangle[1].U - triangle[0].U) * (triangle[2].V - triangle[0].V)
                    - (triangle[2].U - triangle[0].U) * (triangle[1].V - triangle[0].V)) < 1e-10f)
            {
                lastU = firstU;
                lastV = firstV;
            }

            // A triangle spanning U 0.5 to 2.5 and V 0.2 to 0.8 gives tiles 0, 1 and 2 in U and
            // just 0 in V: three pieces, none cut in V.
            for (int cu = firstU; cu <= lastU; cu++)
            {
                for (int cv = firstV; cv <= lastV; cv++)
                {
                    int count = 3;
                    triangle.CopyTo(piece);

                    // An axis is cut only when the triangle spans more than one tile on it;
                    // otherwise its coordinates are left to the clamp in Emit.
                    if (firstU != lastU)
                    {
                        count = Cut(piece, count, scratch, true, cu, true);
                        // Each Cut writes from one array into the other, so after a pair the
                        // result is back in piece.
                        count = Cut(scratch, count, piece, true, cu + 1, false);
                    }

                    if (firstV != lastV)
                    {
                        count = Cut(piece, count, scratch, false, cv, true);
                        count = Cut(scratch, count, piece, false, cv + 1, false);
                    }

                    if (count >= 3)
                        Emit(result, piece, count, flag, cu, cv, x1, y1, x2, y2);
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Keeps the part of a polygon on one side of a line of constant U or V, adding the
    /// corners where its edges cross the line.
    /// </summary>
    private static int Cut(Corner[] from, int count, Corner[] into, bool u, float at, bool keepAbove)
    {
        int kept = 0;
        for (int k = 0; k < count; k++)
        {
            Corner a = from[k];
            Corner b = from[(k + 1) % count];
            float sideA = Side(a, u, at, keepAbove);
            float sideB = Side(b, u, at, keepAbove);

            // A corner exactly on the line counts as kept, so an edge lying along the line adds no
            // crossing corners.
            if (sideA >= 0f)
                into[kept++] = a;

            if (sideA >= 0f != sideB >= 0f)
            {
                // f is how far from a to b the line is crossed: sides 0.25 and -0.75 give f = 0.25
                // / 1.0 = 0.25. The coordinate being cut is set to the line exactly rather than
                // interpolated.
                float f = sideA / (sideA - sideB);
                into[kept++] = new Corner
                {
                    X = a.X + (b.X - a.X) * f,
                    Y = a.Y + (b.Y - a.Y) * f,
                    Z = a.Z + (b.Z - a.Z) * f,
                    U = u ? at : a.U + (b.U - a.U) * f,
                    V = u ? a.V + (b.V - a.V) * f : at
                };
            }
        }

        return kept;
    }

    private static float Side(Corner c, bool u, float at, bool keepAbove)
    {
        float distance = (u ? c.U : c.V) - at;
        // Negating turns keep-below into keep-above, so one test, side >= 0, serves both.
        return keepAbove ? distance : -distance;
    }

    /// <summary>Adds a piece as a fan of triangles, unless it has no area.</summary>
    private static void Emit(Result result, Corner[] piece, int count, int flag, int cu, int cv,
        float x1, float y1, float x2, float y2)
    {
        float ax = piece[1].X - piece[0].X;
        float ay = piece[1].Y - piece[0].Y;
        float az = piece[1].Z - piece[0].Z;
        float twiceArea = 0f;

        for (int k = 2; k < count; k++)
        {
            float bx = piece[k].X - piece[0].X;
            float by = piece[k].Y - piece[0].Y;
            float bz = piece[k].Z - piece[0].Z;
            float nx = ay * bz - az * by;
            float ny = az * bx - ax * bz;
            float nz = ax * by - ay * bx;
            // Sums the length of each fan triangle's cross product, which is twice its area, so a
            // piece collapsed to a line sums to about zero.
            twiceArea += MathF.Sqrt(nx * nx + ny * ny + nz * nz);
            ax = bx;
            ay = by;
            az = bz;
        }

        if (twiceArea < 1e-9f)
            return;

        int first = result.VertexCount;

        for (int k = 0; k < count; k++)
        {
            Corner c = piece[k];
            // Clamped so rounding past a tile edge stays inside the atlas rectangle; a U of 1.3 in
            // tile 1 lands 30% of the way from x1 to x2.
            float u = Math.Clamp(c.U - cu, 0f, 1f);
            float v = Math.Clamp(c.V - cv, 0f, 1f);

            result.Xyz.Add(c.X);
            result.Xyz.Add(c.Y);
            result.Xyz.Add(c.Z);
            result.Uv.Add(x1 + (x2 - x1) * u);
            result.Uv.Add(y1 + (y2 - y1) * v);
            result.Flags.Add(flag);
        }

        // A fan from corner 0 works because every piece is convex, being a triangle cut by
        // straight lines: five corners give three triangles.
        for (int k = 1; k + 1 < count; k++)
        {
            result.Indices.Add(first);
            result.Indices.Add(first + k);
            result.Indices.Add(first + k + 1);
        }
    }

    public sealed class Result
    {
        /// <summary>
        /// Flags gains one entry per vertex, so its length is the vertex count that new indices are
        /// offset by.
        /// </summary>
        public int VertexCount => Flags.Count;

        public readonly List<float> Xyz = new();
        public readonly List<float> Uv = new();
        public readonly List<int> Flags = new();
        public readonly List<int> Indices = new();
    }

    private struct Corner
    {
        public float X;
        public float Y;
        public float Z;
        public float U;
        public float V;
    }
}
