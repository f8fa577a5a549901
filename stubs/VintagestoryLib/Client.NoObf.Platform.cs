/*
 * Stand-in for the game engine's desktop platform (Vintagestory.Client.NoObf.ClientPlatformWindows
 * and its base, the game window, Vintagestory.ClientNative.Screenshot): the window and its input,
 * framebuffers sized from the window, the post-processing passes, blending and draw calls, mesh
 * uploads. Patch.cs counts the window's ClientSize reads per method and edits the event
 * subscriptions, framebuffer setters and mouse handling, so those keep the shapes it checks.
 */
using OpenTK.Graphics.OpenGL;
using OpenTK.Mathematics;
using OpenTK.Windowing.Common;
using OpenTK.Windowing.Desktop;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;

namespace Vintagestory.Client.NoObf;

/// <summary>What the client asks of its platform: frames, meshes, framebuffers, input.</summary>
public abstract partial class ClientPlatformAbstract
{
    public Action<float> OnRenderFrame;
    public Action<float, float> OnMouseMoved;
    public Size2i WindowSize = new(0, 0);
    public int DrawCalls;

    public abstract FrameBufferRef CurrentFrameBuffer { get; set; }
    public abstract bool MouseGrabbed { get; set; }
    public abstract MeshRef UploadMesh(MeshData data);
    public abstract void UpdateMesh(MeshRef meshRef, MeshData data);
    public abstract void RenderMesh(MeshRef meshRef);
    public abstract void RenderMeshInstanced(MeshRef meshRef, int quantity);
    public abstract void GlToggleBlend(bool on, EnumBlendMode mode = EnumBlendMode.Standard);
    public abstract void GLLineWidth(float width);
    public abstract void LoadFrameBuffer(EnumFrameBuffer framebuffer);
    public abstract void RenderPostprocessingEffects(float[] projectMatrix);
    public abstract void RenderFinalComposition();
    public abstract void BlitPrimaryToDefault();

    /// <summary>
    /// CreateFramebuffer here only hands out a new id, counting up from 1, and copies the texture's
    /// size and id; the engine creates an OpenGL framebuffer object with attachments.
    /// DestroyFrameBuffer below likewise only sets the id to 0 and deletes no GL objects.
    /// </summary>
    public FrameBufferRef CreateFramebuffer(LoadedTexture texture) => new() { FboId = ++lastFboId, Width = texture.Width, Height = texture.Height, ColorTextureIds = [texture.TextureId] };
    public void DestroyFrameBuffer(FrameBufferRef fb) => fb.FboId = 0;
    /// <summary>
    /// BlitTexture here only counts a draw call; the engine draws the texture region into the
    /// target.
    /// </summary>
    public void BlitTexture(int textureId, float sourceX, float sourceY, float width, float height, float targetX, float targetY) => DrawCalls++;
    static int lastFboId;
}

/// <summary>The platform on a desktop window.</summary>
public partial class ClientPlatformWindows(ILogger logger) : ClientPlatformAbstract
{
    public GameWindowNative window;
    public readonly ILogger Logger = logger;
    public Action<int, bool> OnKey;
    public Action<int> OnText;
    public Action<MouseEvent, bool> OnMouseButton;
    public Action<float> OnMouseWheel;
    public Action<bool> OnFocusChanged;
    readonly FrameBufferRef[] frameBuffers = new FrameBufferRef[Enum.GetValues<EnumFrameBuffer>().Length];
    FrameBufferRef currentFrameBuffer;
    readonly MeshRef screenQuad = new();
    Vector2 lastMousePos;
    bool mouseGrabbed, directMouseMode;
    internal bool RenderSSAO;
    float ssaaLevel = 1;
    public int WindowMode;
    public Size2i CursorSize = new(32, 32);
    public float AspectRatio;
    public EnumBlendMode BlendMode;

