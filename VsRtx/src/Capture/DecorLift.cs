/*
 * Moves vertices of region meshes along their axis-aligned normals in two ways. Apply pushes any
 * z-offset vertex lying within FaceOffset behind a whole-number plane to the same distance in
 * front of it. LiftOffSurfaces collects biased triangles lying exactly on such planes, marks the
 * plane cells held by lower-biased faces from opaque, transparent or top-soil meshes, and lifts
 * every covered group by SurfaceLift. ApplyRegion runs the lift first and then Apply on each mesh,
 * editing the mesh arrays in place. Both paths add their counts to one process-wide atomic total,
 * while the working sets are per thread.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace VsRtx.Capture;

public static partial class DecorLift
{
    /// <summary>
    /// Example: a vertex at 4.999 on a +axis face is 0.001 behind plane 5, so it moves to about
    /// 5.00095.
    /// </summary>
    public const float FaceOffset = 0.001953125f;

    /// <summary>
    /// Shared by all threads; it is only changed with Interlocked.Add and read through Lifted.
    /// </summary>
    private static long lifted;

    /// <summary>
    /// Larger than FaceOffset, so lifted vertices end with positive depth, and Apply's window never
    /// moves them again.
    /// </summary>
    public const float SurfaceLift = 0.033203125f;

    private const int OpaquePass = 0;
    private const int TransparentPass = 3;
    private const int TopSoilPass = 5;

    /// <summary>
    /// Shrinks a bounding box before rounding to cells, so an edge at 3.0004 from float error still
    /// ends at cell 3 rather than 4.
    /// </summary>
    private const float CellMargin = 0.0009765625f;

    /// <summary>
    /// Bits 8 to 10 of the flags, giving a bias from 0 to 7.
    /// </summary>
    private const int ZOffsetBits = 7 << 8;

    /// <summary>
    /// Maps the 12 normal bits of the flags to direction axis*2, plus 1 for a positive normal, or
    /// to -1 when the normal is not a unit axis.
    /// </summary>
    private static readonly sbyte[] Directions = BuildDirections();

    public static int Apply(float[] xyz, int[] flags, int vertexCount)
    {
        int n = 0;
        for (int i = 0; i < vertexCount; i++)
        {
            if (VertexFlags.ZOffset(flags[i]) == 0) continue;
            int axis = AxisOf(flags[i], out float sign);
            if (axis < 0) continue;

            ref float coord = ref xyz[i * 3 + axis];
            // Depth is the signed distance from the nearest whole number along the normal. For
            // example, -2.0005 with a negative normal gives (-0.0005)*(-1) = 0.0005, which is
            // positive, so that vertex stays.
            float depth = (coord - MathF.Round(coord)) * sign;
            if (depth < 0f && depth > -FaceOffset)
            {
                coord += sign * FaceOffset;
                n++;
            }
        }
        if (n != 0) Interlocked.Add(ref lifted, n);
        return n;
    }

    public static int ApplyRegion(ReadOnlySpan<RegionMesh> meshes)
    {
        int n = LiftOffSurfaces(meshes);
        foreach (var mesh in meshes)
            n += Apply(mesh.Xyz, mesh.Flags, mesh.VertexCount);
        return n;
    }

    private static int LiftOffSurfaces(ReadOnlySpan<RegionMesh> meshes)
    {
        // The thread-static scratch is reused and cleared on each call, so nothing carries over
        // between regions.
        var s = scratch ??= new Scratch();
        s.Clear();

        for (int m = 0; m < meshes.Length; m++)
        {
            var mesh = meshes[m];
            // Walks whole triangles; one or two trailing indices past a multiple of three are
            // ignored.
            for (int i = 0; i + 2 < mesh.IndexCount; i += 3)
                if (InPlane(mesh, m, i, out var tri) && tri.Bias > 0)
                {
                    s.Candidates.Add(tri);
                    Scratch.Add(s.CandidatePlanes, tri.Direction, tri.Plane);
                }
        }
        if (s.Candidates.Count == 0) return 0;

        for (int m = 0; m < meshes.Length; m++)
        {
            var mesh = meshes[m];
            if (mesh.RenderPass is not (OpaquePass or TransparentPass or TopSoilPass)) continue;
            // A face counts toward cover only on a plane some candidate uses, and only if it is
            // unbiased or in the transparent pass. Every cell of its bounding rectangle is marked.
            for (int i = 0; i + 2 < mesh.IndexCount; i += 3)
                if (InPlane(mesh, m, i, out var tri)
                    && Scratch.Has(s.CandidatePlanes, tri.Direction, tri.Plane)
                    && (tri.Bias == 0 || mesh.RenderPass == TransparentPass))
                {
                    Scratch.Add(s.CoveredPlanes, tri.Direction, tri.Plane);
                    for (int u = tri.U0; u < tri.U1; u++)
                        for (int v = tri.V0; v < tri.V1; v++)
                        {
                            long key = CellKey(tri.Direction, tri.Plane, u, v);
                            // The lowest bias wins. A candidate marking its own cells cannot cover
                            // itself, because Covers needs a strictly lower bias.
                            s.Covered[key] = s.Covered.TryGetValue(key, out int b) ? Math.Min(b, tri.Bias) : tri.Bias;
                        }
                }
        }
        if (s.Covered.Count == 0) return 0;

        int n = 0;
        // Consecutive candidates that SameFace joins form one group. If any member is covered, all
        // members are lifted, so a face split into triangles moves as a whole.
        for (int start = 0; start < s.Candidates.Count;)
        {
            int end = start + 1;
            while (end < s.Candidates.Count && SameFace(meshes, s.Candidates[end - 1], s.Candidates[end])) end++;

            bool covered = false;
            for (int i = start; i < end && !covered; i++) covered = Covers(s.Candidates[i], s);
            for (int i = start; i < end && covered; i++)
            {
                var tri = s.Candidates[i];
                var mesh = meshes[tri.Mesh];
                for (int k = 0; k < 3; k++)
                {
                    int v = mesh.Indices[tri.First + k];
                    // The key packs the mesh index and vertex index, so a vertex shared by several
                    // triangles is lifted once.
                    if (s.Lifted.Add(((long)tri.Mesh << 32) | (uint)v))
                    {
                        // Direction >> 1 is the axis and its low bit the sign, so a face with a
                        // negative normal moves toward negative.
                        mesh.Xyz[v * 3 + (tri.Direction >> 1)] += (tri.Direction & 1) != 0 ? SurfaceLift : -SurfaceLift;
                        n++;
                    }
                }
            }
            start = end;
        }
        if (n > 0) Interlocked.Add(ref lifted, n);
        return n;
    }

    /// <summary>
    /// Accepts a triangle only if all its indices are in range and share one axis-aligned normal
    /// and one whole-number plane within ±30000. It records the half-open cell rectangle
    /// [U0,U1)×[V0,V1) around the triangle.
    /// </summary>
    private static bool InPlane(in RegionMesh mesh, int meshIndex, int first, out PlaneTriangle triangle)
    {
        triangle = default;
        var idx = mesh.Indices;
        int a = idx[first];
        if ((uint)a >= (uint)mesh.VertexCount) return false;

        int flags = mesh.Flags[a];
        int direction = Directions[(flags >> 13) & 0xFFF];
        if (direction < 0) return false;
        int axis = direction >> 1;

        var xyz = mesh.Xyz;
        float d = xyz[a * 3 + axis];
        if (d != MathF.Floor(d) || MathF.Abs(d) > 30000f) return false;

        int b = idx[first + 1];
        int c = idx[first + 2];
        if ((uint)b >= (uint)mesh.VertexCount || (uint)c >= (uint)mesh.VertexCount
            || ((flags ^ mesh.Flags[b]) & 0x1FFE000) != 0
            || ((flags ^ mesh.Flags[c]) & 0x1FFE000) != 0
            || xyz[b * 3 + axis] != d || xyz[c * 3 + axis] != d) return false;

        int uAxis = (axis + 1) % 3;
        int vAxis = (axis + 2) % 3;
        float uMin = MathF.Min(xyz[a * 3 + uAxis], MathF.Min(xyz[b * 3 + uAxis], xyz[c * 3 + uAxis]));
        float uMax = MathF.Max(xyz[a * 3 + uAxis], MathF.Max(xyz[b * 3 + uAxis], xyz[c * 3 + uAxis]));
        float vMin = MathF.Min(xyz[a * 3 + vAxis], MathF.Min(xyz[b * 3 + vAxis], xyz[c * 3 + vAxis]));
        float vMax = MathF.Max(xyz[a * 3 + vAxis], MathF.Max(xyz[b * 3 + vAxis], xyz[c * 3 + vAxis]));
        int u0 = (int)MathF.Floor(uMin + CellMargin);
        int u1 = (int)MathF.Ceiling(uMax - CellMargin);
        int v0 = (int)MathF.Floor(vMin + CellMargin);
        int v1 = (int)MathF.Ceiling(vMax - CellMargin);
        // A sliver with uMin 2.0 and uMax 2.0005 gives u0 = 2 and u1 = 2, so it is rejected.
        if (u0 >= u1 || v0 >= v1) return false;
        triangle = new PlaneTriangle(meshIndex, first, direction, (int)d, u0, u1, v0, v1, (flags & ZOffsetBits) >> 8);
        return true;
    }

    /// <summary>
    /// Direction sits from bit 48 up, while plane, u and v each keep only their low 16 bits; for
    /// example, plane -2 is stored as 0xFFFE.
    /// </summary>
    private static long CellKey(int direction, int plane, int u, int v)
    {
        return ((long)direction << 48) | ((long)(plane & 0xFFFF) << 32) | ((long)(u & 0xFFFF) << 16) | (v & 0xFFFF);
    }

    /// <summary>
    /// The plane bitmask rejects quickly; after that, any cell with a strictly lower recorded bias
    /// means the triangle is covered.
    /// </summary>
    private static bool Covers(in PlaneTriangle triangle, Scratch scratch)
    {
        if (!Scratch.Has(scratch.CoveredPlanes, triangle.Direction, triangle.Plane)) return false;
        for (int u = triangle.U0; u < triangle.U1; u++)
            for (int v = triangle.V0; v < triangle.V1; v++)
                if (scratch.Covered.TryGetValue(CellKey(triangle.Direction, triangle.Plane, u, v), out int b) && b < triangle.Bias) return true;
        return false;
    }

    /// <summary>
    /// Runs AxisOf once over every 12-bit pattern shifted to bit 13, so InPlane needs only a table
    /// lookup.
    /// </summary>
    private static sbyte[] BuildDirections()
    {
        var values = new sbyte[1 << 12];
        for (int i = 0; i < values.Length; i++)
        {
            int axis = AxisOf(i << 13, out float sign);
            values[i] = axis < 0 ? (sbyte)-1 : (sbyte)(axis * 2 + (sign > 0 ? 1 : 0));
        }
        return values;
    }

    /// <summary>
    /// Reads three 4-bit groups from bit 13, one per axis: the low bit is the sign (set means
    /// negative) and the next three are the magnitude. Exactly one group must be 7 and the rest 0;
    /// otherwise the result is -1.
    /// </summary>
    private static int AxisOf(int flags, out float sign)
    {
        sign = 0f;
        int axis = -1;
        for (int i = 0; i < 3; i++)
        {
            int shift = 13 + i * 4;
            int magnitude = (flags >> (shift + 1)) & 7;
            if (magnitude == 0) continue;
            if (magnitude != 7 || axis >= 0) return -1;
            axis = i;
            sign = ((flags >> shift) & 1) != 0 ? -1f : 1f;
        }
        return axis;
    }

    /// <summary>
    /// Each RegionMesh refers to the capture mesh's own arrays, so edits land in the region, and
    /// IndexCount is the full index array length.
    /// </summary>
    public static int ApplyRegion(CaptureRegion region)
    {
        var meshes = new RegionMesh[region.Meshes.Count];
        for (int i = 0; i < meshes.Length; i++)
        {
            var m = region.Meshes[i];
            meshes[i] = new RegionMesh(m.RenderPass, m.Xyz, m.Flags, m.VertexCount, m.Indices, m.Indices.Length);
        }
        return ApplyRegion((ReadOnlySpan<RegionMesh>)meshes);
    }

    [ThreadStatic]
    private static Scratch scratch;

    /// <summary>
    /// Interlocked.Read keeps the 64-bit read atomic even on 32-bit hosts.
    /// </summary>
    public static long Lifted => Interlocked.Read(ref lifted);

    public readonly record struct RegionMesh(int RenderPass, float[] Xyz, int[] Flags, int VertexCount, int[] Indices, int IndexCount);

    private readonly record struct PlaneTriangle(int Mesh, int First, int Direction, int Plane, int U0, int U1, int V0, int V1, int Bias);

    private sealed class Scratch
    {
        /// <summary>
        /// Planes -16 to 47 get their own bit, while others share an end bit. Has can therefore
        /// report planes never added, and callers still check exact cell keys.
        /// </summary>
        private const int PlaneLow = -16;

        public readonly List<PlaneTriangle> Candidates = new List<PlaneTriangle>();
        public readonly Dictionary<long, int> Covered = new Dictionary<long, int>();
        public readonly HashSet<long> Lifted = new HashSet<long>();
        public readonly ulong[] CandidatePlanes = new ulong[6];
        public readonly ulong[] CoveredPlanes = new ulong[6];

        public void Clear()
        {
            Candidates.Clear();
            Covered.Clear();
            Lifted.Clear();
            Array.Clear(CandidatePlanes);
            Array.Clear(CoveredPlanes);
        }

        public static void Add(ulong[] planes, int direction, int plane) => planes[direction] |= Bit(plane);

        public static bool Has(ulong[] planes, int direction, int plane) => (planes[direction] & Bit(plane)) != 0;

        private static ulong Bit(int plane) => 1UL << Math.Clamp(plane - PlaneLow, 0, 63);
    }
}
