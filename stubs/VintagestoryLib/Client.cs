/*
 * Stand-in for the game engine's client shell (Vintagestory.Client): the program that opens the
 * window, the screen manager that renders the current screen each frame, the main menu and the
 * running game's screens, and the render API mods draw and upload meshes through. Patch.cs edits
 * the start, render, menu and upload methods, so those keep the shapes it checks.
 */
using OpenTK.Graphics.OpenGL;
using OpenTK.Mathematics;
using OpenTK.Windowing.Common;
using OpenTK.Windowing.Desktop;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;
using Vintagestory.Common;

namespace Vintagestory.Client;

/// <summary>The client's command line.</summary>
public partial class ClientProgramArgs
{
    public string DataPath;
    public string[] AddModPath = [];
}

/// <summary>Opens the game window on the desktop platform and runs the screens in it.</summary>
public partial class ClientProgram(ILogger logger)
{
    public ScreenManager screenManager;

    public void Start(ClientProgramArgs args, string[] rawArgs)
    {
        logger.Notification("Client starting{0}", RuntimeEnv.IsWaylandSession ? " on Wayland" : "");
        ClientPlatformWindows platform = new ClientPlatformWindows(logger);
        GameWindowNative gamewindow = new GameWindowNative(GameWindowSettings.Default, new NativeWindowSettings
        {
            Title = "Client",
            ClientSize = new Vector2i(ClientSettings.ScreenWidth, ClientSettings.ScreenHeight),
            WindowState = ClientSettings.GameWindowMode == 1 ? WindowState.Fullscreen : WindowState.Normal
        });
        platform.window = gamewindow;
        logger.Notification("Window {0}x{1}", gamewindow.ClientSize.X, gamewindow.ClientSize.Y);
        screenManager = new ScreenManager(platform, args);
        if (ClientSettings.GameWindowMode == 2) gamewindow.WindowState = WindowState.Maximized;
        screenManager.Start();
        platform.Start();
        gamewindow.Run();
    }
}

/// <summary>Renders the current screen each frame and switches between menu and game.</summary>
public partial class ScreenManager
{
    public static FrameProfilerUtil FrameProfiler = new();
    public static ClientPlatformAbstract Platform;
    public ClientPlatformAbstract GamePlatform;
    public ClientProgramArgs args;
    internal ICoreClientAPI api;
    internal List<ModContainer> verifiedMods = new();
    internal GuiScreen CurrentScreen, mainScreen;
    public ClientMain runningGame;

    public ScreenManager(ClientPlatformAbstract platform, ClientProgramArgs args)
    {
        Platform = GamePlatform = platform;
        this.args = args;
        platform.OnRenderFrame = Render;
    }

    public void Start() => initMainMenu();

    void initMainMenu()
    {
        CurrentScreen = mainScreen = new GuiScreenMainMenu(this);
    }

    /// <summary>Leaves the menu for a new game, the first stage of loading it.</summary>
    public void DoGameInitStage1()
    {
        runningGame = new ClientMain(GamePlatform);
        CurrentScreen = new GuiScreenRunningGame(this, runningGame);
    }

    public void Render(float dt)
    {
        int width = GamePlatform.WindowSize.Width;
        int height = GamePlatform.WindowSize.Height;
        if (width == 0 || height == 0) return;
        GamePlatform.LoadFrameBuffer(EnumFrameBuffer.Primary);
        CurrentScreen.RenderToPrimary(dt);
        GamePlatform.RenderPostprocessingEffects(null);
        GamePlatform.RenderFinalComposition();
        GamePlatform.BlitPrimaryToDefault();
        CurrentScreen.RenderAfterBlit(dt);
        CurrentScreen.RenderToDefaultFramebuffer(dt);
    }
}

/// <summary>A screen the manager shows: draws in three places of the frame and takes clicks.</summary>
public partial class GuiScreen(ScreenManager screenManager)
{
    public ScreenManager ScreenManager = screenManager;
    public virtual void RenderToPrimary(float dt) { }
    public virtual void RenderAfterBlit(float dt) { }
    public virtual void RenderToDefaultFramebuffer(float dt) { }
    public virtual void OnMouseDown(MouseEvent e) { }
    public virtual void OnMouseUp(MouseEvent e) { }
}

public partial class GuiScreenMainMenu(ScreenManager screenManager) : GuiScreen(screenManager)
{
    public readonly GuiCompositeMainMenuLeft guiMainmenuLeft = new(screenManager);
    long ellapsedMs;

