/*
 * Splits a lantern's quad mesh face by face into glass and non-glass index lists and passes each
 * to LanternGlass. The glass faces go to its glass pass, and the others go to its flame pass when
 * a candle rectangle is given. A face counts as glass when allGlass is set or all four of its UVs
 * fall inside the glass rectangle.
 */
using Vintagestory.API.Common;
using VsRtx.Capture;

namespace VsRtx.Scene;

/// <summary>
/// Lantern meshes split into glass faces and the rest, handed to <see cref="VsRtx.Capture.LanternGlass"/>: the glass faces
/// get its glass treatment, and the other faces its flame treatment where a candle texture is given.
/// </summary>
internal static class SwungLanterns
{
    private const int VerticesPerFace = 4;
    private const int IndicesPerFace = 6;

    /// <summary>
    /// Marks each face of a quad mesh as glass or not and applies the glass and flame treatment. Returns the per-face glass
    /// marks, or <c>null</c> where the mesh is not made of whole quads or the arrays are too short.
    /// </summary>
    /// <param name="glass">The atlas rectangle of the glass texture: a face lying wholly on it counts as glass.</param>
    public static bool[]? Apply(
        float[] xyz, float[] uv, int[] flags, int[] indices, int vertexCount, int indexCount, bool allGlass,
        (float U1, float V1, float U2, float V2)? glass, (float U1, float V1, float U2, float V2)? candle, out int flameVertices)
    {
        flameVertices = 0;
        var faces = vertexCount / VerticesPerFace;
        // Requires whole quads with six indices each, and arrays long enough for every vertex and
        // index; for example, 24 vertices need exactly 36 indices.
        if (faces == 0 || vertexCount % VerticesPerFace != 0 || indexCount != faces * IndicesPerFace
            || xyz.Length < vertexCount * 3 || uv.Length < vertexCount * 2 || flags.Length < vertexCount || indices.Length < indexCount) return null;

        var glassFaces = new bool[faces];
        var glassIndices = new List<int>();
        var otherIndices = new List<int>();
        for (var face = 0; face < faces; ++face)
        {
            glassFaces[face] = allGlass || (glass is { } glassRect && OnTexture(uv, face, glassRect));
            var target = glassFaces[face] ? glassIndices : otherIndices;
            // Indices keep their original values, so both lists still address the full vertex
            // arrays, which pass through unchanged.
            for (var index = 0; index < IndicesPerFace; ++index) target.Add(indices[face * IndicesPerFace + index]);
        }

        var glassArray = glassIndices.ToArray();
        // The glass pass runs even when no face is glass, receiving an empty index list.
        LanternGlass.Apply(xyz, flags, glassArray, vertexCount, glassArray.Length, (_, _, _) => true);
        if (candle is { } candleRect && otherIndices.Count > 0)
        {
            var otherArray = otherIndices.ToArray();
            // flameVertices stays 0 unless this flame pass runs, and then holds its return value.
            flameVertices = LanternGlass.ApplyFlame(xyz, uv, flags, otherArray, vertexCount, otherArray.Length, (_, _, _) => true, candleRect.U1, candleRect.V1, candleRect.U2, candleRect.V2, 3.5f);
        }
        return glassFaces;
    }

    private static bool OnTexture(float[] uv, int face, (float U1, float V1, float U2, float V2) texture)
    {
        // The tolerance is one thousandth of the rectangle's width and height on each side; a
        // single vertex outside it rejects the face.
        var uSlack = (texture.U2 - texture.U1) * 1e-3f;
        var vSlack = (texture.V2 - texture.V1) * 1e-3f;
        for (var vertex = face * VerticesPerFace; vertex < (face + 1) * VerticesPerFace; ++vertex)
        {
            var u = uv[vertex * 2];
            var v = uv[vertex * 2 + 1];
            if (u < texture.U1 - uSlack || u > texture.U2 + uSlack || v < texture.V1 - vSlack || v > texture.V2 + vSlack) return false;
        }
        return true;
    }
}
