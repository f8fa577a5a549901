/*
 * The native call for the temporal rifts: the nearest few, with the shimmer counter and the world
 * clock that closes them, sent each frame while any are near.
 */
using System.Runtime.InteropServices;

namespace VsRtx.Scene;

/// <summary>The native call for the rifts.</summary>
internal static class RiftsNative
{
    const string Library = "vspt_native";

    /// <summary>Replaces the rifts with count entries; 0 clears them.</summary>
    [DllImport(Library, EntryPoint = "vsrtx_live_set_rifts", CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int SetRifts(nint live, Rift* rifts, int count, float counter, float close);

    /// <summary>One rift: its world position, its size now and a seed of 1 to 288 for its look.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Rift
    {
        public double X, Y, Z;
        public float Size;
        public int Seed;
    }
}
