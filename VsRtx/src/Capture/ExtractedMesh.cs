/*
 * Holds the mesh Extract builds: its own vertex arrays, with indices counted from zero into them,
 * so it can be drawn apart from the source mesh.
 */
namespace VsRtx.Capture;

/// <summary>
/// The triangles split out of a mesh by <see cref="JonasLampLight.Extract"/>, with vertices of their own.
/// </summary>
public sealed class ExtractedMesh
{
    public int VertexCount { get; init; }
    public float[] Xyz { get; init; } = [];
    public float[] Uv { get; init; } = [];
    public int[] Flags { get; init; } = [];
    public int[] Indices { get; init; } = [];
    /// <summary>
    /// Custom streams keep the source's per-vertex stride; a stream with stride 0 stays empty.
    /// </summary>
    public int[] CustomInts { get; init; } = [];
    public short[] CustomShorts { get; init; } = [];
    public float[] CustomFloats { get; init; } = [];

    /// <summary>Per-vertex tint; empty when the source mesh has none.</summary>
    public byte[] Rgba { get; init; } = [];
}
