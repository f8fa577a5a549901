/*
 * Pairs a chunk's world origin, size and edge flag with its meshes. CaptureFormat writes the
 * fields, then each mesh in list order.
 */
using System.Collections.Generic;

namespace VsRtx.Capture;

/// <summary>One loaded chunk column's renderer chunk, with where it sits in the world.</summary>
public sealed class CaptureRegion
{
    /// <summary>The chunk's origin block, in world coordinates.</summary>
    public int OriginX { get; set; }
    public int OriginY { get; set; }
    public int OriginZ { get; set; }

    /// <summary>Side length in voxels.</summary>
    public int Dimension { get; set; }

    /// <summary>True when this is an edge chunk.</summary>
    public bool Edge { get; set; }

    /// <summary>
    /// This list has no setter; Read fills it with Add.
    /// </summary>
    public List<CaptureMesh> Meshes { get; } = new();
}
