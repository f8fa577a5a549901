/*
 * Hands the overlay the native Wayland display and surface of the game window, plus its logical
 * size. Both methods go through the same platform check and give zeros when the game is not on
 * Wayland or has no window, so callers can treat (0, 0) as no overlay.
 */
using OpenTK.Windowing.GraphicsLibraryFramework;
using Vintagestory.Client;
using Vintagestory.Client.NoObf;
using VsRtx.Engine;

namespace VsRtx.Scene;

/// <summary>The Wayland window handles the overlay surface is built against.</summary>
internal static class WaylandOverlay
{
    /// <summary><c>true</c> when not on Windows and the game window runs under Wayland.</summary>
    public static bool Available => OperatingSystem.IsWindows() is false && RtxWindow.IsWayland();

    /// <summary>
    /// The window's wl_display·wl_surface, or zeros when there is none.
    /// </summary>
    public static unsafe (nint Display, nint Surface) Handles()
    {
        if (!Available || ScreenManager.Platform is not ClientPlatformWindows { window: not null } platform)
        {
            return (0, 0);
        }

        // GLFW gives the display for the process and the surface for this window's native pointer.
        return (GLFW.GetWaylandDisplay(), GLFW.GetWaylandWindow(platform.window.WindowPtr));
    }

    /// <summary>The window's logical size in logical pixels.</summary>
    public static (int Width, int Height) LogicalSize() =>
        Available is false || ScreenManager.Platform is not ClientPlatformWindows { window: not null } platform
            ? (0, 0)
            : (platform.window.ClientSize.X, platform.window.ClientSize.Y);
}
