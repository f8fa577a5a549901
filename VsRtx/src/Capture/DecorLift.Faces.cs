/*
 * The part of DecorLift that tells whether two lifted candidates are halves of one face.
 */
namespace VsRtx.Capture;

public static partial class DecorLift
{
    /// <summary>
    /// True when two candidates lie in one mesh on one plane, facing one way with one bias, and share
    /// an edge, as the two triangles of a quad do; such a pair is lifted together or not at all.
    /// </summary>
    private static bool SameFace(ReadOnlySpan<RegionMesh> meshes, in PlaneTriangle a, in PlaneTriangle b)
    {
        if (a.Mesh != b.Mesh || a.Direction != b.Direction || a.Plane != b.Plane || a.Bias != b.Bias) return false;
        var indices = meshes[a.Mesh].Indices;
        int shared = 0;
        for (int i = 0; i < 3; i++)
            for (int k = 0; k < 3; k++)
                if (indices[a.First + i] == indices[b.First + k]) { shared++; break; }
        return shared >= 2;
    }
}