    public override void RenderToDefaultFramebuffer(float dt)
    {
        ellapsedMs += (long) (dt * 1000);
        guiMainmenuLeft.Render(dt, ellapsedMs, true, false);
    }
}

/// <summary>The main menu's left side over its background.</summary>
public partial class GuiCompositeMainMenuLeft(ScreenManager screenManager)
{
    public LoadedTexture bgTex = new();
    static readonly Vec4f Dark = new(0, 0, 0, 0.5f);

    public void Render(float dt, long ellapsedMs, bool onMainScreen, bool darken)
    {
        IRenderAPI render = screenManager.api?.Render;
        if (render == null) return;
        int width = screenManager.GamePlatform.WindowSize.Width, height = screenManager.GamePlatform.WindowSize.Height;
        render.Render2DTexture(bgTex.TextureId, 0, 0, width, height, 10, null);
        if (darken || !onMainScreen) render.Render2DTexture(0, 0, 0, width, height, 20, Dark);
    }
}

/// <summary>The screen of a running game: the game renders the frame.</summary>
public partial class GuiScreenRunningGame(ScreenManager screenManager, ClientMain runningGame) : GuiScreen(screenManager)
{
    public ClientMain runningGame = runningGame;
    bool renderingHandedOver;

    public override void RenderToPrimary(float dt)
    {
        if (!renderingHandedOver) handOverRenderingToRunningGame();
        runningGame.MainGameLoop(dt);
    }

    public override void RenderAfterBlit(float dt) => runningGame.TriggerRenderStage(EnumRenderStage.AfterBlit, dt);

    public override void RenderToDefaultFramebuffer(float dt) => runningGame.RenderToDefaultFramebuffer(dt);

    void handOverRenderingToRunningGame() => renderingHandedOver = true;

    public override void OnMouseDown(MouseEvent e)
    {
        ScreenManager.FrameProfiler.Begin();
        runningGame.eventApi.TriggerMouse(e, true);
        ScreenManager.FrameProfiler.End();
    }

    public override void OnMouseUp(MouseEvent e)
    {
        ScreenManager.FrameProfiler.Begin();
        runningGame.eventApi.TriggerMouse(e, false);
        ScreenManager.FrameProfiler.End();
    }
}

/// <summary>A page host for the settings dialog on the main menu.</summary>
public partial class GuiScreenSettings(ScreenManager screenManager) : GuiScreen(screenManager), IGameSettingsHandler
{
    public GuiComposer Composer;
    public bool IsIngame => false;
    public void LoadComposer(GuiComposer composer) => Composer = composer;
}

/// <summary>What mods draw and upload meshes through.</summary>
public partial class RenderAPIBase(ClientPlatformAbstract platform) : IRenderAPI
{
    public int TextureId2D;

    public void Render2DTexture(int textureId, float x, float y, float width, float height, float z = 50, Vec4f color = null)
    {
        BindTexture2d(textureId);
        platform.DrawCalls++;
    }

    public void BindTexture2d(int textureId)
    {
        TextureId2D = textureId;
        GL.BindTexture(TextureTarget.Texture2D, textureId);
    }

    public MeshRef UploadMesh(MeshData data) => platform.UploadMesh(data);

    /// <summary>One mesh per texture, so each part draws with its own texture bound.</summary>
    public MultiTextureMeshRef UploadMultiTextureMesh(MeshData data)
    {
        MeshData[] parts = SplitByTexture(data);
        MeshRef[] meshrefs = new MeshRef[parts.Length];
        for (int i = 0; i < parts.Length; i++) meshrefs[i] = UploadMesh(parts[i]);
        return new MultiTextureMeshRef(meshrefs, data.TextureIds);
    }

    static MeshData[] SplitByTexture(MeshData data) => [.. Enumerable.Range(0, Math.Max(1, data.TextureIds.Length)).Select(t =>
    {
        int[] vertices = [.. Enumerable.Range(0, data.VerticesCount).Where(v => (v < data.TextureIndices.Length ? data.TextureIndices[v] : 0) == t)];
        return new MeshData { xyz = [.. vertices.SelectMany(v => data.xyz.Skip(v * 3).Take(3))], VerticesCount = vertices.Length, TextureIds = data.TextureIds.Skip(t).Take(1).ToArray() };
    })];

    public void UpdateMesh(MeshRef meshRef, MeshData updatedata) => platform.UpdateMesh(meshRef, updatedata);
}
