/*
 * Stand-in for the game engine's native screenshot helper (Vintagestory.ClientNative): reads the
 * window's pixels back. With no GPU here the frame is blank, sized like the window.
 */
using OpenTK.Windowing.Desktop;
using Vintagestory.API.Client;

namespace Vintagestory.ClientNative;

public static partial class Screenshot
{
    /// <summary>The window's frame scaled to width×height.</summary>
    public static BitmapRef GrabScreenshot(NativeWindow window, int width, int height)
    {
        int[] frame = new int[window.ClientSize.X * window.ClientSize.Y];
        int[] pixels = new int[width * height];
        for (int i = 0; i < pixels.Length; i++) pixels[i] = frame.Length == 0 ? 0 : frame[i * frame.Length / pixels.Length];
        return new BitmapRef { Width = width, Height = height, Pixels = pixels };
    }
}
