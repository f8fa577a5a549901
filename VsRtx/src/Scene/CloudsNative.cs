/*
 * The native calls behind the cloud debug commands. Reload and Dump only ask: the core does the
 * work at its next frame and then says what it did as a new message, which the caller polls for.
 */
using System.Runtime.InteropServices;

namespace VsRtx.Scene;

/// <summary>The native calls for the cloud pass's debugging.</summary>
internal static class CloudsNative
{
    const string Library = "vspt_native";

    /// <summary>Asks for the cloud shaders to be read again; above 0 = asked.</summary>
    [DllImport(Library, EntryPoint = "vsrtx_live_clouds_reload_shaders", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ReloadShaders(nint live);

    /// <summary>Copies the newest message, UTF-8 with a closing zero, and returns how many there were.</summary>
    [DllImport(Library, EntryPoint = "vsrtx_live_clouds_message", CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int Message(nint live, byte* buffer, int capacity);

    /// <summary>Asks for the next frame's cloud maps to be written into a new folder (UTF-8 path); above 0 = asked.</summary>
    [DllImport(Library, EntryPoint = "vsrtx_live_clouds_dump", CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int Dump(nint live, byte* utf8Path);

    /// <summary>Hands the debug command's overrides over as one set (kind, high, mid, cover, the switches; NaN = the environment's); above 0 = taken.</summary>
    [DllImport(Library, EntryPoint = "vsrtx_live_clouds_debug", CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int SetDebug(nint live, int kind, float high, float mid, float cover, float* switches, int count);
}
