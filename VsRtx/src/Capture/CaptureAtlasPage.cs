/*
 * Plain data holders that CaptureFormat writes and reads: atlas pages, atlas entry rectangles,
 * colour-map placements, the camera, and the SceneCapture root that gathers them. SceneCapture's
 * collections are get-only and start empty, so Read fills them with Add and callers never meet a
 * null list. ShineClassBySubId is neither written nor read, so it is always empty after a round
 * trip.
 */
using System.Collections.Generic;

namespace VsRtx.Capture;

/// <summary>A full RGBA8 block atlas page. <c>Rgba</c> is <c>Width * Height * 4</c> bytes.</summary>
public sealed class CaptureAtlasPage
{
    public int Width { get; set; }
    public int Height { get; set; }
    /// <summary>
    /// A 256 × 256 page needs 262,144 bytes here. The array is written with its own length, and
    /// Read does not compare that length against Width and Height.
    /// </summary>
    public byte[] Rgba { get; set; } = System.Array.Empty<byte>();
}

/// <summary>The renderer's view of one atlas rectangle, atlas space.</summary>
public sealed class CaptureAtlasEntry
{
    /// <summary>
    /// BlendedLayer's sets hold values of this; BlendedLayer.SubIds never includes 0.
    /// </summary>
    public int SubId { get; set; }
    public int AtlasNumber { get; set; }
    public float X1 { get; set; }
    public float Y1 { get; set; }
    public float X2 { get; set; }
    public float Y2 { get; set; }
    /// <summary>
    /// SubIdsByLocation matches its prefixes against this with an ordinal comparison.
    /// </summary>
    public string Location { get; set; } = "";
}

/// <summary>Where a colour map sits in the atlas.</summary>
public sealed class CaptureColourMap
{
    public int AtlasNumber { get; set; }
    public float X { get; set; }
    public float Y { get; set; }
    public float Width { get; set; }
    public float Height { get; set; }
    /// <summary>
    /// Although it is declared last, Code is written and read before the numeric fields.
    /// </summary>
    public string Code { get; set; } = "";
}

/// <summary>The eye: position in doubles, yaw and pitch in floats.</summary>
public sealed class CaptureCamera
{
    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }
    public float Yaw { get; set; }
    public float Pitch { get; set; }
}

/// <summary>Everything one renderer image needs and nothing it does not.</summary>
public sealed class SceneCapture
{
    /// <summary>
    /// This is written as ToUniversalTime ticks and read back with Kind set to Utc.
    /// </summary>
    public System.DateTime CreatedUtc { get; set; }
    public string GameVersion { get; set; } = "";
    public CaptureCamera Camera { get; set; } = new();
    public float SunX { get; set; }
    public float SunY { get; set; }
    public float SunZ { get; set; }

    /// <summary>The relative season.</summary>
    public float SeasonRel { get; set; }

    /// <summary>The season's temperature.</summary>
    public float SeasonTemperature { get; set; }

    /// <summary>The sea level.</summary>
    public float SeaLevel { get; set; }

    /// <summary>The game's block texture size.</summary>
    public float BlockTextureSizeX { get; set; }

    public float BlockTextureSizeY { get; set; }
    public List<CaptureColourMap> ColourMaps { get; } = new();
    public List<CaptureAtlasPage> AtlasPages { get; } = new();
    public List<CaptureAtlasEntry> AtlasEntries { get; } = new();
    public List<CaptureRegion> Regions { get; } = new();

    /// <summary>
    /// The sub-ids of terrain that belongs to the alpha layer; see <see cref="BlendedLayer.SubIds"/>.
    /// </summary>
    public HashSet<int> BlendedLayerSubIds { get; } = new();

    /// <summary>
    /// A shine class for each atlas sub-id that has one. Not written to the capture.
    /// </summary>
    public Dictionary<int, ShineClass> ShineClassBySubId { get; } = new();
}
