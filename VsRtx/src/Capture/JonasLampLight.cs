/*
 * Finds glowing triangles whose centroid cell a caller-supplied lookup names as a lamp kind, then
 * either edits them in place or copies them into a separate mesh and collapses the originals. Find
 * does all the selection and planning: it filters triangles by glow flags, by cell kind and by
 * whether their UVs already sit on the kind's wick block. It then builds one Face per triangle,
 * holding its UV window centre, target and shrink factor, plus a pivot and scale for gas lamps.
 * Apply and Extract both call Find first, then hand each Face to MoveVertex, visiting each vertex
 * once, and both add to a process-wide count of moved vertices.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace VsRtx.Capture;

/// <summary>
/// Remaps the glowing faces of Jonas lamp models onto their kind's wick block in the host texture
/// sheet, and enlarges the gas lamp's glowing faces about the base of their bounds.
///
/// <para>Each kind's wick block is a fixed four-texel square on the sheet. A glowing triangle in a
/// lamp's cell whose UVs do not already all lie on that square has its UV window shrunk to at most
/// three texels and centred on the square. Only triangles with a glowing corner are touched.</para>
/// </summary>
public static class JonasLampLight
{
    /// <summary>
    /// The width and height of each kind's wick block on the sheet, in texels.
    /// </summary>
    public const int Texels = 4;

    /// <summary>
    /// The factor a gas lamp's glowing faces are scaled by, about the bottom centre of their bounds
    /// within the cell.
    /// </summary>
    public const float GasFlameScale = 1.8f;

    /// <summary>The sheet the wick blocks lie on: all three are in <c>block/fire-green</c>.</summary>
    public const string HostTexture = "block/fire-green";

    /// <summary>
    /// The sheet is treated as 32 texels across, so width / 32 and height / 32 give one texel's
    /// size in UV units.
    /// </summary>
    private const float SheetTexels = 32f;
    /// <summary>
    /// Shared by every call and only changed through Interlocked, so concurrent calls do not lose
    /// counts.
    /// </summary>
    private static long moved;

    /// <summary>How many vertices were moved since the process started.</summary>
    public static long Moved => Interlocked.Read(ref moved);

    /// <summary>
    /// Where a kind's four-texel block starts on the sheet, in texels. (0, 0), (4, 0) and (8, 0).
    /// </summary>
    public static (int X, int Y) FirstTexel(JonasLampKind kind) => kind switch
    {
        JonasLampKind.Luminescent => (0, 0),
        JonasLampKind.Gas => (Texels, 0),
        JonasLampKind.Spark => (2 * Texels, 0),
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "Not a Jonas light."),
    };

    /// <summary>The kind a type string names, or <c>None</c>.</summary>
    public static JonasLampKind KindOf(string type)
    {
        if (string.IsNullOrEmpty(type)) return JonasLampKind.None;
        // Prefix matches are ordinal, so any suffix after the prefix counts, while spark types
        // must match one of two names exactly.
        if (type.StartsWith("lightsource/on/lumi", StringComparison.Ordinal)) return JonasLampKind.Luminescent;
        if (type.StartsWith("lightsource/on/gas", StringComparison.Ordinal)) return JonasLampKind.Gas;
        return type == "spark5" || type == "spark5-aged" ? JonasLampKind.Spark : JonasLampKind.None;
    }

    /// <summary>
    /// In place: the glowing triangles in a lamp's cell whose UVs are not all on its kind's wick
    /// block have their UVs remapped onto the middle of that block, and a gas lamp's are also
    /// scaled about the base of their bounds. Each vertex is moved at most once.
    ///
    /// Returns the number of vertices it moved.
    /// </summary>
    public static int Apply(float[] xyz, float[] uv, int[] flags, int[] indices, int vertexCount, int indexCount, Func<int, int, int, JonasLampKind> kindOf, float u0, float v0, float width, float height)
    {
        ArgumentNullException.ThrowIfNull(xyz);
        ArgumentNullException.ThrowIfNull(uv);
        ArgumentNullException.ThrowIfNull(flags);
        ArgumentNullException.ThrowIfNull(indices);
        ArgumentNullException.ThrowIfNull(kindOf);

        // An empty plan, including a mesh with no glowing vertex, leaves every array untouched.
        List<Face> faces = Find(xyz, uv, flags, indices, vertexCount, indexCount, kindOf, u0, v0, width, height);
        if (faces.Count == 0) return 0;

        // A vertex shared by several planned triangles takes the mapping of the first of them in
        // index order and is skipped afterwards, so it is never remapped twice.
        bool[] done = new bool[vertexCount];
        int count = 0;
        foreach (Face face in faces)
        {
            for (int corner = 0; corner < 3; corner++)
            {
                int vertex = indices[face.First + corner];
                if (done[vertex]) continue;
                done[vertex] = true;
                MoveVertex(xyz, uv, vertex, vertex, in face);
                count++;
            }
        }
        // Only vertices actually rewritten are counted, so a shared corner counts once.
        Interlocked.Add(ref moved, count);
        return count;
    }

    /// <summary>
    /// Copies the triangles <see cref="Apply"/> would change into a mesh of their own, with their
    /// custom streams and tint, remaps the copies, and collapses the original triangles so they no
    /// longer draw. Returns <c>null</c> when there are none.
    /// </summary>
    public static ExtractedMesh Extract(float[] xyz, float[] uv, int[] flags, int[] indices, int vertexCount, int indexCount, VertexStreams streams, Func<int, int, int, JonasLampKind> kindOf, float u0, float v0, float width, float height)
    {
        ArgumentNullException.ThrowIfNull(xyz);
        ArgumentNullException.ThrowIfNull(uv);
        ArgumentNullException.ThrowIfNull(flags);
        ArgumentNullException.ThrowIfNull(indices);
        ArgumentNullException.ThrowIfNull(kindOf);

        List<Face> faces = Find(xyz, uv, flags, indices, vertexCount, indexCount, kindOf, u0, v0, width, height);
        // Returning before anything is written leaves the source indices intact when nothing
        // qualifies.
        if (faces.Count == 0) return null;

        // Each custom count is a total over all vertices, so Stride divides it down to a
        // per-vertex width.
        int intStride = Stride(streams.CustomIntCount, vertexCount);
        int shortStride = Stride(streams.CustomShortCount, vertexCount);
        int floatStride = Stride(streams.CustomFloatCount, vertexCount);
        // A tint array shorter than four bytes per vertex is treated as absent, and the copy gets
        // an empty one.
        bool hasRgba = streams.Rgba is not null && streams.Rgba.Length >= vertexCount * 4;

        // remap gives a source vertex's position in the new mesh, or -1 while unseen, and source
        // lists the originals in first-use order, so shared corners become one shared copy. For
        // example, faces (5,6,7) and (7,6,8) give source [5,6,7,8] and indices [0,1,2,2,1,3].
        int[] remap = new int[vertexCount];
        Array.Fill(remap, -1);
        List<int> source = [];
        List<int> triangleIndices = [];
        foreach (Face face in faces)
        {
            for (int corner = 0; corner < 3; corner++)
            {
                int sourceVertex = indices[face.First + corner];
                if (remap[sourceVertex] < 0)
                {
                    remap[sourceVertex] = source.Count;
                    source.Add(sourceVertex);
                }
                triangleIndices.Add(remap[sourceVertex]);
            }
        }

        int outputVertices = source.Count;
        ExtractedMesh extracted = new()
        {
            VertexCount = outputVertices,
            Xyz = new float[outputVertices * 3],
            Uv = new float[outputVertices * 2],
            Flags = new int[outputVertices],
            Indices = triangleIndices.ToArray(),
            CustomInts = new int[outputVertices * intStride],
            CustomShorts = new short[outputVertices * shortStride],
            CustomFloats = new float[outputVertices * floatStride],
            Rgba = hasRgba ? new byte[outputVertices * 4] : []
        };

        // Everything is copied before any move, so MoveVertex works only on the copies and the
        // source vertices keep their values.
        for (int vertex = 0; vertex < outputVertices; vertex++)
        {
            int sourceVertex = source[vertex];
            Array.Copy(xyz, sourceVertex * 3, extracted.Xyz, vertex * 3, 3);
            Array.Copy(uv, sourceVertex * 2, extracted.Uv, vertex * 2, 2);
            extracted.Flags[vertex] = flags[sourceVertex];
            if (intStride > 0) Array.Copy(streams.CustomInts, sourceVertex * intStride, extracted.CustomInts, vertex * intStride, intStride);
            if (shortStride > 0) Array.Copy(streams.CustomShorts, sourceVertex * shortStride, extracted.CustomShorts, vertex * shortStride, shortStride);
            if (floatStride > 0) Array.Copy(streams.CustomFloats, sourceVertex * floatStride, extracted.CustomFloats, vertex * floatStride, floatStride);
            if (hasRgba) Array.Copy(streams.Rgba, sourceVertex * 4, extracted.Rgba, vertex * 4, 4);
        }

        // Triangle k of the new index list belongs to face k, because both were built in the same
        // order over faces; done again keeps a shared copy from moving twice.
        bool[] done = new bool[outputVertices];
        int faceIndex = 0;
        foreach (Face face in faces)
        {
            for (int corner = 0; corner < 3; corner++)
            {
                int vertex = extracted.Indices[(faceIndex * 3) + corner];
                if (!done[vertex])
                {
                    done[vertex] = true;
                    MoveVertex(extracted.Xyz, extracted.Uv, vertex, vertex, in face);
                }
            }
            faceIndex++;
        }
        // Pointing all three corners at the first makes each original triangle zero-area, so it
        // draws nothing. Find skips such triangles, so a later call does not pick them up again.
        foreach (Face face in faces)
        {
            int first = indices[face.First];
            indices[face.First + 1] = first;
            indices[face.First + 2] = first;
        }
        // Every copied vertex is moved, so the copy count is the moved count.
        Interlocked.Add(ref moved, outputVertices);
        return extracted;
    }

    /// <summary>
    /// Custom counts are totals across the mesh: 40 ints over 10 vertices give a stride of 4. A
    /// zero count or zero vertices gives 0, which turns off the matching copy.
    /// </summary>
    private static int Stride(int count, int vertexCount) => vertexCount > 0 && count > 0 ? count / vertexCount : 0;

    /// <summary>
    /// The UV's offset from the triangle's UV window centre is scaled by UvScale and added to ToU
    /// and ToV, so the window lands centred on the block. A Scale of 1 leaves the position alone;
    /// otherwise the point moves away from the pivot by Scale, so with 1.8 a corner 0.2 above the
    /// pivot ends 0.36 above it.
    /// </summary>
    private static void MoveVertex(float[] xyz, float[] uv, int source, int target, in Face face)
    {
        uv[target * 2] = face.ToU + ((uv[source * 2] - face.FromU) * face.UvScale);
        uv[target * 2 + 1] = face.ToV + ((uv[source * 2 + 1] - face.FromV) * face.UvScale);
        if (face.Scale == 1f) return;
        xyz[target * 3] = face.PivotX + ((xyz[source * 3] - face.PivotX) * face.Scale);
        xyz[target * 3 + 1] = face.PivotY + ((xyz[source * 3 + 1] - face.PivotY) * face.Scale);
        xyz[target * 3 + 2] = face.PivotZ + ((xyz[source * 3 + 2] - face.PivotZ) * face.Scale);
    }

    private static List<Face> Find(float[] xyz, float[] uv, int[] flags, int[] indices, int vertexCount, int indexCount, Func<int, int, int, JonasLampKind> kindOf, float u0, float v0, float width, float height)
    {
        List<Face> faces = [];

        // A mesh with no glowing vertex at all returns before any triangle is examined.
        bool any = false;
        for (int vertex = 0; vertex < vertexCount && !any; vertex++) any = VertexFlags.GlowLevel(flags[vertex]) != 0;
        if (!any) return faces;

        // One texel's size in UV units: a width of 0.0625 gives about 0.00195.
        float texelWidth = width / SheetTexels;
        float texelHeight = height / SheetTexels;

        // A hundredth of a texel of margin in every direction against rounding in the atlas arithmetic.
        float epsilonU = texelWidth * 0.01f;
        float epsilonV = texelHeight * 0.01f;

        // The kind at each cell is asked once per cell, however many triangles it owns.
        Dictionary<(int X, int Y, int Z), JonasLampKind> cache = [];

        // Glowing triangles in a lamp's cell whose UVs are not all on the kind's wick block.
        List<(int FirstCorner, JonasLampKind Kind, (int X, int Y, int Z) Cell)> candidates = [];

        for (int first = 0; first + 2 < indexCount; first += 3)
        {
            int a = indices[first];
            int b = indices[first + 1];
            int c = indices[first + 2];
            // Casting to uint turns a negative index into one above vertexCount, so a single
            // compare per corner skips out-of-range triangles.
            if ((uint)a >= (uint)vertexCount || (uint)b >= (uint)vertexCount || (uint)c >= (uint)vertexCount) continue;
            // Triangles collapsed by Extract have all three corners equal and are ignored.
            if (a == b && b == c) continue;

            // Only triangles with a glowing corner count.
            if ((VertexFlags.GlowLevel(flags[a]) | VertexFlags.GlowLevel(flags[b]) | VertexFlags.GlowLevel(flags[c])) == 0) continue;

            (int X, int Y, int Z) cell = (Cell(xyz, a, b, c, 0), Cell(xyz, a, b, c, 1), Cell(xyz, a, b, c, 2));
            if (!cache.TryGetValue(cell, out JonasLampKind kind))
            {
                kind = kindOf(cell.X, cell.Y, cell.Z);
                cache[cell] = kind;
            }
            if (kind == JonasLampKind.None) continue;

            (int x, int y) wickTexel = FirstTexel(kind);
            // The kind's block spans texels wickTexel.x to wickTexel.x + 4, widened by the margin;
            // for Gas that is u0 + 4·texelWidth to u0 + 8·texelWidth.
            float lowU = u0 + texelWidth * wickTexel.x - epsilonU, highU = u0 + texelWidth * (wickTexel.x + Texels) + epsilonU;
            float lowV = v0 + texelHeight * wickTexel.y - epsilonV, highV = v0 + texelHeight * (wickTexel.y + Texels) + epsilonV;

            bool inBlock(int corner) => uv[corner * 2] >= lowU && uv[corner * 2] <= highU
                && uv[corner * 2 + 1] >= lowV && uv[corner * 2 + 1] <= highV;
            // A triangle already wholly on its block is left alone, which also keeps a second pass
            // from moving it again.
            if (!(inBlock(a) && inBlock(b) && inBlock(c))) candidates.Add((first, kind, cell));
        }

        // For each gas cell, the bounds of all its candidate corners together, so every flame
        // triangle in that cell shares one pivot. No top height is kept because the pivot sits at
        // the base.
        Dictionary<(int X, int Y, int Z), (float MinX, float MinY, float MinZ, float MaxX, float MaxZ)> gasBoxes = [];
        foreach (var candidate in candidates)
        {
            if (candidate.Kind != JonasLampKind.Gas) continue;
            var box = gasBoxes.TryGetValue(candidate.Cell, out var value)
                ? value
                : (MinX: float.MaxValue, MinY: float.MaxValue, MinZ: float.MaxValue, MaxX: float.MinValue, MaxZ: float.MinValue);
            for (int corner = 0; corner < 3; corner++)
            {
                int vertex = indices[candidate.FirstCorner + corner];
                box = (Math.Min(box.MinX, xyz[vertex * 3]), Math.Min(box.MinY, xyz[vertex * 3 + 1]), Math.Min(box.MinZ, xyz[vertex * 3 + 2]), Math.Max(box.MaxX, xyz[vertex * 3]), Math.Max(box.MaxZ, xyz[vertex * 3 + 2]));
            }
            gasBoxes[candidate.Cell] = box;
        }

        // The target window is three texels, one less than the block.
        float uSpan = texelWidth * 3;
        float vSpan = texelHeight * 3;
        foreach (var candidate in candidates)
        {
            int a = indices[candidate.FirstCorner];
            int b = indices[candidate.FirstCorner + 1];
            int c = indices[candidate.FirstCorner + 2];
            float lowU = Math.Min(uv[a * 2], Math.Min(uv[b * 2], uv[c * 2]));
            float highU = Math.Max(uv[a * 2], Math.Max(uv[b * 2], uv[c * 2]));
            float lowV = Math.Min(uv[a * 2 + 1], Math.Min(uv[b * 2 + 1], uv[c * 2 + 1]));
            float highV = Math.Max(uv[a * 2 + 1], Math.Max(uv[b * 2 + 1], uv[c * 2 + 1]));

            // One scale for both axes, so the triangle's UV window keeps its proportions while it is
            // shrunk to fit within three texels.
            float uvScale = 1f;
            // For example, a window six texels wide and two high gives 3/6 = 0.5 from U while V
            // needs no shrink, so it ends 3 by 1 texels. A window already within three texels
            // keeps scale 1.
            if (highU - lowU > uSpan) uvScale = uSpan / (highU - lowU);
            if (highV - lowV > vSpan) uvScale = Math.Min(uvScale, vSpan / (highV - lowV));

            (int x, int y) first = FirstTexel(candidate.Kind);
            // Two texels into the four-texel block is its centre, where the UV window's centre is
            // placed.
            float toU = u0 + (texelWidth * (first.x + 2));
            float toV = v0 + (texelHeight * (first.y + 2));
            // Non-gas faces keep Scale 1 and a zero pivot, so MoveVertex changes only their UVs.
            Face face = new(candidate.FirstCorner, 0.5f * (lowU + highU), 0.5f * (lowV + highV), toU, toV, uvScale, 0f, 0f, 0f, 1f);
            if (candidate.Kind == JonasLampKind.Gas && gasBoxes.TryGetValue(candidate.Cell, out var gasBox))
            {
                // The pivot is the bottom centre of the cell's flame bounds: mid X and Z, lowest
                // Y, so flames grow upward and outward from their base.
                face = face with
                {
                    PivotX = 0.5f * (gasBox.MinX + gasBox.MaxX),
                    PivotY = gasBox.MinY,
                    PivotZ = 0.5f * (gasBox.MinZ + gasBox.MaxZ),
                    Scale = GasFlameScale,
                };
            }
            faces.Add(face);
        }

        return faces;
    }

    /// <summary>
    /// The block a triangle's centroid lies in, on one axis.
    /// </summary>
    private static int Cell(float[] xyz, int a, int b, int c, int axis)
    {
        // Flooring the mean of the three corners picks the cell, so a centroid at -0.3 lies in
        // cell -1, not 0.
        float mean = (xyz[a * 3 + axis] + xyz[b * 3 + axis] + xyz[c * 3 + axis]) / 3f;
        return (int)MathF.Floor(mean);
    }

    /// <summary>
    /// First is the index-buffer position of the triangle's first corner; FromU and FromV are the
    /// centre of its UV window.
    /// </summary>
    private readonly record struct Face(int First, float FromU, float FromV, float ToU, float ToV, float UvScale, float PivotX, float PivotY, float PivotZ, float Scale);
}
