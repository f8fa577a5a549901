/*
 * The native calls for the video memory graph: the add-on hands the core its OpenGL inventory,
 * and the core answers with the whole card's use split into shares, ours and the game's. Both
 * structs open with their own size, so a core can tell which layout it was handed.
 */
using System.Runtime.InteropServices;

namespace VsRtx.Scene;

/// <summary>The native calls for the video memory readout.</summary>
internal static class MemoryNative
{
    const string Library = "vspt_native";

    [DllImport(Library, EntryPoint = "vsrtx_live_set_gl_memory", CallingConvention = CallingConvention.Cdecl)]
    public static extern int SetGlMemory(nint live, in GlMemory memory);

    /// <summary>Fills shares in place; 1 = filled.</summary>
    [DllImport(Library, EntryPoint = "vsrtx_live_memory_shares", CallingConvention = CallingConvention.Cdecl)]
    public static extern int MemoryShares(nint live, ref Shares shares);

    /// <summary>The game's OpenGL objects by kind, in bytes, from GlInventory's sweep.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct GlMemory
    {
        public uint Size;
        public uint TextureCount;
        public uint BufferCount;
        public ulong Framebuffers, ShadowMaps, Atlases, Textures, Buffers, Renderbuffers, Window;
    }

    /// <summary>
    /// The card's use in bytes by owner. Flags: 1 budget known, 4 attribution exact, 8 the OpenGL
    /// inventory was there.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Shares
    {
        public uint Size;
        public uint Flags;
        public ulong Geometry, Atlases, Renderer, View, OursOther, Dlss, FrameGeneration, Driver, Others;
        public ulong GlFramebuffers, GlAtlases, GlTextures, GlBuffers, GlOther, OpenGl;
        public ulong Unattributed, Budget, Process;
    }
}
