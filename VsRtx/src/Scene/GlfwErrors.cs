/*
 * Puts the add-on's own error callback into GLFW before the HDR menu asks GLFW for native window
 * handles. The window library's own callback throws on every GLFW error, so a question GLFW cannot
 * answer on this window system (a Wayland handle under X11, say) would end the game; this one
 * writes the error down instead, once per distinct error. The delegate is kept in a static field:
 * GLFW holds only a native pointer to it, and a collected delegate would crash the next error.
 */
using OpenTK.Windowing.GraphicsLibraryFramework;

namespace VsRtx.Scene;

/// <summary>GLFW errors logged rather than thrown.</summary>
internal static class GlfwErrors
{
    private static GLFWCallbacks.ErrorCallback? callback;
    private static readonly HashSet<string> Seen = [];

    /// <summary>Installs the callback; later calls keep the first one.</summary>
    public static void Keep()
    {
        if (callback is not null) return;
        callback = OnError;
        GLFW.SetErrorCallback(callback);
    }

    private static void OnError(ErrorCode error, string description)
    {
        // GLFW calls back on whichever thread made the failing call.
        lock (Seen)
        {
            if (!Seen.Add(error + description)) return;
        }
        Console.Error.WriteLine("[vspt] GLFW error " + error + ": " + description);
    }
}
