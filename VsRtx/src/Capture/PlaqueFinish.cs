/*
 * Moves the texture coordinates of triangles from one atlas window to another, chosen per grid
 * cell, either in place or by lifting the affected faces into a mesh of their own. Find is the
 * shared first step: it walks the triangles and asks moveOf once per grid cell, taken from each
 * triangle's centroid. It keeps the triangles whose move targets the given page and whose three
 * vertices lie on the move's source window. Apply then rewrites those vertices in the given
 * arrays, while Extract copies them with all their streams into a new mesh, rewrites the copy and
 * collapses the originals. Both add to a counter shared by all callers, and AnyFaceOnSheet
 * reports, without changing anything, whether a move's window holds any face.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace VsRtx.Capture;

/// <summary>
/// Moves faces' atlas texture coordinates from a source window onto a destination window.
/// </summary>
/// <remarks>
/// Each grid cell may name a <see cref="Move"/>. A triangle in that cell is moved
/// when the move is filed against the mesh's page and all three of its vertices
/// stand on the move's source window. The move is an affine map of the source
/// window onto the destination window; a vertex shared by several claimed
/// triangles is moved once.
/// </remarks>
public static class PlaqueFinish
{
    /// <summary>
    /// How far, as a fraction of the window's size, an atlas coordinate may sit
    /// beyond a source window and still count as on it.
    /// </summary>
    private const float SheetSlack = 0.01f;

    /// <summary>
    /// Shared by every caller on every thread, so it is changed only through Interlocked.Add and
    /// read through Interlocked.Read, and it only grows.
    /// </summary>
    private static long moved;

    /// <summary>Vertices moved so far, by <see cref="Apply"/> and <see cref="Extract"/> together.</summary>
    public static long Moved => Interlocked.Read(ref moved);

    /// <summary>
    /// Moves the texture coordinates of every vertex a cell's move claims.
    /// </summary>
    /// <param name="xyz">Vertex positions, three floats per vertex.</param>
    /// <param name="uv">Atlas texture coordinates, two floats per vertex, repositioned in place.</param>
    /// <param name="indices">Triangle indices.</param>
    /// <param name="vertexCount">Vertex count.</param>
    /// <param name="indexCount">Index count.</param>
    /// <param name="moveOf">
    /// The move of a grid cell, or <c>null</c>. Must be deterministic for a position.
    /// </param>
    /// <param name="page">
    /// The page the mesh is drawn from. A move filed against another page is not
    /// applied to this one.
    /// </param>
    /// <returns>The vertices moved.</returns>
    public static int Apply(
        float[] xyz,
        float[] uv,
        int[] indices,
        int vertexCount,
        int indexCount,
        Func<int, int, int, Move?> moveOf,
        int page)
    {
        ArgumentNullException.ThrowIfNull(xyz);
        ArgumentNullException.ThrowIfNull(uv);
        ArgumentNullException.ThrowIfNull(indices);
        ArgumentNullException.ThrowIfNull(moveOf);

        // Find reads every triangle's original coordinates before any is rewritten, so a rewritten
        // shared vertex cannot change which later triangles are claimed.
        var claimed = Find(xyz, uv, indices, vertexCount, indexCount, moveOf, page);

        // This local array shadows the static counter, which is reached below through the class
        // name. Each vertex is rewritten once, with the move of the first claimed triangle that
        // uses it, because a second pass of the map would move it again from its new position.
        var moved = new bool[vertexCount];
        var result = 0;
        foreach (var (start, applying) in claimed)
        {
            for (var i = 0; i < 3; i++)
            {
                var v = indices[start + i];
                if (moved[v])
                    continue;
                moved[v] = true;
                MoveUv(uv, v, applying);
                result++;
            }
        }

        _ = Interlocked.Add(ref PlaqueFinish.moved, result);
        return result;
    }

    /// <summary>
    /// Lifts every claimed face out of the mesh into a mesh of its own.
    /// </summary>
    /// <remarks>
    /// The claimed faces are copied, with all their vertex streams, into a new mesh
    /// whose texture coordinates are moved; in the source mesh each claimed
    /// triangle is collapsed onto its first vertex.
    /// </remarks>
    /// <returns>The claimed faces as a new mesh, or <c>null</c> if there are none.</returns>
    public static ExtractedMesh? Extract(
        float[] xyz,
        float[] uv,
        int[] flags,
        int[] indices,
        int vertexCount,
        int indexCount,
        VertexStreams streams,
        Func<int, int, int, Move?> moveOf,
        int toPage)
    {
        ArgumentNullException.ThrowIfNull(xyz);
        ArgumentNullException.ThrowIfNull(uv);
        ArgumentNullException.ThrowIfNull(flags);
        ArgumentNullException.ThrowIfNull(indices);
        ArgumentNullException.ThrowIfNull(moveOf);

        // toPage plays the part that page plays in Apply: only moves filed against it are lifted
        // out.
        var claimed = Find(xyz, uv, indices, vertexCount, indexCount, moveOf, toPage);
        if (claimed.Count == 0)
            return null;

        // Each custom stream's total length is divided by vertexCount to give its per-vertex
        // width, so 24 ints over 8 vertices give 3 per vertex; a zero length gives width zero, and
        // that stream's copy is skipped.
        var intStride = Stride(streams.CustomIntCount, vertexCount);
        var shortStride = Stride(streams.CustomShortCount, vertexCount);
        var floatStride = Stride(streams.CustomFloatCount, vertexCount);
        // Colour is copied only when the source holds four bytes for every vertex; otherwise the
        // new mesh gets an empty colour array.
        var haveColour = streams.Rgba is not null && streams.Rgba.Length >= vertexCount * 4;

        // newIndexOf maps a source vertex to its index in the new mesh, with -1 meaning not yet
        // copied, so a shared vertex is copied once and stays shared: claimed triangles (4,5,6)
        // and (6,5,9) give sourceVertices 4,5,6,9 and newIndices 0,1,2,2,1,3.
        var newIndexOf = new int[vertexCount];
        Array.Fill(newIndexOf, -1);
        var sourceVertices = new List<int>();
        var remappedMoves = new List<Move>();
        var newIndices = new List<int>();
        foreach (var (start, applying) in claimed)
        {
            for (var i = 0; i < 3; i++)
            {
                var v = indices[start + i];
                if (newIndexOf[v] < 0)
                {
                    newIndexOf[v] = sourceVertices.Count;
                    sourceVertices.Add(v);
                    // A shared vertex keeps the move of the first claimed triangle that reached
                    // it, as in Apply.
                    remappedMoves.Add(applying);
                }
                newIndices.Add(newIndexOf[v]);
            }
        }

        var count = sourceVertices.Count;
        var mesh = new ExtractedMesh
        {
            VertexCount = count,
            Xyz = new float[count * 3],
            Uv = new float[count * 2],
            Flags = new int[count],
            Indices = newIndices.ToArray(),
            CustomInts = new int[count * intStride],
            CustomShorts = new short[count * shortStride],
            CustomFloats = new float[count * floatStride],
            Rgba = haveColour ? new byte[count * 4] : [],
        };

        for (var j = 0; j < count; j++)
        {
            var v = sourceVertices[j];
            Array.Copy(xyz, v * 3, mesh.Xyz, j * 3, 3);
            Array.Copy(uv, v * 2, mesh.Uv, j * 2, 2);
            mesh.Flags[j] = flags[v];
            if (intStride > 0)
                Array.Copy(streams.CustomInts, v * intStride, mesh.CustomInts, j * intStride, intStride);
            if (shortStride > 0)
                Array.Copy(streams.CustomShorts, v * shortStride, mesh.CustomShorts, j * shortStride, shortStride);
            if (floatStride > 0)
                Array.Copy(streams.CustomFloats, v * floatStride, mesh.CustomFloats, j * floatStride, floatStride);
            if (haveColour)
                Array.Copy(streams.Rgba!, v * 4, mesh.Rgba, j * 4, 4);

            // Only the copy's coordinates are rewritten, and Extract never writes to the source uv
            // array.
            MoveUv(mesh.Uv, j, remappedMoves[j]);
        }

        // Repeating the first index makes each claimed triangle zero-area in the source mesh while
        // vertexCount and indexCount stay as they were; Find passes over such triangles, so a
        // later Apply or Extract on the same mesh does not claim them again.
        foreach (var (start, _) in claimed)
        {
            var first = indices[start];
            indices[start + 1] = first;
            indices[start + 2] = first;
        }

        // The counter grows by the number of distinct vertices copied, the same quantity Apply
        // counts.
        _ = Interlocked.Add(ref moved, count);
        return mesh;
    }

    /// <summary>
    /// Whether a move's source window holds any face at all.
    /// </summary>
    /// <remarks>
    /// A face counts when all three of its vertices stand on the source window,
    /// give or take <see cref="SheetSlack"/>. A move with an empty source window
    /// holds none.
    /// </remarks>
    public static bool AnyFaceOnSheet(
        float[] uv,
        int[] indices,
        int vertexCount,
        int indexCount,
        in Move move)
    {
        // The tests are written as negated greater-than so that a NaN width or height is rejected
        // along with zero and negative ones.
        if (!(move.FromWidth > 0f) || !(move.FromHeight > 0f))
            return false;

        // A source window at u 0.25 with width 0.125 accepts u from 0.24875 to 0.37625.
        var slackU = move.FromWidth * SheetSlack;
        var slackV = move.FromHeight * SheetSlack;
        var u0 = move.FromU - slackU;
        var u1 = move.FromU + move.FromWidth + slackU;
        var v0 = move.FromV - slackV;
        var v1 = move.FromV + move.FromHeight + slackV;

        bool OnSheet(int v)
            => uv[v * 2] >= u0 && uv[v * 2] <= u1 && uv[v * 2 + 1] >= v0 && uv[v * 2 + 1] <= v1;

        // Both counts are clamped to the arrays' real lengths, so an index past the end of uv or
        // of indices is skipped, not read.
        var count = Math.Min(vertexCount, uv.Length / 2);
        var length = Math.Min(indexCount, indices.Length);
        for (var i = 0; i + 2 < length; i += 3)
        {
            var a = indices[i];
            var b = indices[i + 1];
            var c = indices[i + 2];
            if ((uint)a >= (uint)count || (uint)b >= (uint)count || (uint)c >= (uint)count)
                continue;
            // Returns at the first face wholly on the window; unlike Find, this test ignores grid
            // cells and pages.
            if (OnSheet(a) && OnSheet(b) && OnSheet(c))
                return true;
        }

        return false;
    }

    /// <summary>The per-vertex stride of a stream, or zero.</summary>
    private static int Stride(int count, int vertexCount) => (vertexCount > 0 && count > 0)
        ? count / vertexCount
        : 0;

    /// <summary>
    /// One move: an affine map of texture coordinates from a source window onto a
    /// destination window on a given page.
    /// </summary>
    /// <param name="FromU">The source window's left edge, in atlas UV.</param>
    /// <param name="FromV">The source window's top edge, in atlas UV.</param>
    /// <param name="FromWidth">The source window's width, in atlas UV.</param>
    /// <param name="FromHeight">The source window's height, in atlas UV.</param>
    /// <param name="ToU">The destination left edge, in atlas UV.</param>
    /// <param name="ToV">The destination top edge, in atlas UV.</param>
    /// <param name="ToWidth">The destination width, in atlas UV.</param>
    /// <param name="ToHeight">The destination height, in atlas UV.</param>
    /// <param name="ToPage">The destination atlas page.</param>
    public readonly record struct Move(
        float FromU,
        float FromV,
        float FromWidth,
        float FromHeight,
        float ToU,
        float ToV,
        float ToWidth,
        float ToHeight,
        int ToPage);

    /// <summary>
    /// The triangles a page's moves claim, each with its move, in the order the
    /// triangles appear.
    /// </summary>
    private static List<(int Start, Move Applying)> Find(
        float[] xyz,
        float[] uv,
        int[] indices,
        int vertexCount,
        int indexCount,
        Func<int, int, int, Move?> moveOf,
        int page)
    {
        var result = new List<(int, Move)>();

        // The predicate runs once per grid cell, as it does for the oil lamp flame.
        var found = new Dictionary<(int, int, int), Move?>();
        for (var i = 0; i + 2 < indexCount; i += 3)
        {
            var a = indices[i];
            var b = indices[i + 1];
            var c = indices[i + 2];
            if ((uint)a >= (uint)vertexCount || (uint)b >= (uint)vertexCount || (uint)c >= (uint)vertexCount)
                continue;
            // A triangle with three equal indices is one Extract has already collapsed.
            if (a == b && b == c)
                continue;

            var cell = (Cell(xyz, a, b, c, 0), Cell(xyz, a, b, c, 1), Cell(xyz, a, b, c, 2));
            // A cached null skips every later triangle in that cell without calling moveOf again.
            if (!found.TryGetValue(cell, out var move))
            {
                move = moveOf(cell.Item1, cell.Item2, cell.Item3);
                found[cell] = move;
            }
            if (move is not { } moveData)
                continue;

            // A triangle is claimed only when the move is filed against this page
            // and all three of its vertices stand on the move's source window.
            bool OnSheet(int v)
                => uv[v * 2] >= moveData.FromU - moveData.FromWidth * SheetSlack
                   && uv[v * 2] <= moveData.FromU + moveData.FromWidth + moveData.FromWidth * SheetSlack
                   && uv[v * 2 + 1] >= moveData.FromV - moveData.FromHeight * SheetSlack
                   && uv[v * 2 + 1] <= moveData.FromV + moveData.FromHeight + moveData.FromHeight * SheetSlack;

            // The page and size tests run after the cell lookup, so moveOf is still called for
            // cells whose moves target another page; a zero or NaN source size is turned away
            // here, before MoveUv would divide by it.
            if (moveData.ToPage != page)
                continue;
            if (!(moveData.FromWidth > 0f) || !(moveData.FromHeight > 0f))
                continue;
            if (!OnSheet(a) || !OnSheet(b) || !OnSheet(c))
                continue;

            result.Add((i, moveData));
        }

        return result;
    }

    /// <summary>The grid cell a triangle stands in, along one axis.</summary>
    /// <remarks>
    /// The <b>centroid</b>, for the oil lamp's reason: a face lying on a cell's
    /// boundary has corners that fall in the neighbouring cell, while its centroid
    /// lies inside the face.
    /// </remarks>
    private static int Cell(float[] xyz, int a, int b, int c, int axis)
        => (int)MathF.Floor((xyz[a * 3 + axis] + xyz[b * 3 + axis] + xyz[c * 3 + axis]) / 3f);

    /// <summary>Moves a vertex's atlas coordinates from its source window onto its destination window.</summary>
    /// <remarks>
    /// Affine, scaled by the ratio of the two windows' dimensions.
    /// </remarks>
    private static void MoveUv(float[] uv, int vertex, in Move applying)
    {
        // Source u 0.5, width 0.1 onto destination u 0.2, width 0.05: u 0.55 becomes 0.2 + (0.55 −
        // 0.5) × 0.5 = 0.225, so a vertex keeps its fractional place within the window.
        uv[vertex * 2] = applying.ToU + (uv[vertex * 2] - applying.FromU) * (applying.ToWidth / applying.FromWidth);
        uv[vertex * 2 + 1] = applying.ToV + (uv[vertex * 2 + 1] - applying.FromV) * (applying.ToHeight / applying.FromHeight);
    }
}
