/*
 * Declares the cdecl entry points of vspt_native's HDR main-menu overlay, a native object of its
 * own beside the live view: Create turns a Desc into a menu handle, every other call takes that
 * handle, and Destroy ends it. The GUI image calls have the shapes of LiveNative's and share its
 * GuiTarget. Field order here is part of the binary contract with the library; the library string
 * is LiveNative's, so its resolver loads this from the same folder.
 */
using System.Runtime.InteropServices;

namespace VsRtx.Scene;

/// <summary>Blittable declarations for vspt_native's menu surface.</summary>
internal static class MenuNative
{
    const string Library = "vspt_native";

    /// <summary>A new menu overlay over the game window, or 0 when it could not start (the reason goes to the log callback).</summary>
    [DllImport(Library, EntryPoint = "vsrtx_menu_create", CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe IntPtr Create(Desc* desc);

    [DllImport(Library, EntryPoint = "vsrtx_menu_destroy", CallingConvention = CallingConvention.Cdecl)]
    public static extern void Destroy(IntPtr menu);

    /// <summary>Fills a Status; 1 when the handle is known.</summary>
    [DllImport(Library, EntryPoint = "vsrtx_menu_get_status", CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int GetStatus(IntPtr menu, Status* status);

    /// <summary>The sizes, visibility and tone settings of this frame.</summary>
    [DllImport(Library, EntryPoint = "vsrtx_menu_set_frame", CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int SetFrame(IntPtr menu, Frame* frame);

    /// <summary>Keeps the overlay on top of the window for one more frame.</summary>
    [DllImport(Library, EntryPoint = "vsrtx_menu_raise", CallingConvention = CallingConvention.Cdecl)]
    public static extern void Raise(IntPtr menu);

    [DllImport(Library, EntryPoint = "vsrtx_menu_get_gui_target", CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int GetGuiTarget(IntPtr menu, int width, int height, LiveNative.GuiTarget* target);

    [DllImport(Library, EntryPoint = "vsrtx_menu_get_gui_busy", CallingConvention = CallingConvention.Cdecl)]
    public static extern uint GetGuiBusy(IntPtr menu);

    [DllImport(Library, EntryPoint = "vsrtx_menu_set_gui_image", CallingConvention = CallingConvention.Cdecl)]
    public static extern int SetGuiImage(IntPtr menu, uint generation, int index);

    /// <summary>What the menu starts with. Picture is a UTF-8, NUL-ended path, or null for none.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct Desc
    {
        public uint AbiVersion;
        public IntPtr ParentWindow;
        public delegate* unmanaged[Cdecl]<int, byte*, void*, void> Log;
        public void* LogUser;
        public IntPtr WaylandDisplay;
        public IntPtr WaylandSurface;
        public byte* Picture;
    }

    /// <summary>State 1 while the overlay presents, 2 and 3 once it has ended, with the reason.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct Status
    {
        public const int ReasonLength = 256;
        public int State;
        public float DisplayPeakNits;
        public fixed byte Reason[ReasonLength];

        /// <summary>The reason, up to its NUL.</summary>
        public string ReasonText()
        {
            fixed (byte* text = Reason) return Marshal.PtrToStringUTF8((IntPtr)text) ?? string.Empty;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct Frame
    {
        public int ClientWidth;
        public int ClientHeight;
        public int LogicalWidth;
        public int LogicalHeight;
        public float BackgroundX;
        public float BackgroundY;
        public float BackgroundWidth;
        public float BackgroundHeight;
        public int Visible;
        public float PeakNits;
        public float PaperWhiteNits;
        public float UiWhiteNits;
        public float ExposureStops;
    }
}