    /// <summary>Subscribes to the window and sizes the framebuffers for it.</summary>
    public void Start()
    {
        window.FocusedChanged += Window_FocusChanged;
        window.KeyDown += Window_KeyDown;
        window.KeyUp += Window_KeyUp;
        window.TextInput += Window_TextInput;
        window.MouseDown += Window_MouseDown;
        window.MouseUp += Window_MouseUp;
        window.MouseMove += Window_MouseMove;
        window.MouseWheel += Window_MouseWheel;
        window.Resize += OnWindowResize;
        window.RenderFrame += window_RenderFrame;
        WindowSize = new Size2i(window.ClientSize.X, window.ClientSize.Y);
        SetupDefaultFrameBuffers();
    }

    void Window_FocusChanged(FocusedChangedEventArgs e) => OnFocusChanged?.Invoke(e.IsFocused);
    void Window_KeyDown(KeyboardKeyEventArgs e) => OnKey?.Invoke(e.Key, true);
    void Window_KeyUp(KeyboardKeyEventArgs e) => OnKey?.Invoke(e.Key, false);
    void Window_TextInput(TextInputEventArgs e) => OnText?.Invoke(e.Unicode);
    void Window_MouseDown(MouseButtonEventArgs e) => OnMouseButton?.Invoke(new MouseEvent((int) lastMousePos.X, (int) lastMousePos.Y, e.Button), true);
    void Window_MouseUp(MouseButtonEventArgs e) => OnMouseButton?.Invoke(new MouseEvent((int) lastMousePos.X, (int) lastMousePos.Y, e.Button), false);
    void Window_MouseMove(MouseMoveEventArgs e) => UpdateMousePosition();
    void Window_MouseWheel(MouseWheelEventArgs e) => OnMouseWheel?.Invoke(e.Offset.Y);
    void OnWindowResize(ResizeEventArgs e) => Window_Resize();

    /// <summary>Keeps the settings, viewport and framebuffers in step with the window's size and mode.</summary>
    void Window_Resize()
    {
        if (window.ClientSize.X == 0 || window.ClientSize.Y == 0) return;
        if (window.WindowState == WindowState.Normal)
        {
            ClientSettings.ScreenWidth = window.ClientSize.X;
            ClientSettings.ScreenHeight = window.ClientSize.Y;
        }
        int windowMode = 0;
        if (ClientSettings.GameWindowMode == 3) windowMode = 3;
        else if (ClientSettings.GameWindowMode == 2) windowMode = 2;
        WindowMode = windowMode;
        WindowSize = new Size2i(window.ClientSize.X, window.ClientSize.Y);
        AspectRatio = (float) window.ClientSize.X / window.ClientSize.Y;
        Logger.Debug("Window resized to {0} wide", window.ClientSize.X);
        GL.Viewport(0, 0, window.ClientSize.X, window.ClientSize.Y);
        lastMousePos = new Vector2(Math.Min(lastMousePos.X, window.ClientSize.X), Math.Min(lastMousePos.Y, window.ClientSize.Y));
        FrameBufferRef primary = frameBuffers[(int) EnumFrameBuffer.Primary];
        if (primary == null || primary.Width != (int) (window.ClientSize.X * ssaaLevel) || primary.Height != (int) (window.ClientSize.Y * ssaaLevel))
            SetupDefaultFrameBuffers();
        Logger.Debug("Framebuffers at {0}x{1}", window.ClientSize.X, window.ClientSize.Y);
    }

