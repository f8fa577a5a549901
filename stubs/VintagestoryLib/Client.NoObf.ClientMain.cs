/*
 * Stand-in for the game engine's client core (Vintagestory.Client.NoObf): ClientMain with its
 * main-thread tasks, game loop and render stages, the client systems, event managers, player
 * modes, settings and the entity and debug systems. The methods Patch.cs edits keep the shapes it
 * checks; the rest is the plain work the client does there.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.Common;

namespace Vintagestory.Client.NoObf;

/// <summary>A task queued for the main thread, with the code the profiler marks it by.</summary>
public partial class ClientTask
{
    public Action Action;
    public string Code;
}

/// <summary>The running client: world, systems, queues and the main loop.</summary>
public partial class ClientMain
{
    public readonly ClientWorldMap WorldMap = new();
    public readonly ClientEventManager eventManager = new();
    public readonly ClientEventAPI eventApi = new();
    public readonly ClientWorldPlayerData PlayerData = new();
    public readonly ChunkTesselator TerrainChunkTesselator = new();
    public readonly List<ClientSystem> clientSystems = new();
    public readonly Dictionary<long, Entity> LoadedEntities = new();
    public readonly Dictionary<int, Action<Packet_Server>> PacketHandlers = new();
    public readonly List<object> SentPackets = new();
    public readonly FrustumCuller frustumCuller = new();
    public ClientPlatformAbstract Platform;
    internal ChunkRenderer chunkRenderer;
    public ILogger Logger = new ConsoleLogger();
    public ItemSlot ActiveSlot = new();
    public Vec3d CameraPos = new();
    public bool ShouldTesselateTerrain = true, extendedDebugInfo, disposed;
    public long ElapsedMilliseconds;
    public double MouseDeltaX, MouseDeltaY, mouseYaw, DropShadowIntensity = 1;
    /// <summary>The camera's pitch: π looks level, as the game's camera (and the mods that set it) has it.</summary>
    public double mousePitch = Math.PI;

    internal readonly object dirtyChunksLock = new(), dirtyChunksPriorityLock = new(), mainThreadTasksLock = new();
    internal Queue<long> dirtyChunks = new(), dirtyChunksPriority = new();
    readonly Queue<ClientTask> mainThreadTasks = new();

    public ClientMain(ClientPlatformAbstract platform)
    {
        Platform = platform;
        WorldMap.game = this;
        platform.OnMouseMoved = (dx, dy) => { MouseDeltaX += dx; MouseDeltaY += dy; };
        chunkRenderer = new ChunkRenderer([0], this);
        clientSystems.Add(new ChunkTesselatorManager(this));
        clientSystems.Add(new SystemRenderTerrain(this));
        clientSystems.Add(new SystemUnloadChunks(this));
        clientSystems.Add(new SystemRenderEntities(this));
        clientSystems.Add(new SystemRenderParticles(this));
        clientSystems.Add(new SystemMouseInWorldInteractions(this));
        clientSystems.Add(new ClientSystemStartup(this));
        clientSystems.Add(new ClientSystemEntities(this));
        clientSystems.Add(new SystemHighlightBlocks(this));
    }

    public void EnqueueMainThreadTask(Action action, string code)
    {
        lock (mainThreadTasksLock) mainThreadTasks.Enqueue(new ClientTask { Action = action, Code = code });
    }

    public void SendPacketClient(object packet) => SentPackets.Add(packet);

    public void HandlePacket(Packet_Server packet) => PacketHandlers.GetValueOrDefault(packet.Id)?.Invoke(packet);

    /// <summary>Runs the tasks queued before this call; ones they queue wait for the next frame.</summary>
    internal void ExecuteMainThreadTasks(float dt)
    {
        int count;
        lock (mainThreadTasksLock) count = mainThreadTasks.Count;
        while (count-- > 0)
        {
            ClientTask task;
            lock (mainThreadTasksLock) task = mainThreadTasks.Dequeue();
            task.Action();
            if (extendedDebugInfo) ScreenManager.FrameProfiler.Mark(task.Code);
        }
    }

    /// <summary>One frame: tasks, systems, ticks, then the world's render stages.</summary>
    public void MainGameLoop(float dt)
    {
        ElapsedMilliseconds += (long) (dt * 1000);
        ExecuteMainThreadTasks(dt);
        foreach (ClientSystem system in clientSystems) system.OnBeforeFrame(dt);
        eventManager.TriggerGameTick(ElapsedMilliseconds, null);
        eventApi.TriggerFrame(dt);
        UpdateCameraYawPitch(dt);
        // The camera follows the player in first person: its origin is the player's position, the eyes above it.
        if (player?.Entity is { } self) CameraPos = self.CameraPos.Set(self.Pos.X, self.Pos.Y, self.Pos.Z);
        MainRenderLoop(dt);
    }

    void MainRenderLoop(float dt)
    {
        TriggerRenderStage(EnumRenderStage.Before, dt);
        if (DropShadowIntensity > 0.01)
        {
            TriggerRenderStage(EnumRenderStage.ShadowFar, dt);
            TriggerRenderStage(EnumRenderStage.ShadowFarDone, dt);
            TriggerRenderStage(EnumRenderStage.ShadowNear, dt);
            TriggerRenderStage(EnumRenderStage.ShadowNearDone, dt);
        }
        TriggerRenderStage(EnumRenderStage.Opaque, dt);
        TriggerRenderStage(EnumRenderStage.OIT, dt);
        TriggerRenderStage(EnumRenderStage.AfterOIT, dt);
    }

    public void TriggerRenderStage(EnumRenderStage stage, float dt) => eventManager.TriggerRenderStage(stage, dt);

    /// <summary>The GUI stages, drawn into the window's framebuffer, then the Done stage that closes the frame.</summary>
    public void RenderToDefaultFramebuffer(float dt)
    {
        Platform.CurrentFrameBuffer = null;
        TriggerRenderStage(EnumRenderStage.Ortho, dt);
        TriggerRenderStage(EnumRenderStage.AfterFinalComposition, dt);
        TriggerRenderStage(EnumRenderStage.Done, dt);
    }

    /// <summary>Places the active stack's block at the selection, if it holds a block.</summary>
    public bool OnPlayerTryPlace(BlockSelection blockSel, ref string failureCode)
    {
        ItemStack itemstack = ActiveSlot.Itemstack;
        if (itemstack == null)
        {
            failureCode = "nothingtoplace";
            return false;
        }
        if (itemstack.Class == EnumItemClass.Block)
        {
            WorldMap.SetBlockId(blockSel.Position, itemstack.Id);
            WorldMap.MarkBlockDirty(blockSel.Position, null);
            return true;
        }
        failureCode = "notablock";
        return false;
    }

    /// <summary>Breaks the selected block unless it is air, telling the mods which block it was.</summary>
    public void OnPlayerTryDestroyBlock(BlockSelection blockSel)
    {
        BlockPos pos = blockSel.Position;
        int oldBlockId = WorldMap.GetBlockId(pos);
        bool ok = true;
        if (oldBlockId == 0) ok = false;
        if (ok)
        {
            WorldMap.SetBlockId(pos, 0);
            WorldMap.MarkBlockDirty(pos, null);
            ((ClientApi) (object) api).Event.TriggerBlockChanged(pos, GetBlock(oldBlockId));
        }
        Logger.Debug("Break {0} at {1},{2},{3}: {4}", oldBlockId, pos.X, pos.Y, pos.Z, ok);
    }

    /// <summary>Turns the mouse movement since the last frame into yaw and pitch.</summary>
    internal void UpdateCameraYawPitch(float dt)
    {
        double fac = ClientSettings.MouseSensivity / 100.0;
        mouseYaw -= fac * MouseDeltaX * 0.01;
        mousePitch += fac * MouseDeltaY * 0.01;
        MouseDeltaX = 0;
        MouseDeltaY = 0;
    }

    /// <summary>Copies part of one texture into another through a temporary framebuffer.</summary>
    public void RenderTextureIntoTexture(LoadedTexture fromTexture, float sourceX, float sourceY, float sourceWidth, float sourceHeight, LoadedTexture intoTexture, float targetX, float targetY, float alphaTest = 0.005f)
    {
        FrameBufferRef fb = Platform.CreateFramebuffer(intoTexture);
        RenderTextureIntoFrameBuffer(0, fromTexture, sourceX, sourceY, sourceWidth, sourceHeight, fb, targetX, targetY, alphaTest);
        Platform.DestroyFrameBuffer(fb);
    }

    /// <summary>Draws part of a texture into a framebuffer, unless the client is shutting down.</summary>
    public void RenderTextureIntoFrameBuffer(int atlasTextureId, LoadedTexture fromTexture, float sourceX, float sourceY, float sourceWidth, float sourceHeight, FrameBufferRef fb, float targetX, float targetY, float alphaTest = 0.005f)
    {
        if (!disposed)
        {
            Platform.CurrentFrameBuffer = fb;
            Platform.BlitTexture(fromTexture.TextureId, sourceX, sourceY, sourceWidth, sourceHeight, targetX, targetY);
            Platform.CurrentFrameBuffer = null;
        }
    }
}

/// <summary>Writes the client's log lines to the console, debug lines only when verbose.</summary>
public partial class ConsoleLogger : ILogger
{
    public bool Verbose;

    public void Log(string level, string format, params object[] args)
    {
        if (Verbose || level != "Debug") Console.WriteLine($"[{level}] " + (args.Length == 0 ? format : string.Format(format, args)));
    }
}

/// <summary>A part of the client with its own frame, tick and level hooks.</summary>
public abstract partial class ClientSystem(ClientMain game)
{
    internal ClientMain game = game;
    public abstract string Name { get; }
    public virtual int SeperateThreadTickIntervalMs() => -1;
    public virtual void OnSeperateThreadGameTick(float dt) { }
    public virtual void OnBeforeFrame(float dt) { }
    public virtual void OnLevelFinalize() { }
}

/// <summary>Ticks every loaded entity.</summary>
public partial class ClientSystemEntities(ClientMain game) : ClientSystem(game)
{
    public override string Name => "ent";

    public void OnGameTick(float dt)
    {
        foreach (Entity entity in game.LoadedEntities.Values) entity.OnGameTick(dt);
    }

    public override void OnBeforeFrame(float dt) => OnGameTick(dt);
}

/// <summary>Finishes the level once the server says it is ready.</summary>
public partial class ClientSystemStartup : ClientSystem
{
    public ClientSystemStartup(ClientMain game) : base(game) => game.PacketHandlers[Packet_ServerIdEnum.LevelFinalize] = HandleLevelFinalize;

    public override string Name => "startup";

    void HandleLevelFinalize(Packet_Server packet)
    {
        foreach (ClientSystem system in game.clientSystems) system.OnLevelFinalize();
        game.eventApi.TriggerLevelFinalize();
    }
}

/// <summary>Marks the entities in view as rendered and draws them.</summary>
public partial class SystemRenderEntities : ClientSystem
{
    static int renderedEntities;

    public SystemRenderEntities(ClientMain game) : base(game)
    {
        game.eventManager.RegisterRenderer(OnBeforeRender, EnumRenderStage.Before, "reen-before", 0.4);
        game.eventManager.RegisterRenderer(OnRenderOpaque3D, EnumRenderStage.Opaque, "reen-op", 0.4);
        game.eventManager.RegisterRenderer(OnRenderAfterOIT, EnumRenderStage.AfterOIT, "reen-aoit", 0.4);
    }

    public override string Name => "reen";

    public void OnBeforeRender(float dt)
    {
        Entity[] entities = game.LoadedEntities.Values.ToArray();
        Vec3d cameraPos = game.CameraPos;
        for (int i = 0; i < entities.Length; i++)
        {
            Entity entity = entities[i];
            entity.IsRendered = false;
            if (!game.frustumCuller.SphereInFrustum(entity.Pos.X - cameraPos.X, entity.Pos.Y - cameraPos.Y, entity.Pos.Z - cameraPos.Z, 3)) continue;
            entity.IsRendered = true;
        }
    }

    public void OnRenderOpaque3D(float dt)
    {
        renderedEntities = 0;
        foreach (Entity entity in game.LoadedEntities.Values)
            if (entity.IsRendered) renderedEntities++;
    }

    public void OnRenderAfterOIT(float dt) => game.Platform.GlToggleBlend(true, EnumBlendMode.Standard);
}

/// <summary>Whether a sphere, relative to the camera, lies within the view distance.</summary>
public partial class FrustumCuller
{
    public bool SphereInFrustum(double x, double y, double z, double radius)
        => Math.Sqrt(x * x + y * y + z * z) - radius <= ClientSettings.ViewDistance;
}

/// <summary>The debug overlay with its frame time graph: a HUD the world loads, drawn at the ortho stage.</summary>
public partial class HudDebugScreen(ClientMain game) : GuiDialog((ICoreClientAPI) (object) game.api)
{
    public override string ToggleKeyCombinationCode => "fpsgraph";
    public override EnumDialogType DialogType => EnumDialogType.HUD;

    internal bool displayFullDebugInfo, displayOnlyFpsDebugInfo;
    internal readonly Queue<float> frameTimes = new();
    public int GraphPoints;

    public void OnRenderGUI(float dt)
    {
        frameTimes.Enqueue(dt);
        if (frameTimes.Count > 300) frameTimes.Dequeue();
        if (!displayOnlyFpsDebugInfo && !displayFullDebugInfo) return;
        DrawGraph(dt);
        game.Platform.GLLineWidth(1);
    }

    void DrawGraph(float dt) => GraphPoints = frameTimes.Count;
}

/// <summary>A renderer registered for one stage, with the name the profiler marks it by.</summary>
public partial class RenderHandler
{
    public IRenderer Renderer;
    public string ProfilingName;
}

/// <summary>Runs a system's render method as a renderer.</summary>
public partial class SystemRenderer(Action<float> render, double order) : IRenderer
{
    public double RenderOrder => order;
    public int RenderRange => 0;
    public void OnRenderFrame(float deltaTime, EnumRenderStage stage) => render(deltaTime);
    public void Dispose() { }
}

/// <summary>The client's engine-side events: renderers by stage, chunk events, shader reloads.</summary>
public partial class ClientEventManager : EventManager
{
    public readonly List<RenderHandler>[] renderersByStage = Enum.GetValues<EnumRenderStage>().Select(_ => new List<RenderHandler>()).ToArray();
    public bool profileRenderers;

    public event Func<bool> ReloadShader;
    public event Action<Vec3i, int> OnChunkRetesselated;
    public event Action<Vec3i, ClientChunk, EnumChunkDirtyReason> OnChunkDirty;

    public bool TriggerReloadShaders() => ReloadShader?.GetInvocationList().All(h => ((Func<bool>) h)()) ?? true;

    public void RegisterRenderer(IRenderer renderer, EnumRenderStage stage, string profilingName)
    {
        var list = renderersByStage[(int) stage];
        list.Add(new RenderHandler { Renderer = renderer, ProfilingName = profilingName });
        list.Sort((a, b) => a.Renderer.RenderOrder.CompareTo(b.Renderer.RenderOrder));
    }

    public void RegisterRenderer(Action<float> render, EnumRenderStage stage, string profilingName, double order)
        => RegisterRenderer(new SystemRenderer(render, order), stage, profilingName);

    public void UnregisterRenderer(IRenderer renderer, EnumRenderStage stage) => renderersByStage[(int) stage].RemoveAll(h => h.Renderer == renderer);

    /// <summary>Runs the stage's renderers in order, marking each on the profiler when asked.</summary>
    public void TriggerRenderStage(EnumRenderStage stage, float dt)
    {
        foreach (RenderHandler handler in renderersByStage[(int) stage].ToArray())
        {
            if (profileRenderers)
            {
                handler.Renderer.OnRenderFrame(dt, stage);
                ScreenManager.FrameProfiler.Mark(handler.ProfilingName);
            }
            else handler.Renderer.OnRenderFrame(dt, stage);
        }
    }

    public void TriggerChunkRetesselated(Vec3i chunkCoord, ClientChunk chunk)
    {
        chunk.OnRetesselated?.Invoke();
        chunk.OnRetesselated = null;
        OnChunkRetesselated?.Invoke(chunkCoord, chunk.quantityDrawn);
    }

    public void TriggerChunkDirty(Vec3i chunkCoord, ClientChunk chunk, EnumChunkDirtyReason reason) => OnChunkDirty?.Invoke(chunkCoord, chunk, reason);
}

/// <summary>The mod-facing client events, each handler called in turn.</summary>
public partial class ClientEventAPI
{
    readonly List<Action<float>> frameHandlers = new();
    readonly List<Action<bool>> levelFinalizeHandlers = new();
    public Action AfterLevelFinalize;

    public void RegisterOnFrame(Action<float> handler) => frameHandlers.Add(handler);
    public void RegisterLevelFinalize(Action<bool> handler) => levelFinalizeHandlers.Add(handler);

    readonly List<Action<(MouseEvent Event, bool Down)>> mouseHandlers = new();

    public void RegisterMouse(Action<(MouseEvent Event, bool Down)> handler) => mouseHandlers.Add(handler);
    internal void TriggerFrame(float dt) => Trigger(frameHandlers, "frame", dt, null);
    internal void TriggerMouse(MouseEvent e, bool down) => Trigger(mouseHandlers, down ? "mousedown" : "mouseup", (e, down), null);
    internal void TriggerLevelFinalize() => Trigger(levelFinalizeHandlers, "levelfinalize", true, AfterLevelFinalize);

    void Trigger<T>(List<Action<T>> handlers, string eventName, T arg, Action afterAll)
    {
        foreach (Action<T> handler in handlers.ToArray()) handler(arg);
        afterAll?.Invoke();
    }
}

/// <summary>The player's game mode, movement and view distance as the server last approved them.</summary>
public partial class ClientWorldPlayerData
{
    public EnumGameMode CurrentGameMode;
    public EnumFreeMovAxisLock FreeMovePlaneLock;
    public float MoveSpeedMultiplier = 1, PickingRange = 4.5f;
    public bool FreeMove, NoClip, AreaSelectionMode;
    public int LastApprovedViewDistance;

    /// <summary>Asks the server for a mode, with the view distance from the settings.</summary>
    public void RequestMode(ClientMain game, float moveSpeed, float pickRange, EnumGameMode mode, bool freeMove, bool noClip, EnumFreeMovAxisLock axisLock, bool areaSelectionMode)
    {
        game.SendPacketClient(new Packet_PlayerMode
        {
            GameMode = (int) mode, MoveSpeed = moveSpeed, PickingRange = pickRange, FreeMove = freeMove, NoClip = noClip,
            ViewDistance = ClientSettings.ViewDistance, FreeMovePlaneLock = (int) axisLock, AreaSelectionMode = areaSelectionMode
        });
    }

    /// <summary>Takes the mode the server approved, telling the player when it lowered the view distance.</summary>
    public void UpdateFromPacket(ClientMain game, Packet_PlayerMode mode)
    {
        CurrentGameMode = (EnumGameMode) mode.GameMode;
        MoveSpeedMultiplier = mode.MoveSpeed;
        PickingRange = mode.PickingRange;
        FreeMove = mode.FreeMove;
        NoClip = mode.NoClip;
        FreeMovePlaneLock = (EnumFreeMovAxisLock) mode.FreeMovePlaneLock;
        AreaSelectionMode = mode.AreaSelectionMode;
        int before = LastApprovedViewDistance;
        LastApprovedViewDistance = mode.ViewDistance;
        if (mode.ViewDistance < ClientSettings.ViewDistance && mode.ViewDistance != before)
            game.Logger.Notification("Server limits the view distance to {0}", LastApprovedViewDistance);
    }
}

/// <summary>The client settings, held in memory.</summary>
public partial class ClientSettings
{
    public static int ViewDistance { get; set; } = 256;
    public static int GameWindowMode { get; set; }
    public static float GUIScale { get; set; } = 1;
    public static bool DeveloperMode { get; set; }
    public static int MouseSensivity { get; set; } = 50;
    public static float SSAA { get; set; } = 1;
    public static int ShadowMapQuality { get; set; } = 1;
    public static int SSAOQuality { get; set; }
    public static int ScreenWidth { get; set; } = 1280;
    public static int ScreenHeight { get; set; } = 720;
}

public partial class ClientSettings
{
    public static int MouseWheelSensivity { get; set; } = 100;
    public static int MouseSmoothing { get; set; }
}
