/* Stand-in for OpenTK 4's windowing: the members the add-on and the hooks read of the game's window,
 * and GLFW's error callback and native handles, which a window without a display does not have. */
namespace OpenTK.Windowing.Desktop
{
    public partial class NativeWindow
    {
        /// <summary>True while the window has the keyboard; the window system reports it.</summary>
        public bool IsFocused { get; private set; } = true;
        /// <summary>The GLFW window handle: none, with no display.</summary>
        public unsafe OpenTK.Windowing.GraphicsLibraryFramework.Window* WindowPtr => null;
    }
}

namespace OpenTK.Windowing.GraphicsLibraryFramework
{
    /// <summary>GLFW's window handle type.</summary>
    public partial struct Window { }

    public enum ErrorCode { NoError = 0, NotInitialized = 0x10001, PlatformError = 0x10008, FeatureUnavailable = 0x1000C }

    public static partial class GLFWCallbacks
    {
        public delegate void ErrorCallback(ErrorCode error, string description);
    }

    public static partial class GLFW
    {
        static GLFWCallbacks.ErrorCallback errorCallback;
        /// <summary>Sets the callback for GLFW errors and returns the one it replaces.</summary>
        public static GLFWCallbacks.ErrorCallback SetErrorCallback(GLFWCallbacks.ErrorCallback callback)
        { var previous = errorCallback; errorCallback = callback; return previous; }

        /// <summary>The Wayland display: none here, so callers take the path for other platforms.</summary>
        public static IntPtr GetWaylandDisplay() { errorCallback?.Invoke(ErrorCode.PlatformError, "No Wayland display"); return IntPtr.Zero; }
        public static unsafe IntPtr GetWaylandWindow(Window* window) => IntPtr.Zero;
        public static unsafe IntPtr GetWin32Window(Window* window) => IntPtr.Zero;
    }
}

namespace OpenTK.Mathematics
{
    /// <summary>A rectangle of integer corners.</summary>
    public partial struct Box2i(Vector2i min, Vector2i max)
    {
        public Vector2i Min = min, Max = max;
        public readonly Vector2i Size => new(Max.X - Min.X, Max.Y - Min.Y);
    }
}

namespace OpenTK.Windowing.Desktop
{
    using OpenTK.Mathematics;
    using OpenTK.Windowing.Common;

    public partial class NativeWindow
    {
        /// <summary>Pixels: the same as the client size, with no scaling window system.</summary>
        public Vector2i FramebufferSize => ClientSize;
        public bool Exists => !IsExiting;
        Action<FramebufferResizeEventArgs> framebufferResize;
        /// <summary>Raised with each resize, since the pixels follow the client size.</summary>
        public event Action<FramebufferResizeEventArgs> FramebufferResize
        {
            add { if (framebufferResize is null) Resize += e => framebufferResize?.Invoke(new(e.Size)); framebufferResize += value; }
            remove => framebufferResize -= value;
        }
    }

    public partial struct VideoMode { public int Width, Height, RefreshRate; }

    /// <summary>A monitor: its area and video mode.</summary>
    public partial class MonitorInfo
    {
        public Box2i ClientArea = new(new(0, 0), new(1920, 1080));
        public VideoMode CurrentVideoMode = new() { Width = 1920, Height = 1080, RefreshRate = 60 };
    }

    /// <summary>The monitors: one, with no display.</summary>
    public static partial class Monitors
    {
        static readonly MonitorInfo Primary = new();
        public static MonitorInfo GetMonitorFromWindow(NativeWindow window) => Primary;
    }
}

namespace OpenTK.Windowing.Common
{
    public readonly partial struct FramebufferResizeEventArgs(OpenTK.Mathematics.Vector2i size) { public OpenTK.Mathematics.Vector2i Size { get; } = size; }
}
