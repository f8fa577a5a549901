/*
 * Camera-relative line segments for the traced view: block outlines, highlights and the voxel
 * guides of knapping and clay forming. A namespace of its own, because VoxelGuides imports it with
 * `using LinesNative;` while Recorder names the type as LinesNative.Line.
 */
using System.Runtime.InteropServices;

namespace LinesNative;

/// <summary>One segment, relative to the camera, with its colour and its width in pixels.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct Line
{
    public float FromX, FromY, FromZ;
    public float ToX, ToY, ToZ;
    public float R, G, B, A;
    public float WidthPixels;
}

/// <summary>The native call that hands a set of lines over.</summary>
internal static class Lines
{
    const string Library = "vspt_native";

    /// <summary>Replaces the lines of one slot (0 outlines, 1 highlights) with count lines; 1 = taken.</summary>
    [DllImport(Library, EntryPoint = "vsrtx_live_set_lines", CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int Set(nint live, int slot, Line* lines, int count);
}