    /// <summary>Sizes every framebuffer: the scene ones by the supersampling level, the shadow maps by their quality.</summary>
    public void SetupDefaultFrameBuffers()
    {
        if (window.ClientSize.X == 0) return;
        float ssaa = ClientSettings.SSAA;
        bool ssao = ClientSettings.SSAOQuality > 0;
        int fullWidth = (int) (window.ClientSize.X * ssaa);
        int fullHeight = (int) (window.ClientSize.Y * ssaa);
        int quality = ClientSettings.ShadowMapQuality;
        int shadowWidth = Math.Max(1, quality) * 1024;
        int shadowHeight = Math.Max(1, quality) * 1024;
        ssaaLevel = ssaa;
        RenderSSAO = ssao;
        frameBuffers[(int) EnumFrameBuffer.Primary] = NewFrameBuffer(fullWidth, fullHeight);
        frameBuffers[(int) EnumFrameBuffer.Transparent] = NewFrameBuffer(fullWidth, fullHeight);
        frameBuffers[(int) EnumFrameBuffer.GlowReflection] = NewFrameBuffer(fullWidth / 2, fullHeight / 2);
        frameBuffers[(int) EnumFrameBuffer.Shadowmapfar] = NewFrameBuffer(shadowWidth, shadowHeight);
        frameBuffers[(int) EnumFrameBuffer.Shadowmapnear] = NewFrameBuffer(shadowWidth, shadowHeight);
        Logger.Debug("Framebuffers {0}x{1}, shadow maps {2}x{3}, ssao {4}", fullWidth, fullHeight, shadowWidth, shadowHeight, ssao);
    }

    FrameBufferRef NewFrameBuffer(int width, int height) => CreateFramebuffer(new LoadedTexture { Width = width, Height = height });

    public override FrameBufferRef CurrentFrameBuffer
    {
        get => currentFrameBuffer;
        set
        {
            currentFrameBuffer = value;
            if (value == null) GL.BindFramebuffer(FramebufferTarget.Framebuffer, 0);
            else
            {
                GL.BindFramebuffer(FramebufferTarget.Framebuffer, value.FboId);
                GL.Viewport(0, 0, value.Width, value.Height);
            }
        }
    }

    /// <summary>Binds a framebuffer and leaves the viewport as it is.</summary>
    public FrameBufferRef CurrentFrameBufferKeepVw
    {
        set
        {
            currentFrameBuffer = value;
            GL.BindFramebuffer(FramebufferTarget.Framebuffer, value != null ? value.FboId : 0);
        }
    }

    /// <summary>Binds one of the default framebuffers with the viewport its size asks for.</summary>
    public override void LoadFrameBuffer(EnumFrameBuffer framebuffer)
    {
        if (window.ClientSize.X == 0 || window.ClientSize.Y == 0) return;
        CurrentFrameBufferKeepVw = frameBuffers[(int) framebuffer];
        switch (framebuffer)
        {
            case EnumFrameBuffer.Primary:
            case EnumFrameBuffer.Transparent:
                GL.Viewport(0, 0, (int) (window.ClientSize.X * ssaaLevel), (int) (window.ClientSize.Y * ssaaLevel));
                break;
            case EnumFrameBuffer.GlowReflection:
                GL.Viewport(0, 0, (int) (window.ClientSize.X * ssaaLevel) / 2, (int) (window.ClientSize.Y * ssaaLevel) / 2);
                break;
            case EnumFrameBuffer.Default:
                GL.Viewport(0, 0, window.ClientSize.X, window.ClientSize.Y);
                break;
            default:
                GL.Viewport(0, 0, frameBuffers[(int) framebuffer].Width, frameBuffers[(int) framebuffer].Height);
                break;
        }
        Logger.Debug("Loaded framebuffer {0} for a {1}x{2} window", framebuffer, window.ClientSize.X, window.ClientSize.Y);
    }

    public void LoadFrameBuffer(FrameBufferRef fb) => CurrentFrameBuffer = fb;

    public void UnloadFrameBuffer(EnumFrameBuffer framebuffer)
    {
        CurrentFrameBufferKeepVw = null;
        GL.Viewport(0, 0, window.ClientSize.X, window.ClientSize.Y);
    }

