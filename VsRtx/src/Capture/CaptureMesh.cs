/*
 * Holds one mesh as parallel per-vertex columns plus an index list. Every array defaults to empty,
 * so WriteArray always has an array to write even for a mesh that sets nothing.
 */
namespace VsRtx.Capture;

/// <summary>One mesh as the renderer stores it, semantics preserved.</summary>
public sealed class CaptureMesh
{
    /// <summary>The render pass this mesh is drawn in.</summary>
    public int RenderPass { get; set; }
    public int AtlasNumber { get; set; }
    /// <summary>
    /// This is written as a single byte.
    /// </summary>
    public LodBucket Lod { get; set; }
    /// <summary>
    /// This sets the column sizes. For example, 4 vertices give 12 Xyz floats, 8 Uv floats, 16 Rgba
    /// bytes and, when present, 4 Frost bytes.
    /// </summary>
    public int VertexCount { get; set; }

    /// <summary>Three floats per vertex, region local.</summary>
    public float[] Xyz { get; set; } = System.Array.Empty<float>();

    /// <summary>Two floats per vertex in the atlas's own space, as the game stores them.</summary>
    public float[] Uv { get; set; } = System.Array.Empty<float>();

    /// <summary>Four bytes per vertex, as the game stores them.</summary>
    public byte[] Rgba { get; set; } = System.Array.Empty<byte>();

    /// <summary>
    /// One byte per vertex, the frost weight the game writes in <c>CustomBytes[0]</c>. Empty where
    /// the mesh sets none.
    /// </summary>
    /// <remarks>
    /// Versions 1 and 2 of the format do not have this column; their meshes read as unfrosted,
    /// which is what the empty column means.
    /// </remarks>
    public byte[] Frost { get; set; } = System.Array.Empty<byte>();
    public int[] Flags { get; set; } = System.Array.Empty<int>();
    public int[] CustomInts { get; set; } = System.Array.Empty<int>();
    public float[] CustomFloats { get; set; } = System.Array.Empty<float>();

    public short[] CustomShorts { get; set; } = System.Array.Empty<short>();

    /// <summary>
    /// Summarise counts Indices.Length / 3 of these as triangles.
    /// </summary>
    public int[] Indices { get; set; } = System.Array.Empty<int>();
}
