/*
 * Tells a draw into a framebuffer of a renderer's own (a minimap, a preview, a mod's own pass)
 * from one into the screen or the game's own framebuffers. Only the latter end up in the picture
 * the traced view replaces, so the recorder counts the former but never traces them.
 */
using Vintagestory.API.Client;

namespace VsRtx.Scene;

/// <summary>Whether a draw goes into an offscreen pass of its own.</summary>
internal static class OffscreenPass
{
    /// <summary>
    /// True when a framebuffer is bound that is none of the game's: the default framebuffer (null)
    /// and the game's own list make the frame.
    /// </summary>
    public static bool Is(FrameBufferRef? current, IReadOnlyList<FrameBufferRef>? frameBuffers)
    {
        if (current is null) return false;
        if (frameBuffers is null) return true;
        for (var i = 0; i < frameBuffers.Count; i++)
            if (ReferenceEquals(frameBuffers[i], current)) return false;
        return true;
    }
}