    /// <summary>Bright pass, blur, god rays and luma, each a fullscreen pass at its own size.</summary>
    /// <summary>Bright pass, two blurs, god rays and luma, each a fullscreen pass at its own size.</summary>
    public override void RenderPostprocessingEffects(float[] projectMatrix)
    {
        Pass(EnumFrameBuffer.GlowReflection, window.ClientSize.X / 2, window.ClientSize.Y / 2);
        Pass(EnumFrameBuffer.GlowReflection, window.ClientSize.X / 2, window.ClientSize.Y / 2);
        Pass(EnumFrameBuffer.GlowReflection, window.ClientSize.X / 4, window.ClientSize.Y / 4);
        Pass(EnumFrameBuffer.Primary, window.ClientSize.X / 2, window.ClientSize.Y / 2);
        Pass(EnumFrameBuffer.Primary, window.ClientSize.X, window.ClientSize.Y);
    }

    void Pass(EnumFrameBuffer target, int width, int height)
    {
        CurrentFrameBufferKeepVw = frameBuffers[(int) target];
        GL.Viewport(0, 0, width, height);
        RenderFullscreenTriangle(screenQuad);
    }

    public override void RenderFinalComposition()
    {
        CurrentFrameBufferKeepVw = frameBuffers[(int) EnumFrameBuffer.Primary];
        GL.Viewport(0, 0, window.ClientSize.X, window.ClientSize.Y);
        RenderFullscreenTriangle(screenQuad);
    }

    public override void BlitPrimaryToDefault()
    {
        CurrentFrameBufferKeepVw = null;
        GL.Viewport(0, 0, window.ClientSize.X, window.ClientSize.Y);
        RenderFullscreenTriangle(screenQuad);
    }

    /// <summary>One frame: the screen manager renders, the profiler closes the frame, the window shows it.</summary>
    void window_RenderFrame(FrameEventArgs e)
    {
        ScreenManager.FrameProfiler.Begin();
        OnRenderFrame?.Invoke((float) e.Time);
        ScreenManager.FrameProfiler.End();
        window.SwapBuffers();
    }

    /// <summary>
    /// Meshes are only kept as their MeshData on the reference, while the engine uploads them into
    /// GPU buffers and updates those buffers.
    /// </summary>
    public override MeshRef UploadMesh(MeshData data) => new() { Data = data };
    public override void UpdateMesh(MeshRef meshRef, MeshData data) => meshRef.Data = data;

    /// <summary>
    /// Rendering a mesh here only adds to DrawCalls, and only for a set, undisposed reference; the
    /// engine issues the OpenGL draw. The fullscreen, grouped and instanced calls below count the
    /// same way, the grouped one once per group and the instanced one only for a positive quantity.
    /// </summary>
    public override void RenderMesh(MeshRef meshRef)
    {
        if (meshRef != null && !meshRef.Disposed) DrawCalls++;
    }

    public void RenderFullscreenTriangle(MeshRef meshRef) => DrawCalls++;

    public void RenderMesh(MeshRef meshRef, int[] indicesStarts, int[] indicesSizes, int groupCount, bool cullBackfaces)
    {
        if (meshRef != null && !meshRef.Disposed) DrawCalls += groupCount;
    }

    public override void RenderMeshInstanced(MeshRef meshRef, int quantity)
    {
        if (meshRef != null && !meshRef.Disposed && quantity > 0) DrawCalls++;
    }

    public override void GLLineWidth(float width) => GL.LineWidth(width);

    /// <summary>Standard blending also keeps the SSAO attachments unblended.</summary>
    public override void GlToggleBlend(bool on, EnumBlendMode mode = EnumBlendMode.Standard)
    {
        // With on false this stub returns at once, and neither branch calls GL.Enable or
        // GL.Disable, so the blend state itself is never switched. The engine turns blending on or
        // off here.
        if (!on) return;
        if (mode == EnumBlendMode.Standard)
        {
            GL.BlendFunc(BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha);
            if (RenderSSAO) GL.BlendFunc(1, BlendingFactor.One, BlendingFactor.Zero);
        }
        else GL.BlendFunc(BlendingFactor.One, BlendingFactor.One);
        BlendMode = mode;
    }

