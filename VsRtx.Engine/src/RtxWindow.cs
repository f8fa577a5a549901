/*
 * The window sites: which window system the game runs on, the window's size in pixels where the
 * window system scales (the game's ClientSize is in logical units, its framebuffer in pixels),
 * and borderless fullscreen as a fourth window mode. All run on the main thread.
 */
using OpenTK.Mathematics;
using OpenTK.Windowing.Common;
using OpenTK.Windowing.Desktop;
using Vintagestory.API.Config;

namespace VsRtx.Engine;

/// <summary>
/// Window system, pixel size and borderless fullscreen for the game's window.
/// </summary>
public static class RtxWindow
{
    /// <summary>The window system chosen before the window was made.</summary>
    static bool wayland;

    /// <summary>
    /// Runs before the game makes its window: keeps the session's window system, so a window on
    /// a Wayland session is a native Wayland window, and remembers it.
    /// </summary>
    internal static void ChooseWindowSystem() => wayland = RuntimeEnv.IsWaylandSession;

    /// <summary>Whether the game's window runs on Wayland.</summary>
    public static bool IsWayland() => wayland;

    /// <summary>The window's size in pixels, which the game reads in place of its logical size.</summary>
    internal static Vector2i PixelSize(NativeWindow window) => window.FramebufferSize;

    /// <summary>
    /// A change of pixels per unit (another display, a new scale) changes the pixel size without
    /// a resize; the logical size is set again, which the window system answers with one.
    /// </summary>
    internal static void ResizeOnScaleChange(NativeWindow window)
    {
        var client = window.ClientSize;
        window.Resize += e => client = e.Size;
        window.FramebufferResize += _ =>
        {
            if (window.ClientSize.X == client.X && window.ClientSize.Y == client.Y) window.ClientSize = client;
        };
    }

    /// <summary>Window coordinates to pixels, by the ratio of the pixel size to the logical size.</summary>
    internal static void ToPixels(NativeWindow window, ref float x, ref float y)
    {
        Vector2i client = window.ClientSize, pixels = window.FramebufferSize;
        if (client.X > 0) x *= pixels.X / (float)client.X;
        if (client.Y > 0) y *= pixels.Y / (float)client.Y;
    }

    /// <summary>
    /// The scale the cursor image is made at: window systems that scale enlarge the image by
    /// their own ratio, so it is made that much smaller.
    /// </summary>
    internal static float CursorScale(float guiScale, NativeWindow window)
    {
        int client = window.ClientSize.X, pixels = window.FramebufferSize.X;
        return client > 0 && pixels > 0 ? guiScale * client / pixels : guiScale;
    }

    /// <summary>Makes the window undecorated and covering its monitor; returns whether it could.</summary>
    public static bool EnterBorderlessFullscreen(NativeWindow window)
    {
        var area = Monitors.GetMonitorFromWindow(window).ClientArea;
        if (area.Size.X <= 0 || area.Size.Y <= 0) return false;
        window.WindowState = WindowState.Normal;
        window.WindowBorder = WindowBorder.Hidden;
        window.Location = area.Min;
        window.ClientSize = area.Size;
        return true;
    }
}
