/*
 * Holds the per-part pictures of a block's composite and the merged byte maps it contributes; both
 * are plain init-only data with no behaviour of their own.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Numerics;
using System.Text.RegularExpressions;

namespace VsRtx.Capture;

/// <summary>One part of a block's composite picture.</summary>
public sealed class CompositePartMaps
{
    /// <summary>
    /// null! only silences the nullable warning, and nothing checks that a creator sets Normal and
    /// Surface.
    /// </summary>
    public RgbaImage Normal { get; init; } = null!;
    public RgbaImage Surface { get; init; } = null!;
    /// <summary>Plants and grass carry their colour here; blocks read it from the block map.</summary>
    public RgbaImage? Colour { get; init; }
    /// <summary>Whether the item itself named the colour.</summary>
    public bool ColourIsOverride { get; init; }
    public bool MetalFallback { get; init; }
}

/// <summary>Everything a block's composite picture contributes where no game texture names it.</summary>
public sealed class CompositeMaps
{
    public required byte[] Normal { get; init; }
    public required byte[] Surface { get; init; }
    /// <summary>Null when the composite names none.</summary>
    public byte[]? Colour { get; init; }

    public bool Authored { get; init; }
    /// <summary>Parts naming a picture that exists in neither pack.</summary>
    public int OverlaysWithoutImage { get; init; }
}
