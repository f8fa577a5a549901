/*
 * Stand-in for the game engine's client shell at run time, the game stand-in's part: the screen
 * manager loads the mods before the main menu, runs frames as the typed input asks, enters a world
 * with the integrated server in the same process and leaves it again; the client API mods get
 * (input with hot keys, GUI lists, settings, network), the escape menu and the main menu's
 * settings screen, and the typed commands that drive dialogs by their elements' keys.
 */
using ImageSurface = Cairo.ImageSurface;
using System.Reflection;
using System.Text.Json;
using OpenTK.Mathematics;
using OpenTK.Windowing.Common;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.Client.NoObf;
using Vintagestory.Common;
using Vintagestory.Server;

namespace Vintagestory.Client.NoObf
{
    public partial class ClientSettings
    {
        /// <summary>Mod folders, relative to the program's folder when not rooted: its own and the data folder's.</summary>
        public static List<string> ModPaths { get; set; } = ["Mods", GamePaths.DataPathMods];
        /// <summary>Mods not to load: an id, or id@version.</summary>
        public static List<string> DisabledMods { get; set; } = [];

        static string FilePath => Path.Combine(GamePaths.DataPath, "clientsettings.json");
        static IEnumerable<PropertyInfo> Stored => typeof(ClientSettings).GetProperties(BindingFlags.Public | BindingFlags.Static).Where(p => p.CanWrite);

        /// <summary>Reads clientsettings.json from the data folder; a setting it lacks keeps its default.</summary>
        public static void Load()
        {
            if (!File.Exists(FilePath)) return;
            using JsonDocument document = JsonDocument.Parse(File.ReadAllText(FilePath));
            foreach (PropertyInfo setting in Stored)
                if (document.RootElement.TryGetProperty(JsonNamingPolicy.CamelCase.ConvertName(setting.Name), out JsonElement value))
                    setting.SetValue(null, value.Deserialize(setting.PropertyType));
        }

