/*
 * The native calls for photo mode: the held view it renders, the capture that renders it at many
 * paths per pixel and writes <base>.png and <base>.hdr, and the capture's progress. Status carries
 * a serial so a report can be told apart from an earlier capture's.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace VsRtx.Scene;

/// <summary>The native calls for photo mode.</summary>
internal static class PhotoNative
{
    const string Library = "vspt_native";

    /// <summary>Begins a capture; 1 = begun.</summary>
    [DllImport(Library, EntryPoint = "vsrtx_live_photo_take", CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int Take(nint live, Capture* capture);

    [DllImport(Library, EntryPoint = "vsrtx_live_photo_cancel", CallingConvention = CallingConvention.Cdecl)]
    public static extern void Cancel(nint live);

    /// <summary>The latest capture's progress; 1 = filled.</summary>
    [DllImport(Library, EntryPoint = "vsrtx_live_photo_status", CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int GetStatus(nint live, Status* status);

    /// <summary>The view photo mode holds, sent each frame; Active 0 gives the view back.</summary>
    [DllImport(Library, EntryPoint = "vsrtx_live_photo_set_view", CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe void SetView(nint live, View* view);

    /// <summary>BasePath is UTF-8 with a closing zero; the core adds the extensions.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct Capture
    {
        public uint StructSize;
        public uint PathsPerPixel;
        public uint SettleFrames;
        public byte* BasePath;
    }

    /// <summary>The sun and moon are used only with SunGiven 1; otherwise the world's own.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct View
    {
        public uint StructSize;
        public int Active;
        public int Hold;
        public double CameraX, CameraY, CameraZ;
        public float Yaw, Pitch, VerticalFovDegrees, ExposureStops, ApertureRadius, FocusDistance;
        public int SunGiven;
        public float SunX, SunY, SunZ, MoonX, MoonY, MoonZ;
    }

    /// <summary>
    /// State 1 running, 2 saved (Message is the .png written), anything else failed or cancelled
    /// (Message says why).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct Status
    {
        public const int MessageLength = 512;
        public uint Serial;
        public int State;
        public uint Frames;
        public uint Target;
        public uint Width;
        public uint Height;
        public fixed byte Message[MessageLength];

        public readonly string MessageText()
        {
            fixed (byte* text = Message)
            {
                int length = new ReadOnlySpan<byte>(text, MessageLength).IndexOf((byte)0);
                return Encoding.UTF8.GetString(text, length < 0 ? MessageLength : length);
            }
        }
    }
}
