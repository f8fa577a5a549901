/*
 * Stand-in for the game engine's side-neutral API objects, the game stand-in's part: the core API
 * both sides hand their mods, with its events and tick listeners, chat commands, network channels
 * between the integrated server and the client in one process, the world and the player, and the
 * log that writes each side's lines to the console and to its file in Logs/.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.Client.NoObf;

namespace Vintagestory.Common;

/// <summary>Log lines to the console and to one file in Logs/ per side.</summary>
public class FileLogger(string file, string side = "") : ILogger
{
    readonly object sync = new();

    public void Log(string level, string format, params object[] args)
    {
        string line = $"[{side}{level}] " + (args.Length == 0 ? format : string.Format(format, args));
        lock (sync)
        {
            // Debug lines go to the file only, as the game keeps its console to the rest.
            if (level != "Debug") Console.WriteLine(line);
            Directory.CreateDirectory(GamePaths.Logs);
            File.AppendAllText(Path.Combine(GamePaths.Logs, file), $"{DateTime.Now:d.M.yyyy HH:mm:ss} {line}{Environment.NewLine}");
        }
    }
}

/// <summary>What both sides hand a mod.</summary>
public class CoreApi : Facade
{
    public ILogger Logger;
    public IModLoader ModLoader;
    public IAssetManager Assets;
    public IChatCommandApi ChatCommands;
    public IWorldAccessor World;
    public GameEvents Event;
    public string DataBasePath => GamePaths.DataPath;

    public string GetOrCreateDataPath(string foldername) => Directory.CreateDirectory(Path.Combine(GamePaths.DataPath, foldername)).FullName;
}

/// <summary>The events of one side: tick listeners and callbacks on the side's game time, main-thread tasks, and the named events.</summary>
public class GameEvents : Facade
{
    internal EventManager ticks = new();
    /// <summary>The side's game time in milliseconds, which the listeners run on.</summary>
    internal Func<long> clock;
    internal Action<Action, string> enqueue;
    internal ILogger logger;
    internal ClientEventManager renderers;
    readonly Dictionary<long, GameTickListener> listeners = new();
    readonly List<(string Phase, Action Handler)> runPhases = new();
    long nextId;

    public event Action<Entity> OnEntitySpawn;
    public event Action<Entity, EntityDespawnData> OnEntityDespawn;
    public event Action LevelFinalize, BlockTexturesLoaded, LeaveWorld, SaveGameLoaded;
    public event KeyEventDelegate KeyDown, KeyUp;
    public event MouseEventDelegate MouseDown, MouseUp, MouseMove;
    public event Action<BlockPos, Block> BlockChanged;
    public event Action<int, string, EnumChatType, string> ChatMessage;
    public event PlayerDelegate PlayerNowPlaying, PlayerDisconnect;

    public void EnqueueMainThreadTask(Action action, string code) => enqueue(action, code);

    public long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = 0)
    {
        GameTickListener listener = ticks.AddGameTickListener(onGameTick, millisecondInterval);
        listener.LastUpdateMilliseconds = Now + initialDelayOffsetMs;
        listeners[++nextId] = listener;
        return nextId;
    }

    public void UnregisterGameTickListener(long listenerId)
    {
        if (listeners.Remove(listenerId, out GameTickListener listener)) ticks.GameTickListeners.Remove(listener);
    }

    /// <summary>A listener that unregisters itself the first time it runs.</summary>
    public long RegisterCallback(Action<float> onDelayedCallback, int millisecondDelay)
    {
        long id = 0;
        id = RegisterGameTickListener(dt => { UnregisterGameTickListener(id); onDelayedCallback(dt); }, millisecondDelay);
        return id;
    }

    public void RegisterRenderer(IRenderer renderer, EnumRenderStage renderStage, string profilingName = null)
        => renderers.RegisterRenderer(renderer, renderStage, profilingName ?? renderer.GetType().Name);

    public void UnregisterRenderer(IRenderer renderer, EnumRenderStage renderStage) => renderers.UnregisterRenderer(renderer, renderStage);

    public void ServerRunPhase(EnumServerRunPhase runPhase, Action handler) => runPhases.Add((runPhase.ToString(), handler));

    /// <summary>Where the client's particles go: the world's spawning, once in a world.</summary>
    internal Action<IParticlePropertiesProvider> spawnParticles;

    /// <summary>
    /// A spawner of particles beyond the blocks' own: the game runs it on its particle thread, the stand-in on the side's ticks, each
    /// particle kind it spawns going to the world's spawning; it runs until it answers false.
    /// </summary>
    public void RegisterAsyncParticleSpawner(Func<float, IAsyncParticleManager, bool> handler)
    {
        var manager = Create<IAsyncParticleManager, AsyncParticles>();
        manager.spawn = provider => spawnParticles?.Invoke(provider);
        long id = 0;
        id = RegisterGameTickListener(dt => { if (!handler(dt, (IAsyncParticleManager) (object) manager)) UnregisterGameTickListener(id); }, 33);
    }

    internal long Now => clock();

    internal void Tick() => ticks.TriggerGameTick(Now, null);

    internal void TriggerRunPhase(string phase)
    {
        foreach (var (_, handler) in runPhases.Where(p => p.Phase == phase).ToArray()) handler();
    }

    internal void TriggerLevelFinalize() { Each(BlockTexturesLoaded); Each(LevelFinalize); }
    internal void TriggerLeaveWorld() => Each(LeaveWorld);
    internal void TriggerSaveGameLoaded() => Each(SaveGameLoaded);
    internal void TriggerKey(KeyEvent e, bool down) => Each(down ? KeyDown : KeyUp, e);
    internal void TriggerMouse(MouseEvent e, bool down) => Each(down ? MouseDown : MouseUp, e);
    internal void TriggerChat(int groupId, string message, EnumChatType type, string data) => Each(ChatMessage, groupId, message, type, data);
    internal void TriggerPlayer(IServerPlayer player, bool joined) => Each(joined ? PlayerNowPlaying : PlayerDisconnect, player);
    internal void TriggerEntitySpawn(Entity entity) => Each(OnEntitySpawn, entity);
    internal void TriggerBlockChanged(BlockPos pos, Block oldBlock) => Each(BlockChanged, pos, oldBlock);

    /// <summary>Each handler in turn; one that throws is logged, and the rest still run.</summary>
    void Each(Delegate handlers, params object[] args)
    {
        foreach (Delegate handler in handlers?.GetInvocationList() ?? [])
        {
            try { handler.DynamicInvoke(args); }
            catch (System.Reflection.TargetInvocationException e) { logger.Error("An event handler of {0} failed: {1}", handler.Method.DeclaringType?.Name, e.InnerException); }
        }
    }
}

/// <summary>What an async particle spawner is handed: each kind it spawns goes on to the world.</summary>
public class AsyncParticles : Facade
{
    internal Action<IParticlePropertiesProvider> spawn;
    public int Spawn(IParticlePropertiesProvider particleProperties) { spawn(particleProperties); return 1; }
}

/// <summary>The chat commands of one side, each a tree of sub commands with parsed arguments.</summary>
public class ChatCommandApi : Facade
{
    internal readonly Dictionary<string, ChatCommand> commands = new();
    public CommandArgumentParsers Parsers { get; } = new();

    public IChatCommand Create(string name) => (IChatCommand) (commands[name] = ChatCommand.New(name, null));

    /// <summary>Runs "name args..."; a leading / or . is the side's prefix and is dropped.</summary>
    public void ExecuteUnparsed(string message, TextCommandCallingArgs args, Action<TextCommandResult> onCommandComplete = null)
    {
        string line = message.TrimStart('/', '.');
        string name = line.Split(' ')[0];
        TextCommandResult result = commands.TryGetValue(name, out ChatCommand command)
            ? command.Run(args, line[name.Length..])
            : new TextCommandResult { Status = EnumCommandStatus.UnknownCommand, StatusMessage = "No such command: " + name };
        onCommandComplete?.Invoke(result);
    }
}

/// <summary>A chat command: its arguments and handler, or sub commands chosen by the next word.</summary>
public class ChatCommand : Facade
{
    string name, description;
    ChatCommand parent;
    readonly Dictionary<string, ChatCommand> subCommands = new();
    ICommandArgumentParser[] parsers = [];
    OnCommandDelegate handler;

    internal static ChatCommand New(string name, ChatCommand parent)
    {
        var command = Create<IChatCommand, ChatCommand>();
        command.name = name;
        command.parent = parent;
        return command;
    }

    IChatCommand Self => (IChatCommand) (object) this;
    public IChatCommand WithDescription(string description) { this.description = description; return Self; }
    public IChatCommand RequiresPrivilege(string privilege) => Self;
    public IChatCommand RequiresPlayer() => Self;
    public IChatCommand WithArgs(params ICommandArgumentParser[] parsers) { this.parsers = parsers; return Self; }
    public IChatCommand HandleWith(OnCommandDelegate handler) { this.handler = handler; return Self; }
    public IChatCommand BeginSubCommand(string name) => (IChatCommand) (subCommands[name] = New(name, this));
    public IChatCommand EndSubCommand() => parent.Self;

    internal TextCommandResult Run(TextCommandCallingArgs args, string rest)
    {
        rest = rest.Trim();
        string word = rest.Split(' ')[0];
        if (subCommands.TryGetValue(word, out ChatCommand sub)) return sub.Run(args, rest[word.Length..]);
        if (handler == null)
            return TextCommandResult.Error($"{description ?? name}: choose one of {string.Join(", ", subCommands.Keys)}");
        var raw = new CmdArgs(rest);
        foreach (ICommandArgumentParser parser in parsers)
            if (!parser.TryParse(raw)) return TextCommandResult.Error($"{name}: bad value for {parser.ArgName}");
        args.Parsers = parsers;
        args.RawArgs = raw;
        return handler(args);
    }
}

/// <summary>A side's network: channels by name, each joined to the same-named channel of the other side.</summary>
public class GameNetwork : Facade
{
    internal readonly Dictionary<string, NetworkChannel> channels = new();
    internal GameNetwork peer;
    internal Action<Action> deliver;
    /// <summary>The player at the other end of the client's channels; null on the server's side.</summary>
    internal IServerPlayer player;

    /// <summary>The channel, made for the side's channel interface.</summary>
    public object RegisterChannel(string channelName)
    {
        if (!channels.TryGetValue(channelName, out NetworkChannel channel))
        {
            channel = channels[channelName] = (NetworkChannel) Create(player == null ? typeof(IServerNetworkChannel) : typeof(IClientNetworkChannel), typeof(NetworkChannel));
            channel.network = this;
            channel.name = channelName;
        }
        return channel;
    }
}

/// <summary>One channel: messages of registered types, handed to the other side's handler on its main thread.</summary>
public class NetworkChannel : Facade
{
    internal GameNetwork network;
    internal string name;
    readonly Dictionary<Type, Action<IServerPlayer, object>> handlers = new();

    NetworkChannel Peer => network.peer?.channels.GetValueOrDefault(name);
    public bool Connected => Peer != null;

    public object RegisterMessageType(Type type) => this;
    public object SetMessageHandler<T>(Action<T> handler) { handlers[typeof(T)] = (_, m) => handler((T) m); return this; }
    public object SetMessageHandler<T>(Action<IServerPlayer, T> handler) { handlers[typeof(T)] = (p, m) => handler(p, (T) m); return this; }
    public void SendPacket<T>(T message) => Send(message);
    public void SendPacket<T>(T message, params IServerPlayer[] players) => Send(message);

    void Send(object message)
    {
        NetworkChannel peer = Peer;
        if (peer?.handlers.GetValueOrDefault(message.GetType()) is { } handler)
            peer.network.deliver(() => handler(network.player, message));
    }
}

/// <summary>A mod's assets folder, which holds a folder per domain, as the game lays mods out (assets/&lt;domain&gt;/...).</summary>
public class FolderOrigin(string fullPath) : IAssetOrigin
{
    public string OriginPath { get; } = fullPath;
}

/// <summary>The assets in the mods' assets folders and the game's, each a file at domain/path under one.</summary>
public class GameAssets : Facade
{
    public List<IAssetOrigin> Origins = new();
    static readonly System.Text.Json.JsonDocumentOptions Lenient = new() { AllowTrailingCommas = true, CommentHandling = System.Text.Json.JsonCommentHandling.Skip };

    /// <summary>The assets of the enabled mods, which come before the game's own.</summary>
    public static IAssetManager For(IEnumerable<Mod> mods)
    {
        var assets = Create<IAssetManager, GameAssets>();
        foreach (ModContainer mod in mods.OfType<ModContainer>())
            if (mod.FolderPath != null && Directory.Exists(Path.Combine(mod.FolderPath, "assets")))
                assets.Origins.Add(new FolderOrigin(Path.Combine(mod.FolderPath, "assets")));
        assets.Origins.Add(new GameOrigin(GamePaths.AssetsPath));
        return (IAssetManager) (object) assets;
    }

    /// <summary>
    /// The block types of every origin's domains, from their blocktypes/*.json, one type a file: its variant groups make one block a
    /// variant (code-state-state...). Read are only the parts the add-on and the stand-in use: the code, variant groups, creative tabs,
    /// liquid code and level, render pass, light, block entity class, particles (model and vertex flags) and textures.
    /// </summary>
    internal IEnumerable<Block> BlockTypes()
    {
        foreach (IAssetOrigin origin in Origins.Where(o => Directory.Exists(o.OriginPath)))
            foreach (string domain in Directory.GetDirectories(origin.OriginPath).Order(StringComparer.Ordinal))
            {
                string folder = Path.Combine(domain, "blocktypes");
                if (!Directory.Exists(folder)) continue;
                foreach (string file in Directory.EnumerateFiles(folder, "*.json", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
                {
                    using var json = System.Text.Json.JsonDocument.Parse(File.ReadAllBytes(file), Lenient);
                    foreach (Block block in BlockType(Path.GetFileName(domain), json.RootElement)) yield return block;
                }
            }
    }

    static IEnumerable<Block> BlockType(string domain, System.Text.Json.JsonElement type)
    {
        // A type without a code is no block type.
        if (Get(type, "code")?.GetString() is not { } stem) yield break;
        var variants = new List<(string Code, Dictionary<string, string> Variant)> { (stem, new()) };
        foreach (var group in Get(type, "variantgroups")?.EnumerateArray().ToArray() ?? [])
            variants = [.. variants.SelectMany(v => Get(group, "states").Value.EnumerateArray().Select(state =>
                (v.Code + "-" + state.GetString(), new Dictionary<string, string>(v.Variant) { [Get(group, "code").Value.GetString()] = state.GetString() })))];
        foreach (var (code, variant) in variants)
            yield return new Block
            {
                Code = new AssetLocation(domain, code), Variant = variant,
                CreativeInventoryTabs = Get(type, "creativeinventory")?.EnumerateObject().Select(tab => tab.Name).ToArray(),
                LiquidCode = Get(type, "liquidCode")?.GetString(), LiquidLevel = Get(type, "liquidLevel")?.GetInt32() ?? 0,
                RenderPass = Enum.Parse<EnumChunkRenderPass>(Get(type, "renderPass")?.GetString() ?? "Opaque", true),
                EntityClass = Get(type, "entityClass")?.GetString(),
                LightHsv = Get(type, "lightHsv")?.EnumerateArray().Select(v => v.GetByte()).ToArray(),
                ParticleProperties = Get(type, "particleProperties")?.EnumerateArray().Select(p => new AdvancedParticleProperties
                {
                    ParticleModel = Enum.Parse<EnumParticleModel>(Get(p, "particleModel")?.GetString() ?? "Cube", true),
                    VertexFlags = Get(p, "vertexFlags")?.GetInt32() ?? 0
                }).ToArray(),
                Textures = Get(type, "textures")?.EnumerateObject().ToDictionary(t => t.Name, t => new CompositeTexture(AssetLocation.Create(Get(t.Value, "base").Value.GetString(), domain))) ?? new()
            };
    }

    /// <summary>A property by its name in any case, as the game reads its JSON.</summary>
    static System.Text.Json.JsonElement? Get(System.Text.Json.JsonElement element, string name)
        => element.EnumerateObject().Where(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).Select(p => (System.Text.Json.JsonElement?) p.Value).FirstOrDefault();

    public IAsset TryGet(AssetLocation location, bool loadAsset = true)
    {
        foreach (IAssetOrigin origin in Origins)
        {
            string file = Path.Combine(origin.OriginPath, location.Domain, location.Path);
            if (!File.Exists(file)) continue;
            var asset = Create<IAsset, GameAsset>();
            asset.Location = location;
            asset.Data = loadAsset ? File.ReadAllBytes(file) : null;
            return (IAsset) (object) asset;
        }
        // The stand-in ships no break-stage decals; they are made here.
        var stage = System.Text.RegularExpressions.Regex.Match(location.Domain + ":" + location.Path, @"^game:textures/decal/destroy_stage_(\d)\.png$");
        if (!stage.Success) return null;
        var decal = Create<IAsset, GameAsset>();
        decal.Location = location;
        decal.Data = loadAsset ? BreakStage(stage.Groups[1].Value[0] - '0') : null;
        return (IAsset) (object) decal;
    }

    /// <summary>Break stage 0 to 9 as a 16-pixel PNG: a dark cross of cracks from the middle, longer each stage, clear elsewhere.</summary>
    static byte[] BreakStage(int stage)
    {
        using var bitmap = new SkiaSharp.SKBitmap(16, 16, SkiaSharp.SKColorType.Rgba8888, SkiaSharp.SKAlphaType.Unpremul);
        for (int y = 0; y < 16; y++)
            for (int x = 0; x < 16; x++)
                bitmap.SetPixel(x, y, (x == y || x == 15 - y) && Math.Abs(x - 7.5) < (stage + 1) * 0.8 ? new SkiaSharp.SKColor(40, 40, 40, 255) : SkiaSharp.SKColors.Transparent);
        return bitmap.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100).ToArray();
    }

    public bool Exists(AssetLocation location) => TryGet(location, false) != null;
}

public class GameAsset : Facade
{
    public AssetLocation Location;
    public byte[] Data;

    public BitmapRef ToBitmap(ICoreClientAPI capi) => Vintagestory.Client.TextureAtlas.Decode(Data);
}

/// <summary>The blocks of the loaded chunks, read by block id from the side's own chunk data.</summary>
public class BlockAccessor : Facade
{
    internal Func<BlockPos, int> blockId;
    internal Action<BlockPos, int> setBlockId;
    /// <summary>A bulk accessor's blocks, set on Commit; null for a plain accessor.</summary>
    internal List<(BlockPos, int)> staged;
    internal GameWorld world;
    public int MapSizeY, RegionSize = 512;

    public static IBlockAccessor For(GameWorld world, int mapSizeY, Func<BlockPos, int> blockId)
    {
        var accessor = Create<IBlockAccessor, BlockAccessor>();
        (accessor.world, accessor.MapSizeY, accessor.blockId) = (world, mapSizeY, blockId);
        return (IBlockAccessor) (object) accessor;
    }

    public Block GetBlock(BlockPos pos) => world.GetBlock(pos.Y < 0 || pos.Y >= MapSizeY ? 0 : blockId(pos));
    public Block GetBlock(BlockPos pos, int layer) => GetBlock(pos);
    public BlockEntity GetBlockEntity(BlockPos position) => world.BlockEntities.GetValueOrDefault(position);

    /// <summary>Sets a block in the side's chunk data (the server's only), or stages it for Commit.</summary>
    public void SetBlock(int blockId, BlockPos pos)
    {
        if (staged != null) staged.Add((pos.Copy(), blockId));
        else Place(pos.Copy(), blockId);
    }

    /// <summary>The block, with the block entity of its class when it names one, in place of what was there.</summary>
    void Place(BlockPos pos, int id)
    {
        if (setBlockId == null) return;
        setBlockId(pos, id);
        world.BlockEntities.Remove(pos);
        if (world.GetBlock(id)?.EntityClass is { } entityClass)
        {
            // The class by its name, as the game's class registry maps it, from the game's content.
            var entity = (BlockEntity) Activator.CreateInstance(Type.GetType("Vintagestory.GameContent.BlockEntity" + entityClass + ", VSEssentials", true));
            (entity.Pos, entity.Api, entity.Block) = (pos, world.Api, world.GetBlock(id));
            world.BlockEntities[pos] = entity;
        }
    }

    /// <summary>A decor block on one face of a position, kept beside the chunk data.</summary>
    public bool SetDecor(Block block, BlockPos position, BlockFacing onFace)
    {
        world.Decors[(position.Copy(), onFace.Code)] = block;
        return true;
    }

    public List<BlockUpdate> Commit()
    {
        foreach (var (pos, id) in staged) Place(pos, id);
        staged.Clear();
        return [];
    }

    /// <summary>The height of the topmost block that is not air.</summary>
    public int GetTerrainMapheightAt(BlockPos pos) => GetRainMapHeightAt(pos.X, pos.Z);

    /// <summary>The generated world has one temperate climate everywhere.</summary>
    public ClimateCondition GetClimateAt(BlockPos pos, EnumGetClimateMode mode = EnumGetClimateMode.NowValues, double totalDays = 0) => new()
    {
        Temperature = 15, WorldGenTemperature = 15, Rainfall = 0.5f, WorldgenRainfall = 0.5f, ForestDensity = 0.5f, ShrubDensity = 0.5f, Fertility = 0.5f
    };

    public int GetRainMapHeightAt(int posX, int posZ)
    {
        for (int y = MapSizeY - 1; y > 0; y--)
            if (blockId(new BlockPos(posX, y, posZ, 0)) != 0) return y;
        return 0;
    }

    /// <summary>
    /// How many blocks sideways the nearest column is whose rain falls to within the vertical width above the position, out to the
    /// horizontal width; one more than that width when none is.
    /// </summary>
    public int GetDistanceToRainFall(BlockPos pos, int horziontalSearchWidth, int verticalSearchWidth)
    {
        for (int d = 0; d <= horziontalSearchWidth; d++)
            for (int dx = -d; dx <= d; dx++)
                for (int dz = -d; dz <= d; dz++)
                    if (Math.Max(Math.Abs(dx), Math.Abs(dz)) == d && GetRainMapHeightAt(pos.X + dx, pos.Z + dz) < pos.Y + verticalSearchWidth) return d;
        return horziontalSearchWidth + 1;
    }
}

/// <summary>The world's clock: it starts at noon and runs with the side's game time; the sun rises in the east at 6 and sets in the west at 18.</summary>
public class Calendar : Facade
{
    internal GameEvents events;
    double addedHours = 12;
    public float HoursPerDay = 24, SpeedOfTime = 60;
    public double TotalHours => addedHours + events.Now / 1000.0 * SpeedOfTime / 3600;
    public double TotalDays => TotalHours / HoursPerDay;
    public float HourOfDay => (float) (TotalHours % HoursPerDay);
    public float DayLightStrength => Math.Max(0, (float) Math.Sin((HourOfDay - 6) / 12 * Math.PI));
    public Vec3f SunPositionNormalized => GetSunPosition(null, TotalDays);
    public void Add(float hours) => addedHours += hours;
    /// <summary>Forward to the next time the clock shows that hour.</summary>
    internal void SetHour(float hour) => addedHours += ((hour - HourOfDay) % HoursPerDay + HoursPerDay) % HoursPerDay;
    public Vec3f GetSunPosition(Vec3d pos, double totalDays)
    {
        double angle = (totalDays * HoursPerDay % HoursPerDay - 6) / 12 * Math.PI;
        return new Vec3f((float) Math.Cos(angle), (float) Math.Sin(angle), 0);
    }
    public Vec3f GetMoonPosition(Vec3d pos, double totalDays)
    {
        Vec3f sun = GetSunPosition(pos, totalDays);
        return new Vec3f(-sun.X, -sun.Y, 0);
    }
}

/// <summary>The client's ambient: the stand-in world's clear weather, full scene light and no fog.</summary>
public class Ambient : Facade
{
    public AmbientModifier Base = new();
    public IDictionary<string, AmbientModifier> CurrentModifiers = new Dictionary<string, AmbientModifier>();
    public float BlendedSceneBrightness = 1, BlendedFogBrightness = 1, BlendedFogDensity, BlendedFogMin;
    public Vec4f BlendedFogColor = new(1, 1, 1, 1);
}

/// <summary>The world one side sees.</summary>
public class GameWorld : Facade
{
    public ICoreAPI Api;
    public int Seed = 1, SeaLevel = 110;
    public string SavegameIdentifier = "standin-world";
    public GamePlayer Player;
    public IPlayer[] AllOnlinePlayers => Player == null ? [] : [(IPlayer) (object) Player];
    public IDictionary<long, Entity> LoadedEntities = new Dictionary<long, Entity>();
    /// <summary>Air and the rock the world is generated from, then the assets' block types, by their ids in the chunks.</summary>
    public IList<Block> Blocks = new List<Block> { new() { Id = 0, Code = new AssetLocation("game:air") }, new() { Id = 1, Code = new AssetLocation("game:rock-granite") } };
    /// <summary>The block entities of the placed blocks that name a class, and the decors on faces; the server's.</summary>
    internal Dictionary<BlockPos, BlockEntity> BlockEntities = new();
    internal Dictionary<(BlockPos, string), Block> Decors = new();
    public IBlockAccessor BlockAccessor;
    /// <summary>Where the player joins; set by the server.</summary>
    public EntityPos DefaultSpawnPosition;
    public IGameCalendar Calendar;
    /// <summary>Brightness by light level, 0 to 31, rising evenly; the sky is at full brightness.</summary>
    public float[] SunLightLevels = [.. Enumerable.Range(0, 32).Select(level => level / 31f)];
    public int SunBrightness = 31;
    public IList<Item> Items = new List<Item>();
    public IBlockAccessor GetLockFreeBlockAccessor() => BlockAccessor;
    /// <summary>An accessor over the same chunk data that sets its blocks on Commit.</summary>
    public IBulkBlockAccessor GetBlockAccessorBulkUpdate(bool synchronize, bool relight, bool debug = false)
    {
        var own = (BlockAccessor) (object) BlockAccessor;
        var bulk = Create<IBulkBlockAccessor, BlockAccessor>();
        (bulk.world, bulk.MapSizeY, bulk.blockId, bulk.setBlockId, bulk.staged) = (this, own.MapSizeY, own.blockId, own.setBlockId, []);
        return (IBulkBlockAccessor) (object) bulk;
    }
    public IList<CollectibleObject> Collectibles = new List<CollectibleObject>();
    public long ElapsedMilliseconds => ((CoreApi) Api).Event.Now;
    public IPlayer PlayerByUid(string playerUid) => Player?.PlayerUID == playerUid ? (IPlayer) (object) Player : null;
    public long RegisterCallback(Action<float> onDelayedCallback, int millisecondDelay) => ((CoreApi) Api).Event.RegisterCallback(onDelayedCallback, millisecondDelay);
    /// <summary>The generated world has no colour maps, so a colour stays as it is.</summary>
    public int ApplyColorMapOnRgba(string climateColorMap, string seasonColorMap, int rgba, int posX, int posY, int posZ, bool flipRb = true) => rgba;

    /// <summary>The block types of the assets, after air and the rock, numbered in the order read, as each side reads the same assets.</summary>
    internal void AddBlockTypes(IAssetManager assets)
    {
        foreach (Block block in ((GameAssets) (object) assets).BlockTypes().Where(b => GetBlock(b.Code) == null))
        {
            block.Id = Blocks.Count;
            Blocks.Add(block);
        }
    }

    internal static IGameCalendar CalendarFor(GameEvents events)
    {
        var calendar = Create<IGameCalendar, Calendar>();
        calendar.events = events;
        return (IGameCalendar) (object) calendar;
    }

    /// <summary>A block by its id, which is its place in the list (air 0, the rock 1, then the assets' types as AddBlockTypes numbers them).</summary>
    public Block GetBlock(int blockId) => blockId >= 0 && blockId < Blocks.Count ? Blocks[blockId] : null;
    public Block GetBlock(AssetLocation blockCode) => Blocks.FirstOrDefault(b => b.Code.Equals(blockCode));
    public Entity GetEntityById(long entityId) => LoadedEntities.TryGetValue(entityId, out Entity entity) ? entity : null;
    public bool ForceLiquidSelectable;

    /// <summary>
    /// The first block on the line from <paramref name="fromPos"/> to <paramref name="toPos"/> that the filter takes, a liquid only
    /// when forced selectable; the generated world's blocks are whole cubes. It has no entity to hit.
    /// </summary>
    public void RayTraceForSelection(Vec3d fromPos, Vec3d toPos, ref BlockSelection blockSelection, ref EntitySelection entitySelection, BlockFilter bfilter, EntityFilter efilter)
    {
        (blockSelection, entitySelection) = (null, null);
        double[] from = [fromPos.X, fromPos.Y, fromPos.Z], along = [toPos.X - fromPos.X, toPos.Y - fromPos.Y, toPos.Z - fromPos.Z];
        int[] cell = [.. from.Select(v => (int) Math.Floor(v))];
        // From cell to cell along the line (t 0 to 1), always across the nearest cell wall.
        for (double t = 0; t <= 1;)
        {
            var pos = new BlockPos(cell[0], cell[1], cell[2], 0);
            Block block = BlockAccessor.GetBlock(pos);
            if (block is { Id: > 0 } && (ForceLiquidSelectable || !block.IsLiquid()) && bfilter?.Invoke(pos, block) != false)
            {
                blockSelection = new BlockSelection { Position = pos, Block = block, HitPosition = new Vec3d(from[0] + along[0] * t - cell[0], from[1] + along[1] * t - cell[1], from[2] + along[2] * t - cell[2]) };
                return;
            }
            int axis = -1;
            t = double.MaxValue;
            for (int i = 0; i < 3; i++)
                if (along[i] != 0 && (cell[i] + (along[i] > 0 ? 1 : 0) - from[i]) / along[i] is var wall && wall < t) (t, axis) = (wall, i);
            if (axis < 0) return;
            cell[axis] += Math.Sign(along[axis]);
        }
    }
}

/// <summary>The one player, as each side sees it; on the server, messages go to the client's chat.</summary>
public class GamePlayer : Facade
{
    public string PlayerUID = "standin-player", PlayerName = "Player";
    public EntityPlayer Entity;
    public IWorldPlayerData WorldData;
    public BlockSelection CurrentBlockSelection;
    public float CameraPitch, CameraYaw;
    public EnumCameraMode CameraMode;
    /// <summary>The one player is there only while the world runs, so always playing.</summary>
    public EnumClientState ConnectionState = EnumClientState.Playing;
    internal Action<int, string, EnumChatType, string> toChat;

    public void SendMessage(int groupId, string message, EnumChatType chatType, string data = null) => toChat(groupId, message, chatType, data);
    public void BroadcastPlayerData(bool sendInventory = false) { }
}

/// <summary>An entity's animations: its animator.</summary>
public class AnimationManager : Facade
{
    public IAnimator Animator;
}

/// <summary>The player's game mode and movement flags.</summary>
public class PlayerData : Facade
{
    public EnumGameMode CurrentGameMode = EnumGameMode.Creative;
    public bool FreeMove, NoClip;
}