        /// <summary>Writes every setting to clientsettings.json, by its name in camel case.</summary>
        public static void Save() => File.WriteAllText(FilePath, JsonSerializer.Serialize(
            Stored.ToDictionary(p => JsonNamingPolicy.CamelCase.ConvertName(p.Name), p => p.GetValue(null)), new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>The tesselator mods are handed: a shape's elements as boxes, in sixteenths of a block.</summary>
    public partial class ShapeTesselator : Facade
    {
        /// <summary>A block's mesh: the stand-in's blocks are whole cubes, none with glowing vertices.</summary>
        public void TesselateBlock(Block block, out MeshData modeldata) => modeldata = CubeMeshUtil.GetCubeOnlyScaleXyz(0.5f, 0.5f, new Vec3f(0.5f, 0.5f, 0.5f));

        public void TesselateShape(TesselationMetaData meta, Shape shapeBase, out MeshData modeldata)
        {
            modeldata = new MeshData(24, 36);
            foreach (ShapeElement element in shapeBase.Elements)
            {
                if (meta.SelectiveElements is { } only && !only.Contains(element.Name)) continue;
                var (from, to) = (element.From, element.To);
                modeldata.AddMeshData(CubeMeshUtil.GetCubeOnlyScaleXyz(0.5f, 0.5f, new Vec3f(0.5f, 0.5f, 0.5f))
                    .Scale((float) (to[0] - from[0]) / 16, (float) (to[1] - from[1]) / 16, (float) (to[2] - from[2]) / 16)
                    .Translate((float) from[0] / 16, (float) from[1] / 16, (float) from[2] / 16));
            }
        }
    }

    /// <summary>The escape menu: its own buttons, or the settings pages when asked for them; the single player game pauses under it.</summary>
    public partial class GuiDialogEscapeMenu : GuiDialog, IGameSettingsHandler
    {
        readonly Action leave;
        /// <summary>The settings dialog the Settings button opens.</summary>
        internal readonly GuiCompositeSettings gameSettingsMenu;

        public GuiDialogEscapeMenu(ICoreClientAPI capi, Action leave) : base(capi)
        {
            this.leave = leave;
            gameSettingsMenu = new GuiCompositeSettings(this);
        }

        public override string ToggleKeyCombinationCode => "escapemenudialog";
        public bool IsIngame => true;
        public void LoadComposer(GuiComposer composer) => SingleComposer = composer;

        public override void OnGuiOpened()
        {
            capi.PauseGame(true);
            SingleComposer = capi.Gui.CreateCompo("escapemenu", ElementStdBounds.AutosizedMainDialog)
                .AddSmallButton(Lang.Get("Return to game"), () => TryClose(), ElementBounds.Fixed(0, 0, 300, 40), key: "back")
                .AddSmallButton(Lang.Get("Settings"), () => { gameSettingsMenu.Open(); return true; }, ElementBounds.Fixed(0, 50, 300, 40), key: "settings")
                .AddSmallButton(Lang.Get("Leave world"), () => { leave(); return true; }, ElementBounds.Fixed(0, 100, 300, 40), key: "leave")
                .Compose();
        }

        public override void OnGuiClosed() => capi.PauseGame(false);
    }

    public partial class GuiCompositeSettings
    {
        /// <summary>Shows the first page, as the settings button does.</summary>
        public void Open() => OnGraphicsOptions(true);
    }

    public partial class ClientMain
    {
        internal ICoreClientAPI api;

        /// <summary>Leaves the world for the main menu, after the frame that asks for it.</summary>
        public void DestroyGameSession(bool gotDisconnected) => ScreenManager.EnqueueMainThreadTask(((ClientApi) (object) api).screenManager.LeaveWorld);

        /// <summary>A chunk from the server replaces the one at its place.</summary>
        internal void HandleChunk(Packet_Server packet)
            => WorldMap.OverloadChunkMT(packet.Chunk, new ClientChunk { Blocks = packet.Chunk.Blocks });

        /// <summary>
        /// An entity's body as the game gives it: a plain shape of boxes, drawn by the content's renderer of that class (found by
        /// name, as the class registry would), loaded in the client's world; one the server spawned is announced to the mods.
        /// </summary>
        internal void AddEntity(API.Common.Entities.Entity entity, string renderer, bool spawned = false)
        {
            entity.Properties.Client = new() { LoadedShapeForEntity = new() { Elements = [new() { Name = "Body", From = [4, 0, 6], To = [12, 22, 10] }, new() { Name = "Head", From = [4, 22, 4], To = [12, 30, 12] }] } };
            entity.Properties.Client.Renderer = (EntityRenderer) Activator.CreateInstance(Type.GetType("Vintagestory.GameContent." + renderer + ", VSEssentials", true), entity, api);
            LoadedEntities[entity.EntityId] = entity;
            if (spawned) ((ClientApi) (object) api).Event.TriggerEntitySpawn(entity);
        }
    }

    /// <summary>The engine's atlas manager is what the game hands mods as an atlas, so the API's atlases are hosts of this class.</summary>
    public partial class TextureAtlasManager : Facade;
}

namespace Vintagestory.Client
{
    /// <summary>What the client side hands a mod, at the main menu and in a world.</summary>
    public class ClientApi : CoreApi
    {
        internal ScreenManager screenManager;
        internal ClientMain game;
        static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        public IInputAPI Input;
        public ISettings Settings;
        public IGuiAPI Gui;
        public IClientNetworkAPI Network;
        public IRenderAPI Render;
        public ITextureAtlasAPI BlockTextureAtlas, ItemTextureAtlas, EntityTextureAtlas;
        public IAmbientManager Ambient = (IAmbientManager) (object) Create<IAmbientManager, Ambient>();
        public ITesselatorManager TesselatorManager = (ITesselatorManager) (object) Create<ITesselatorManager, Tesselators>();
        public ITesselatorAPI Tesselator = (ITesselatorAPI) (object) Create<ITesselatorAPI, ShapeTesselator>();
        public bool IsGamePaused, OpenedToLan, HideGuis;

        public EnumAppSide Side => EnumAppSide.Client;
        public long ElapsedMilliseconds => clock.ElapsedMilliseconds;
        public long InWorldEllapsedMilliseconds => game?.ElapsedMilliseconds ?? 0;
        public bool IsSinglePlayer => true;
        public void PauseGame(bool paused) => IsGamePaused = paused;

        /// <summary>A line in the chat, which the stand-in prints.</summary>
        public void ShowChatMessage(string message) => ReceiveChat(GlobalConstants.GeneralChatGroup, message, EnumChatType.Notification, null);

        internal void ReceiveChat(int groupId, string message, EnumChatType type, string data)
        {
            Logger.Log("Chat", message.Replace("{", "{{").Replace("}", "}}"));
            Event.TriggerChat(groupId, message, type, data);
        }

        public void SendChatMessage(string message) => screenManager.Chat(message);

        /// <summary>The API of the main menu, or with a game, the one of that world.</summary>
        internal static ClientApi For(ScreenManager screens, ClientMain game, ILogger logger, IModLoader mods)
        {
            var api = Create<ICoreClientAPI, ClientApi>();
            var capi = (ICoreClientAPI) (object) api;
            api.screenManager = screens;
            api.game = game;
            api.Logger = logger;
            api.ModLoader = mods;
            api.ChatCommands = Create<IChatCommandApi, ChatCommandApi>() as IChatCommandApi;
            api.Assets = GameAssets.For(mods.Mods);
            api.Event = Create<IClientEventAPI, GameEvents>();
            api.Event.logger = logger;
            api.Event.enqueue = game != null ? game.EnqueueMainThreadTask : (action, code) => ScreenManager.EnqueueMainThreadTask(action);
            // In a world, the listeners run in the game's own tick; at the menu, in the screen manager's.
            api.Event.renderers = game?.eventManager ?? new ClientEventManager();
            if (game != null)
            {
                api.Event.ticks = game.eventManager;
                api.Event.clock = () => game.ElapsedMilliseconds;
            }
            else api.Event.clock = () => screens.menuMilliseconds;
            api.Render = new RenderAPIBase(screens.GamePlatform);
            api.BlockTextureAtlas = TextureAtlas.For(capi);
            api.ItemTextureAtlas = TextureAtlas.For(capi);
            api.EntityTextureAtlas = TextureAtlas.For(capi);
            var input = Create<IInputAPI, GameInput>();
            input.platform = screens.GamePlatform;
            input.game = game;
            api.Input = (IInputAPI) (object) input;
            var gui = Create<IGuiAPI, GameGui>();
            gui.capi = capi;
            api.Gui = (IGuiAPI) (object) gui;
            api.Settings = (ISettings) (object) GameSettings.Shared;
            var world = Create<IClientWorldAccessor, GameWorld>();
            world.Api = capi;
            world.Calendar = GameWorld.CalendarFor(api.Event);
            api.World = (IWorldAccessor) (object) world;
            return api;
        }
    }

    /// <summary>Mouse and hot keys: registered hot keys go to the shared hot key manager.</summary>
    public class GameInput : Facade
    {
        internal ClientPlatformAbstract platform;
        internal ClientMain game;
        /// <summary>The camera's yaw and pitch in a world, which the mouse turns; at the menu there is no camera to turn.</summary>
        public float MouseYaw { get => (float) (game?.mouseYaw ?? 0); set { if (game != null) game.mouseYaw = value; } }
        public float MousePitch { get => (float) (game?.mousePitch ?? Math.PI); set { if (game != null) game.mousePitch = value; } }
        public bool MouseGrabbed => platform.MouseGrabbed;
        public int MouseX => (int) ((platform as ClientPlatformWindows)?.window.MousePosition.X ?? 0);
        public int MouseY => (int) ((platform as ClientPlatformWindows)?.window.MousePosition.Y ?? 0);

        public void RegisterHotKey(string hotkeyCode, string name, GlKeys key, HotkeyType type = HotkeyType.CharacterControls, bool altPressed = false, bool ctrlPressed = false, bool shiftPressed = false)
        {
            var mapping = new KeyCombination { KeyCode = (int) key, Alt = altPressed, Ctrl = ctrlPressed, Shift = shiftPressed };
            ScreenManager.hotkeyManager.HotKeys[hotkeyCode] = new HotKey { Code = hotkeyCode, Name = name, KeyCombinationType = type, DefaultMapping = mapping, CurrentMapping = mapping.Clone() };
        }

        public void SetHotKeyHandler(string hotkeyCode, ActionConsumable<KeyCombination> handler)
        {
            if (ScreenManager.hotkeyManager.HotKeys.TryGetValue(hotkeyCode, out HotKey hotkey)) hotkey.Handler = handler;
        }

        public HotKey GetHotKeyByCode(string toggleKeyCombinationCode) => ScreenManager.hotkeyManager.HotKeys.GetValueOrDefault(toggleKeyCombinationCode);
    }

    /// <summary>The hot keys by code; a key press runs the handlers whose mapping it matches.</summary>
    public partial class HotkeyManager
    {
        public readonly Dictionary<string, HotKey> HotKeys = new();
        public bool Alt, Ctrl, Shift;

        /// <summary>Whether a handler took the key.</summary>
        public bool OnKeyDown(int key)
        {
            var pressed = new KeyCombination { KeyCode = key, Alt = Alt, Ctrl = Ctrl, Shift = Shift };
            foreach (HotKey hotkey in HotKeys.Values.ToArray())
            {
                KeyCombination mapping = hotkey.CurrentMapping;
                if (mapping.KeyCode == key && mapping.Alt == Alt && mapping.Ctrl == Ctrl && mapping.Shift == Shift && hotkey.Handler?.Invoke(pressed) == true) return true;
            }
            return false;
        }
    }

    /// <summary>The GUI's dialog lists, composers and Cairo textures.</summary>
    public class GameGui : Facade
    {
        internal ICoreClientAPI capi;
        public List<GuiDialog> LoadedGuis = new(), OpenedGuis = new();
        public TextTextureUtil TextTexture => new(capi);

        /// <summary>A dialog's composer; a dialog's bounds are laid out in the window.</summary>
        public GuiComposer CreateCompo(string dialogName, ElementBounds bounds)
        {
            bounds.ParentBounds ??= ElementBounds.Fixed(0, 0, capi.Render.FrameWidth / RuntimeEnv.GUIScale, capi.Render.FrameHeight / RuntimeEnv.GUIScale);
            return new(dialogName) { Bounds = bounds };
        }

        /// <summary>Keeps the surface's pixels in the texture, as an upload would.</summary>
        public void LoadOrUpdateCairoTexture(ImageSurface surface, bool linearMag, ref LoadedTexture intoTexture)
        {
            intoTexture ??= new LoadedTexture(capi);
            if (intoTexture.TextureId == 0) intoTexture.TextureId = OpenTK.Graphics.OpenGL.GL.GenTexture();
            intoTexture.Width = surface.Width;
            intoTexture.Height = surface.Height;
            surface.Flush();
            int[] pixels = new int[surface.Width * surface.Height];
            System.Runtime.InteropServices.Marshal.Copy(surface.DataPtr, pixels, 0, pixels.Length);
            OpenTK.Graphics.OpenGL.GL.BindTexture(OpenTK.Graphics.OpenGL.TextureTarget.Texture2D, intoTexture.TextureId);
            OpenTK.Graphics.OpenGL.GL.TexSubImage2D(OpenTK.Graphics.OpenGL.TextureTarget.Texture2D, 0, 0, 0, surface.Width, surface.Height, pixels);
        }

        /// <summary>There is no sound device here.</summary>
        public void PlaySound(string soundname, bool randomizePitch = false, float volume = 1) { }
    }

    /// <summary>The client's settings by kind, one store for the whole process.</summary>
    public class GameSettings : Facade
    {
        internal static readonly GameSettings Shared = Make();
        public object Bool, Int, Float, String;

        static GameSettings Make()
        {
            var settings = Create<ISettings, GameSettings>();
            settings.Bool = Create<ISettingsClass<bool>, SettingsMap<bool>>();
            settings.Int = Create<ISettingsClass<int>, SettingsMap<int>>();
            settings.Float = Create<ISettingsClass<float>, SettingsMap<float>>();
            settings.String = Create<ISettingsClass<string>, SettingsMap<string>>();
            return settings;
        }
    }

    /// <summary>A setting the engine keeps in <see cref="ClientSettings"/> (fieldOfView, ...) is read and written there, as in the game; others are kept here.</summary>
    public class SettingsMap<T> : Facade
    {
        readonly Dictionary<string, T> values = new();
        static PropertyInfo Engine(string key) => typeof(ClientSettings).GetProperty(key, BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase) is { PropertyType: var type } p && type == typeof(T) ? p : null;
        public T this[string key] { get => Get(key); set { if (Engine(key) is { } p) p.SetValue(null, value); else values[key] = value; } }
        public T Get(string key, T defaultValue = default) => Engine(key) is { } p ? (T) p.GetValue(null) : values.TryGetValue(key, out T value) ? value : defaultValue;
    }

    public partial class GuiScreenMainMenu
    {
        // The main menu is made by initMainMenu, before it tells the hooks about the mods; they
        // are loaded then, once per process, as the game loads them before its first menu.
        readonly bool modsLoaded = screenManager.LoadMods();
    }

    public partial class ScreenManager
    {
        public static ClientProgramArgs ParsedArgs;
        public static HotkeyManager hotkeyManager = new();
        /// <summary>Reads typed input between frames and says how many frames to run before asking again; the program sets it.</summary>
        public static Func<ScreenManager, int> ConsoleInput;
        static readonly Queue<Action> mainThreadTasks = new();
        internal List<string> extraModPaths = new();
        internal ServerMain server;
        ILogger logger;
        ModLoader clientMods;
        Dictionary<string, HotKey> menuHotKeys;
        int framesOwed;
        internal long menuMilliseconds;

        /// <summary>Writes the window's pixels to a PNG in the screenshots folder, as the game's F12 does.</summary>
        bool SaveScreenshot()
        {
            using BitmapRef shot = GamePlatform.GrabScreenshot(false, false);
            using var bitmap = new SkiaSharp.SKBitmap(shot.Width, shot.Height, SkiaSharp.SKColorType.Bgra8888, SkiaSharp.SKAlphaType.Premul);
            System.Runtime.InteropServices.Marshal.Copy(shot.Pixels, 0, bitmap.GetPixels(), shot.Pixels.Length);
            string path = Path.Combine(Directory.CreateDirectory(GamePaths.Screenshots).FullName, DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss-fff") + ".png");
            using (FileStream file = File.Create(path)) bitmap.Encode(file, SkiaSharp.SKEncodedImageFormat.Png, 100);
            logger.Notification("Screenshot saved to {0}", path);
            return true;
        }

        public static void EnqueueMainThreadTask(Action action)
        {
            lock (mainThreadTasks) mainThreadTasks.Enqueue(action);
        }

        public void EnqueueMainThreadTask(Action action, string code = null) => EnqueueMainThreadTask(action);

        ClientPlatformWindows Windows => (ClientPlatformWindows) GamePlatform;

        /// <summary>Finds the mods in the mod folders, the data folder's and the command line's, and makes the main menu's API.</summary>
        internal bool LoadMods()
        {
            if (api != null) return true;
            ParsedArgs = args;
            logger = Windows.Logger;
            Facade.Logger = logger;
            extraModPaths.AddRange(args.AddModPath);
            IEnumerable<string> folders = ClientSettings.ModPaths.Select(p => Path.GetFullPath(p, GamePaths.Binaries)).Concat(extraModPaths).Distinct();
            verifiedMods.AddRange(ModContainer.Scan(folders, ClientSettings.DisabledMods, Path.Combine(GamePaths.Cache, "unpack"), logger));
            api = (ICoreClientAPI) (object) ClientApi.For(this, null, logger, (IModLoader) (object) ModLoader.For(EnumAppSide.Client, verifiedMods));
            Windows.window.UpdateFrame += OnUpdateFrame;
            // The game's screenshot key, F12, at the menu and in a world.
            var f12 = new KeyCombination { KeyCode = (int) GlKeys.F12 };
            hotkeyManager.HotKeys["screenshot"] = new HotKey { Code = "screenshot", Name = "Take screenshot", DefaultMapping = f12, CurrentMapping = f12.Clone(), Handler = _ => SaveScreenshot() };
            Windows.OnKey = OnKey;
            Windows.OnMouseButton = OnMouseButton;
            return true;
        }

        /// <summary>Before each frame: the queued tasks, the server's turn, and typed input when the frames asked for are run.</summary>
        void OnUpdateFrame(FrameEventArgs e)
        {
            RunMainThreadTasks();
            menuMilliseconds += (long) (e.Time * 1000);
            if (runningGame == null) ((ClientApi) (object) api).Event.Tick();
            // The single player server stands still while the game is paused.
            if (!Current.IsGamePaused) server?.Tick((float) e.Time);
            if (framesOwed > 0) framesOwed--;
            else framesOwed = Math.Max(0, (ConsoleInput?.Invoke(this) ?? 1) - 1);
        }

        static void RunMainThreadTasks()
        {
            while (true)
            {
                Action task;
                lock (mainThreadTasks) if (!mainThreadTasks.TryDequeue(out task)) return;
                task();
            }
        }

        ClientApi Current => (ClientApi) (object) (runningGame?.api ?? (object) api);

        void OnKey(int key, bool down)
        {
            var e = new KeyEvent { KeyCode = key, AltPressed = hotkeyManager.Alt, CtrlPressed = hotkeyManager.Ctrl, ShiftPressed = hotkeyManager.Shift };
            Current.Event.TriggerKey(e, down);
            if (down && !e.Handled && !hotkeyManager.OnKeyDown(key) && key == (int) GlKeys.Escape) Escape();
        }

        /// <summary>A click on an open dialog's element clicks it; elsewhere the screen takes it.</summary>
        void OnMouseButton(MouseEvent e, bool down)
        {
            Current.Event.TriggerMouse(e, down);
            GuiElement hit = Dialog()?.Order.LastOrDefault(el => el.Bounds != null && Hit(el.Bounds, e.X, e.Y));
            if (hit != null) { if (down) Click(hit); }
            else if (down) CurrentScreen.OnMouseDown(e);
            else CurrentScreen.OnMouseUp(e);
        }

        static bool Hit(ElementBounds bounds, int x, int y)
        {
            bounds.CalcWorldBounds();
            return bounds.PointInside(x, y);
        }

        /// <summary>Opens a save from the menu: the stand-in has one small world, entered anew.</summary>
        public void ConnectToSingleplayer(string filename) => EnqueueMainThreadTask(StartWorld);

        /// <summary>Enters a new small world: the integrated server starts, the client loads, both run their mod systems, the player joins.</summary>
        public void StartWorld()
        {
            if (runningGame != null) return;
            menuHotKeys = new(hotkeyManager.HotKeys);
            server = new ServerMain();
            server.StartIntegrated(verifiedMods);
            DoGameInitStage1();
            // What the first stage queued runs before the client's mods start.
            RunMainThreadTasks();
            ClientMain game = runningGame;
            game.Logger = logger;
            clientMods = ModLoader.For(EnumAppSide.Client, verifiedMods);
            ClientApi capi = ClientApi.For(this, game, logger, (IModLoader) (object) clientMods);
            game.api = (ICoreClientAPI) (object) capi;
            game.PacketHandlers[Packet_ServerIdEnum.Chunk] = game.HandleChunk;
            game.eventApi.RegisterLevelFinalize(_ => capi.Event.TriggerLevelFinalize());
            var world = (GameWorld) (object) capi.World;
            world.Player = server.Join(capi, game);
            world.BlockAccessor = BlockAccessor.For(world, server.MapChunksY * ClientChunk.Size, game.WorldMap.GetBlockId);
            // The generated rock has one plain grey texture in the block atlas, named by its location, for what colours blocks by their textures.
            var rock = new CompositeTexture(new AssetLocation("game:block/stone/rock/granite1"));
            rock.Bake(capi.Assets);
            capi.BlockTextureAtlas.GetOrInsertTexture(rock.Base, out rock.Baked.TextureSubId, out _, () => new BitmapRef { Width = 2, Height = 2, Pixels = [.. Enumerable.Repeat(unchecked((int) 0xFF808080), 4)] });
            world.GetBlock(1).Textures["all"] = rock;
            // The assets' block types, as the server has them, with their textures baked into the block atlas.
            world.AddBlockTypes(capi.Assets);
            foreach (CompositeTexture texture in world.Blocks.SelectMany(b => b.Textures.Values).Where(t => t.Baked == null))
            {
                texture.Bake(capi.Assets);
                capi.BlockTextureAtlas.GetOrInsertTexture(texture.Base, out texture.Baked.TextureSubId, out _);
            }
            // The shaders' world uniforms, as the game's renderer keeps them.
            capi.Render.ShaderUniforms.SeaLevel = world.SeaLevel;
            game.player = new ClientPlayer { Entity = world.Player.Entity };
            game.AddEntity(world.Player.Entity, "EntityPlayerShapeRenderer");
            // The player moves by the content's controlled physics (found by name, as the class registry would), in the client's world.
            API.Common.EntityPlayer self = world.Player.Entity;
            self.World = game;
            self.SidedProperties = new() { Behaviors = { (API.Common.Entities.EntityBehavior) Activator.CreateInstance(Type.GetType("Vintagestory.GameContent.EntityBehaviorControlledPhysics, VSEssentials", true), self) } };
            // Its animator: the plain shape names no attachment points and plays no animation, so each hand is at the body's side, half
            // way up, unposed.
            var animations = Facade.Create<IAnimationManager, AnimationManager>();
            animations.Animator = new AnimatorBase { AttachmentPointByCode = {
                ["RightHand"] = new() { AttachPoint = new() { Code = "RightHand", PosX = 12, PosY = 11, PosZ = 8 } },
                ["LeftHand"] = new() { AttachPoint = new() { Code = "LeftHand", PosX = 4, PosY = 11, PosZ = 8 } } } };
            self.AnimManager = (IAnimationManager) (object) animations;
            // Each block's faces go to its own render pass: the water's to the liquid pass.
            game.TerrainChunkTesselator.passOf = id => world.GetBlock(id)?.RenderPass ?? EnumChunkRenderPass.Opaque;
            // In a world the client is the world mods are handed, serving the rest from the game's.
            game.World = (IClientWorldAccessor) capi.World;
            capi.World = game;
            capi.Event.spawnParticles = provider => game.SpawnParticles(provider);
            var escape = new GuiDialogEscapeMenu((ICoreClientAPI) (object) capi, LeaveWorld);
            hotkeyManager.HotKeys["escapemenudialog"] = new HotKey
            {
                Code = "escapemenudialog", Name = "Escape menu", CurrentMapping = new KeyCombination { KeyCode = (int) GlKeys.Escape },
                Handler = _ => escape.IsOpened() ? escape.TryClose() : escape.TryOpen()
            };
            // The game's debug screen, on its Alt+F3 key, drawn with the GUIs.
            var debug = new HudDebugScreen(game);
            hotkeyManager.HotKeys["fpsgraph"] = new HotKey
            {
                Code = "fpsgraph", Name = "Frame graph", CurrentMapping = new KeyCombination { KeyCode = (int) GlKeys.F3, Alt = true },
                Handler = keys => { debug.OnKeyDebugScreenAndGraph(keys); return true; }
            };
            game.eventManager.RegisterRenderer(debug.OnRenderGUI, EnumRenderStage.Ortho, "debugscreen", 1);
            clientMods.Start((ICoreClientAPI) (object) capi);
            server.SendWorld();
            StartSeparateThreads(game);
            game.HandlePacket(new Packet_Server { Id = Packet_ServerIdEnum.LevelFinalize });
            server.NowPlaying();
            logger.Notification("Entered the world {0}", game.SavegameIdentifier);
        }

        /// <summary>The client systems that tick on their own threads, until the game is disposed.</summary>
        static void StartSeparateThreads(ClientMain game)
        {
            foreach (ClientSystem system in game.clientSystems.Where(s => s.SeperateThreadTickIntervalMs() >= 0))
                new Thread(() =>
                {
                    while (!game.disposed)
                    {
                        system.OnSeperateThreadGameTick(system.SeperateThreadTickIntervalMs() / 1000f);
                        Thread.Sleep(Math.Max(1, system.SeperateThreadTickIntervalMs()));
                    }
                }) { IsBackground = true, Name = system.Name }.Start();
        }

        /// <summary>Leaves the world: both sides' mod systems are disposed, the server stops, the main menu comes back.</summary>
        public void LeaveWorld()
        {
            ClientMain game = runningGame;
            if (game == null) return;
            ((ClientApi) (object) game.api).Event.TriggerLeaveWorld();
            clientMods.Dispose((ICoreAPI) (object) game.api);
            game.disposed = true;
            server.Stop();
            server = null;
            // The world's hot keys go with it; the menu's come back.
            hotkeyManager.HotKeys.Clear();
            foreach (var (code, hotkey) in menuHotKeys) hotkeyManager.HotKeys[code] = hotkey;
            runningGame = null;
            logger.Notification("Left the world");
            initMainMenu();
        }

        public void Quit() => Windows.window.Close();

        /// <summary>A typed chat line: ".cmd" runs a client command, "/cmd" a server one, other text goes to everyone.</summary>
        public void Chat(string line)
        {
            ClientApi capi = Current;
            if (line.StartsWith('.'))
                capi.ChatCommands.ExecuteUnparsed(line, new TextCommandCallingArgs { Caller = new Caller { Player = (capi.World as IClientWorldAccessor)?.Player } },
                    result => capi.ShowChatMessage(result.StatusMessage));
            else if (server != null) server.Chat(line);
            else capi.ShowChatMessage("Only client commands (.) work outside a world.");
        }

        /// <summary>A key with modifiers, e.g. "F8" or "Alt+PageUp", pressed and released through the window.</summary>
        public bool PressKey(string combination)
        {
            string[] parts = combination.Split('+');
            if (!Enum.TryParse(parts[^1], true, out GlKeys key)) return false;
            Windows.window.Post(() =>
            {
                hotkeyManager.Alt = parts.Contains("Alt", StringComparer.OrdinalIgnoreCase);
                hotkeyManager.Ctrl = parts.Contains("Ctrl", StringComparer.OrdinalIgnoreCase);
                hotkeyManager.Shift = parts.Contains("Shift", StringComparer.OrdinalIgnoreCase);
                Windows.window.Key((int) key, true);
                Windows.window.Key((int) key, false);
                hotkeyManager.Alt = hotkeyManager.Ctrl = hotkeyManager.Shift = false;
            });
            return true;
        }

        /// <summary>A click at a window point, through the window.</summary>
        public void MouseClick(int x, int y, int button)
        {
            Windows.window.Post(() =>
            {
                Windows.window.Move(new Vector2(x, y));
                Windows.window.Button(button, true);
                Windows.window.Button(button, false);
            });
        }

        /// <summary>The settings: at the main menu its own screen, in a world the escape menu's pages.</summary>
        public void OpenSettings()
        {
            if (runningGame == null)
            {
                var screen = new GuiScreenSettings(this);
                CurrentScreen = screen;
                new GuiCompositeSettings(screen).Open();
            }
            else
            {
                GuiDialogEscapeMenu escape = Current.Gui.LoadedGuis.OfType<GuiDialogEscapeMenu>().First();
                escape.TryOpen();
                escape.gameSettingsMenu.Open();
            }
        }

        /// <summary>Escape: back from the menu's settings screen, or the escape menu opened or closed.</summary>
        public void Escape()
        {
            if (runningGame == null) CurrentScreen = mainScreen;
            else hotkeyManager.HotKeys["escapemenudialog"].Handler(null);
        }

        /// <summary>The composer of the top open dialog, or of the settings screen.</summary>
        public GuiComposer Dialog()
            => Current.Gui.OpenedGuis.LastOrDefault()?.SingleComposer ?? (CurrentScreen as GuiScreenSettings)?.Composer;

        /// <summary>Each keyed element of the open dialog: key, kind, value.</summary>
        public IEnumerable<string> ListDialog()
        {
            if (CurrentScreen is GuiScreenConfirmAction question)
                return [$"Question {question.Title}: {question.Text}", $"cancel TextButton = {question.CancelText}", $"confirm TextButton = {question.ConfirmText}"];
            GuiComposer composer = Dialog();
            if (composer == null) return ["No dialog is open."];
            // Unkeyed buttons and texts follow, by the window point that `mouse` clicks them at.
            var unkeyed = composer.Order.Where(e => e.Bounds != null && !string.IsNullOrEmpty(e.Text) && e is not GuiElementHoverText && !composer.Elements.ContainsValue(e))
                .Select(e => { e.Bounds.CalcWorldBounds(); return ($"@{(int) (e.Bounds.absX + e.Bounds.OuterWidth / 2)},{(int) (e.Bounds.absY + e.Bounds.OuterHeight / 2)}", e); });
            return composer.Elements.Select(e => (e.Key, e.Value)).Concat(unkeyed)
                .Select(e => $"{e.Item1} {e.Item2.GetType().Name.Replace("GuiElement", "")}{(e.Item2.Enabled ? "" : " (disabled)")} = {ValueOf(e.Item2)}")
                .Prepend("Dialog " + composer.DialogKey);
        }

        static string ValueOf(GuiElement element) => element switch
        {
            GuiElementSwitch s => s.On ? "on" : "off",
            GuiElementToggleButton t => (t.On ? "on " : "off ") + t.Text,
            GuiElementSlider s => $"{s.Value} ({s.MinValue}..{s.MaxValue})",
            GuiElementDropDown d => d.Values.Length > d.SelectedIndex && d.SelectedIndex >= 0 ? d.Values[d.SelectedIndex] + " of " + string.Join("|", d.Values) : "",
            GuiElementHorizontalTabs h => string.Join("|", h.tabs.Select((t, i) => (i == h.activeElement ? "*" : "") + t.Name)),
            _ => element.Text ?? ""
        };

        /// <summary>Sets an element of the open dialog by key, running its handler as a player's change would.</summary>
        public string SetValue(string key, string value)
        {
            switch (Dialog()?.Elements.GetValueOrDefault(key))
            {
                case GuiElementSwitch s:
                    if (s.On != (value is "on" or "true" or "1")) s.Toggle();
                    return null;
                case GuiElementSlider s when int.TryParse(value, out int number):
                    s.SetValue(number);
                    return null;
                case GuiElementDropDown d when Array.FindIndex(d.Values, v => v == value) is var index and >= 0
                    || Array.FindIndex(d.Names, n => n == value) is var named and >= 0 && (index = named) >= 0:
                    d.Select(index);
                    return null;
                case GuiElementHorizontalTabs h when int.TryParse(value, out int tab):
                    h.SetValue(tab);
                    return null;
                case null:
                    return "No element " + key;
                default:
                    return "Cannot set " + key + " to " + value;
            }
        }

        /// <summary>Clicks an element of the open dialog by key.</summary>
        public string Click(string key)
        {
            if (CurrentScreen is GuiScreenConfirmAction question && key is "cancel" or "confirm")
            {
                question.Press(key == "confirm");
                return null;
            }
            return Dialog()?.Elements.GetValueOrDefault(key) is { } element ? Click(element) : "No element " + key;
        }

        static string Click(GuiElement element)
        {
            switch (element)
            {
                case GuiElementTextButton b: b.Click(); return null;
                case GuiElementToggleButton t: t.On = true; t.OnToggle(true); return null;
                case GuiElementSwitch s: s.Toggle(); return null;
                default: return "Cannot click " + element.GetType().Name;
            }
        }
    }
}

namespace Vintagestory.Client
{
    /// <summary>The blocks' default meshes: the stand-in's blocks have no shapes, so they are empty.</summary>
    public class Tesselators : Facade
    {
        public MeshData GetDefaultBlockMesh(Block block) => new();
    }

    /// <summary>
    /// A texture atlas of one page, kept in the engine's atlas manager: textures go left to right in rows, and the page's pixels are
    /// uploaded after each; a texture placed by its location is named by it, as the game's atlases name their textures.
    /// </summary>
    public class TextureAtlas : TextureAtlasManager
    {
        const int Edge = 1024;
        internal IAssetManager assets;
        readonly int[] pixels = new int[Edge * Edge];
        int x, y, rowHeight;
        public TextureAtlasPosition UnknownTexturePosition;
        public float SubPixelPaddingX, SubPixelPaddingY;
        public new TextureAtlasPosition[] Positions => [.. base.Positions];
        public TextureAtlasPosition this[AssetLocation textureLocation] => Get(textureLocation.ToString());

        /// <summary>An atlas whose first texture, the one shown for what is missing, is magenta.</summary>
        internal static ITextureAtlasAPI For(ICoreClientAPI capi)
        {
            var atlas = Create<ITextureAtlasAPI, TextureAtlas>();
            atlas.assets = capi.Assets;
            atlas.Size = new(Edge, Edge);
            atlas.AtlasTextures.Add(new LoadedTexture(capi, OpenTK.Graphics.OpenGL.GL.GenTexture(), Edge, Edge));
            atlas.InsertTexture(new BitmapRef { Width = 2, Height = 2, Pixels = [unchecked((int) 0xFFFF00FF), unchecked((int) 0xFFFF00FF), unchecked((int) 0xFFFF00FF), unchecked((int) 0xFFFF00FF)] },
                out _, out atlas.UnknownTexturePosition);
            return (ITextureAtlasAPI) (object) atlas;
        }

        public bool InsertTexture(IBitmap bmp, out int textureSubId, out TextureAtlasPosition texPos, float alphaTest = 0)
        {
            if (x + bmp.Width > Edge) (x, y, rowHeight) = (0, y + rowHeight, 0);
            if (bmp.Width > Edge || y + bmp.Height > Edge)
            {
                (textureSubId, texPos) = (0, UnknownTexturePosition);
                return false;
            }
            for (int row = 0; row < bmp.Height; row++) Array.Copy(bmp.Pixels, row * bmp.Width, pixels, (y + row) * Edge + x, bmp.Width);
            texPos = new TextureAtlasPosition
            {
                atlasTextureId = AtlasTextures[0].TextureId, x1 = (float) x / Edge, y1 = (float) y / Edge, x2 = (float) (x + bmp.Width) / Edge, y2 = (float) (y + bmp.Height) / Edge
            };
            (x, rowHeight) = (x + bmp.Width, Math.Max(rowHeight, bmp.Height));
            OpenTK.Graphics.OpenGL.GL.BindTexture(OpenTK.Graphics.OpenGL.TextureTarget.Texture2D, AtlasTextures[0].TextureId);
            OpenTK.Graphics.OpenGL.GL.TexSubImage2D(OpenTK.Graphics.OpenGL.TextureTarget.Texture2D, 0, 0, 0, Edge, Edge, pixels);
            textureSubId = base.Positions.Count;
            base.Positions.Add(texPos);
            return true;
        }

        /// <summary>A texture by its location: the one placed before, or the asset's picture (or what onCreate makes) placed now.</summary>
        public bool GetOrInsertTexture(AssetLocation path, out int textureSubId, out TextureAtlasPosition texPos, CreateTextureDelegate onCreate = null, float alphaTest = 0)
        {
            if (textureNamesDict.TryGetValue(path.ToString(), out textureSubId))
            {
                texPos = base.Positions[textureSubId];
                return true;
            }
            IBitmap bmp = onCreate?.Invoke() ?? Decode(assets.TryGet(new AssetLocation(path.Domain, path.Path.EndsWith(".png") ? path.Path : "textures/" + path.Path + ".png"))?.Data);
            if (bmp == null || !InsertTexture(bmp, out textureSubId, out texPos, alphaTest))
            {
                (textureSubId, texPos) = (0, UnknownTexturePosition);
                return false;
            }
            textureNamesDict[path.ToString()] = textureSubId;
            return true;
        }

        internal static BitmapRef Decode(byte[] png)
        {
            using SkiaSharp.SKBitmap decoded = png == null ? null : SkiaSharp.SKBitmap.Decode(png);
            return decoded == null ? null : new BitmapRef { Width = decoded.Width, Height = decoded.Height, Pixels = [.. decoded.Pixels.Select(c => (int) (uint) c)] };
        }

        /// <summary>The stand-in's blocks carry no textures of their own.</summary>
        public TextureAtlasPosition GetPosition(Block block, string textureName, bool returnNullWhenMissing = false) => returnNullWhenMissing ? null : UnknownTexturePosition;
    }
}
