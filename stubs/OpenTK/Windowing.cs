/*
 * Stand-in for OpenTK 4's windowing (OpenTK.Windowing.Common and .Desktop). There is no display
 * here, so a window is a size, a state and its events: Run raises update and render frames until
 * Close is called, and ProcessEvents raises what a caller queued with Post.
 */
using OpenTK.Mathematics;

namespace OpenTK.Windowing.Common
{
    public enum WindowState { Normal, Minimized, Maximized, Fullscreen }
    public enum WindowBorder { Resizable, Fixed, Hidden }
    public enum CursorState { Normal, Hidden, Grabbed }

    public readonly partial struct FrameEventArgs(double time) { public double Time { get; } = time; }
    public readonly partial struct ResizeEventArgs(Vector2i size) { public Vector2i Size { get; } = size; }
    public readonly partial struct FocusedChangedEventArgs(bool focused) { public bool IsFocused { get; } = focused; }
    public readonly partial struct KeyboardKeyEventArgs(int key) { public int Key { get; } = key; }
    public readonly partial struct TextInputEventArgs(int unicode) { public int Unicode { get; } = unicode; }
    public readonly partial struct MouseButtonEventArgs(int button, bool pressed) { public int Button { get; } = button; public bool IsPressed { get; } = pressed; }
    public readonly partial struct MouseMoveEventArgs(Vector2 position) { public Vector2 Position { get; } = position; }
    public readonly partial struct MouseWheelEventArgs(Vector2 offset) { public Vector2 Offset { get; } = offset; }
}

namespace OpenTK.Windowing.Desktop
{
    using OpenTK.Windowing.Common;

    public partial class GameWindowSettings
    {
        public static GameWindowSettings Default => new();
        public double UpdateFrequency;
    }

    public partial class NativeWindowSettings
    {
        public string Title = "";
        public Vector2i ClientSize = new(1280, 720);
        public WindowState WindowState;
    }

    /// <summary>A window without a display: its size is what it was made or resized to.</summary>
    public partial class NativeWindow
    {
        readonly Queue<Action> pending = new();

        public NativeWindow(NativeWindowSettings settings)
        {
            Title = settings.Title;
            ClientSize = settings.ClientSize;
            WindowState = settings.WindowState;
        }

        public string Title;
        public WindowState WindowState { get; set; }
        public WindowBorder WindowBorder { get; set; }
        public CursorState CursorState { get; set; }
        public Vector2 MousePosition { get; set; }
        public Vector2i Location { get; set; }
        public bool IsExiting { get; private set; }

        /// <summary>Size in window units; Resize raises the event, as a window system would.</summary>
        public Vector2i ClientSize { get; set; }

        public event Action<FocusedChangedEventArgs> FocusedChanged;
        public event Action<KeyboardKeyEventArgs> KeyDown, KeyUp;
        public event Action<TextInputEventArgs> TextInput;
        public event Action<MouseButtonEventArgs> MouseDown, MouseUp;
        public event Action<MouseMoveEventArgs> MouseMove;
        public event Action<MouseWheelEventArgs> MouseWheel;
        public event Action<ResizeEventArgs> Resize;

        public void Resized(Vector2i size) { ClientSize = size; Resize?.Invoke(new ResizeEventArgs(size)); }
        public void Focus(bool focused) => FocusedChanged?.Invoke(new FocusedChangedEventArgs(focused));
        public void Key(int key, bool down) => (down ? KeyDown : KeyUp)?.Invoke(new KeyboardKeyEventArgs(key));
        public void Type(int unicode) => TextInput?.Invoke(new TextInputEventArgs(unicode));
        public void Button(int button, bool down) => (down ? MouseDown : MouseUp)?.Invoke(new MouseButtonEventArgs(button, down));
        public void Move(Vector2 to) { MousePosition = to; MouseMove?.Invoke(new MouseMoveEventArgs(to)); }
        public void Wheel(Vector2 by) => MouseWheel?.Invoke(new MouseWheelEventArgs(by));

        /// <summary>Queues input for the next ProcessEvents, the way a window system delivers it.</summary>
        public void Post(Action input) { lock (pending) pending.Enqueue(input); }

        public void ProcessEvents()
        {
            while (true)
            {
                Action next;
                lock (pending) if (!pending.TryDequeue(out next)) return;
                next();
            }
        }

        public void SwapBuffers() { }
        public void Close() => IsExiting = true;
    }

    public partial class GameWindow(GameWindowSettings gameSettings, NativeWindowSettings settings) : NativeWindow(settings)
    {
        public event Action<FrameEventArgs> UpdateFrame, RenderFrame;

        /// <summary>Polls, updates and renders until Close; one frame per 1/60 s of frame time.</summary>
        public void Run()
        {
            while (!IsExiting) RunFrame(1 / 60.0);
        }

        public void RunFrame(double time)
        {
            ProcessEvents();
            UpdateFrame?.Invoke(new FrameEventArgs(time));
            RenderFrame?.Invoke(new FrameEventArgs(time));
        }
    }
}
