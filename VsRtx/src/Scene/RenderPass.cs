/*
 * The renderer's own passes, numbered on from the game's chunk passes (EnumChunkRenderPass, 0 to
 * 6), in the same int a mesh's RenderPass holds. FirepitFlame.LightOnlyPass (9) is another.
 */
namespace VsRtx.Scene;

/// <summary>Render passes the traced view adds to the game's.</summary>
internal enum RenderPass
{
    /// <summary>Glowing translucent geometry of the add-on's own making, such as the firepits' flames.</summary>
    TranslucentCustom = 7,
}
