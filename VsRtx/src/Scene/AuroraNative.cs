/*
 * The native call for the aurora: its strength, the counter its curtains move on and the band of
 * sky it fills, sent each frame.
 */
using System.Runtime.InteropServices;

namespace VsRtx.Scene;

/// <summary>The native call for the aurora.</summary>
internal static class AuroraNative
{
    const string Library = "vspt_native";

    [DllImport(Library, EntryPoint = "vsrtx_live_set_aurora", CallingConvention = CallingConvention.Cdecl)]
    public static extern int SetAurora(nint live, in Aurora aurora);

    /// <summary>Strength 0 hides it; the curtains start at BaseWorldY and rise Height blocks.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Aurora
    {
        public float Strength;
        public float Counter;
        public double BaseWorldY;
        public float Height;
    }
}
