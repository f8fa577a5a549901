/*
 * The flags with which the add-on steers the game's own world drawing. The add-on writes them on
 * the render thread; the patched sites and RtxPlatformSites read them there. Skip, Silent and
 * SkipChunkUploads are fields because the sites load them with ldsfld.
 */
using System;
using Vintagestory.API.Client;

namespace VsRtx.Engine;

/// <summary>
/// Whether and how the game draws its world while the add-on draws it instead. All start false
/// or null, which leaves the game drawing as it always did.
/// </summary>
public static class RtxWorldDraws
{
    /// <summary>The game's world draws are skipped: terrain, entities, shadows, post-processing.</summary>
    public static bool Skip;

    /// <summary>Draws are recorded to <see cref="RtxRecorder.Sink"/> instead of made; set around one renderer.</summary>
    public static bool Silent;

    /// <summary>With <see cref="Skip"/>, tesselated chunks are recycled instead of uploaded to the pools.</summary>
    public static bool SkipChunkUploads;

    /// <summary>Set once chunk uploads were bypassed, so the pools miss meshes until all is redrawn.</summary>
    public static bool ChunkUploadsSkipped;

    /// <summary>Empties the terrain pools; returns how many chunks were rendering. Null until the renderer exists.</summary>
    public static Func<long>? DropTerrainPools;

    /// <summary>Entities nearer the player than this, in blocks, stay live while <see cref="Skip"/> holds.</summary>
    public static float EntityRadius;

    /// <summary>Decides per renderer and world stage whether it runs, runs silent or is left out while <see cref="Skip"/> holds.</summary>
    public static Func<IRenderer, string, EnumRenderStage, RtxRendererMode>? RendererMode;

    /// <summary>Frames are measured without the GL work a shown frame needs.</summary>
    public static bool MeasureWithoutGl;

    /// <summary>The game window is covered, so a flush stands in for its swap.</summary>
    public static bool CoveredWindow;

    /// <summary>True while the GUI stage should be held back a frame.</summary>
    public static Func<bool>? HoldGui;

    /// <summary>Frame buffers and shadow maps nobody samples are made 16x16.</summary>
    public static bool SmallFrameBuffers;
}
