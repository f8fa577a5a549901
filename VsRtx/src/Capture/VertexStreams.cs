namespace VsRtx.Capture;

/// <summary>
/// A mesh's optional custom-attribute streams with their counts, and its vertex tint.
/// </summary>
public readonly record struct VertexStreams(
    int[] CustomInts, int CustomIntCount,
    short[] CustomShorts, int CustomShortCount,
    float[] CustomFloats, int CustomFloatCount,
    byte[] Rgba);
