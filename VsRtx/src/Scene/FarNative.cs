/*
 * The native calls for the far terrain atlas: blank colour pages go over once, the core answers
 * with the first page it put them on, and tile normals are written a rectangle at a time. The
 * colour rectangles go through EntityNative.UpdateAtlasRegion like any other page.
 */
using System.Runtime.InteropServices;

namespace VsRtx.Scene;

/// <summary>The native calls for the far terrain atlas.</summary>
internal static class FarNative
{
    const string Library = "vspt_native";

    /// <summary>pages holds pageCount pointers to width by height RGBA pages; 1 = taken.</summary>
    [DllImport(Library, EntryPoint = "vsrtx_live_set_far_atlas", CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int SetAtlas(nint live, int width, int height, int pageCount, byte** pages);

    /// <summary>Writes the first page of the far atlas; 1 once the core holds it.</summary>
    [DllImport(Library, EntryPoint = "vsrtx_live_far_atlas_page", CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int GetAtlasPage(nint live, int* first);

    /// <summary>Writes one RGBA rectangle of a far page's normal map.</summary>
    [DllImport(Library, EntryPoint = "vsrtx_live_update_far_normal_region", CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int UpdateNormalRegion(nint live, int page, int x, int y, int width, int height, byte* rgba);
}