    /// <summary>Writes a bitmap into part of a texture.</summary>
    public void LoadIntoTexture(IBitmap bmp, int targetTextureId, int atX, int atY, bool buildMipmaps = true)
    {
        if (bmp.Width == 0 || bmp.Height == 0) return;
        GL.BindTexture(TextureTarget.Texture2D, targetTextureId);
        GL.TexSubImage2D(TextureTarget.Texture2D, 0, atX, atY, bmp.Width, bmp.Height, bmp.Pixels);
        if (buildMipmaps) BuildMipMaps(targetTextureId);
    }

    /// <summary>
    /// Only binds the texture; the engine also generates its mipmaps, so LoadIntoTexture builds
    /// none in this stub.
    /// </summary>
    public void BuildMipMaps(int textureId) => GL.BindTexture(TextureTarget.Texture2D, textureId);

    /// <summary>Passes the mouse movement on while the mouse is grabbed.</summary>
    void UpdateMousePosition()
    {
        if (window.MousePosition == lastMousePos) return;
        float xdelta = window.MousePosition.X - lastMousePos.X;
        float ydelta = window.MousePosition.Y - lastMousePos.Y;
        lastMousePos = window.MousePosition;
        if (mouseGrabbed || directMouseMode) OnMouseMoved?.Invoke(xdelta, ydelta);
    }

    public void SetDirectMouseMode(bool enabled)
    {
        directMouseMode = enabled;
        window.CursorState = directMouseMode || mouseGrabbed ? CursorState.Grabbed : CursorState.Normal;
    }

    public override bool MouseGrabbed
    {
        get => mouseGrabbed;
        set
        {
            mouseGrabbed = value;
            // Wayland cannot move the cursor back, so a grab there hides it and takes relative motion instead.
            window.CursorState = !value ? CursorState.Normal : RuntimeEnv.IsWaylandSession ? CursorState.Hidden : CursorState.Grabbed;
        }
    }

    /// <summary>
    /// Only records the cursor size scaled by the GUI scale and logs the hotspot; the engine also
    /// sets the window's cursor image from the bitmap.
    /// </summary>
    public void LoadMouseCursor(string cursorCoords, int hotx, int hoty, BitmapRef bmp)
    {
        float scale = ClientSettings.GUIScale;
        CursorSize = new Size2i((int) (bmp.Width * scale), (int) (bmp.Height * scale));
        Logger.Debug("Cursor {0} at {1},{2}", cursorCoords, (int) (hotx * scale), (int) (hoty * scale));
    }

    public void SetMousePosition(float x, float y)
    {
        window.MousePosition = new Vector2(x, y);
        lastMousePos = window.MousePosition;
    }

    public BitmapRef GrabScreenshot() => GrabScreenshot(window.ClientSize.X, window.ClientSize.Y);

    public BitmapRef GrabScreenshot(int width, int height) => Vintagestory.ClientNative.Screenshot.GrabScreenshot(window, width, height);

    /// <summary>Saves the frame as a binary PPM.</summary>
    public void SaveScreenshot(string path)
    {
        BitmapRef shot = GrabScreenshot(window.ClientSize.X, window.ClientSize.Y);
        using var file = File.Create(path);
        file.Write(System.Text.Encoding.ASCII.GetBytes($"P6 {shot.Width} {shot.Height} 255\n"));
        foreach (int pixel in shot.Pixels) file.Write([(byte) (pixel >> 16), (byte) (pixel >> 8), (byte) pixel]);
        Logger.Notification("Screenshot of {0}x{1} saved to {2}", shot.Width, shot.Height, path);
    }
}

/// <summary>The game's window.</summary>
public partial class GameWindowNative : GameWindow
{
    public GameWindowNative(GameWindowSettings gameWindowSettings, NativeWindowSettings nativeWindowSettings) : base(gameWindowSettings, nativeWindowSettings)
    {
        // A Wayland window cannot place itself; elsewhere it opens at the origin of the screen.
        if (!RuntimeEnv.IsWaylandSession) Location = new Vector2i(0, 0);
    }
}
