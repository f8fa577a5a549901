/*
 * The native calls for frame generation, FSR 3 and DLSS: the mode the settings chose, whether
 * each kind can run (with the reason when not), a hold while a menu frees the mouse, and the
 * frame-start wait that paces the game to the generated frames.
 */
using System.Runtime.InteropServices;

namespace VsRtx.Scene;

/// <summary>The native calls for frame generation.</summary>
internal static class FrameGenNative
{
    const string Library = "vspt_native";

    /// <summary>Waits for the core's frame start; returns at once when nothing paces.</summary>
    [DllImport(Library, EntryPoint = "vsrtx_live_framegen_frame_start", CallingConvention = CallingConvention.Cdecl)]
    public static extern void FrameStart(nint live);

    [DllImport(Library, EntryPoint = "vsrtx_live_framegen_get", CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int Get(nint live, Status* status);

    [DllImport(Library, EntryPoint = "vsrtx_live_framegen_get_dlss", CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int GetDlss(nint live, DlssStatus* status);

    /// <summary>mode is (int)FrameGeneration: 0 off, 1 FSR 3, 2 to 6 the DLSS multiple.</summary>
    [DllImport(Library, EntryPoint = "vsrtx_live_framegen_set", CallingConvention = CallingConvention.Cdecl)]
    public static extern void Set(nint live, int mode);

    /// <summary>1 holds generation while the mouse is free, 0 lets it run.</summary>
    [DllImport(Library, EntryPoint = "vsrtx_live_framegen_hold", CallingConvention = CallingConvention.Cdecl)]
    public static extern void Hold(nint live, int hold);

    /// <summary>Reason is the core's own UTF-8 text, null or empty when available.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct Status
    {
        public int Fsr3Available;
        public int NeedsRestart;
        public byte* Reason;
    }

    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct DlssStatus
    {
        public int Available;
        public int NeedsRestart;
        public int MaxMultiplier;
        public byte* Reason;
    }
}
