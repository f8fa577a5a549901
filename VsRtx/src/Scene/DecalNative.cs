/*
 * The native calls for the crack decals: the break-stage atlas goes over once as one page, the
 * core answers with the page it put it on, and the blocks being broken follow each frame as a
 * short list. Results of 1 mean accepted, as in EntityNative.
 */
using System.Runtime.InteropServices;

namespace VsRtx.Scene;

/// <summary>The native calls for the cracks on blocks being broken.</summary>
internal static class DecalNative
{
    const string Library = "vspt_native";

    /// <summary>pages holds pageCount pointers to width by height RGBA pages.</summary>
    [DllImport(Library, EntryPoint = "vsrtx_live_set_decal_atlas", CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int SetAtlas(nint live, int width, int height, int pageCount, byte** pages);

    /// <summary>Writes the page the core holds the decal atlas on; 1 once it holds one.</summary>
    [DllImport(Library, EntryPoint = "vsrtx_live_decal_atlas_page", CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int GetAtlasPage(nint live, int* page);

    /// <summary>Replaces the blocks being broken with count entries; 0 clears them.</summary>
    [DllImport(Library, EntryPoint = "vsrtx_live_set_block_damage", CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int SetBlockDamage(nint live, BlockDamage* list, int count);

    /// <summary>One block being broken: its position, break stage 0 to 9 and texture rotation.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public readonly record struct BlockDamage(int X, int Y, int Z, uint Stage, uint Rotation);
}
