/*
 * Stand-in for the game engine's integrated server at run time, the game stand-in's part: it runs
 * in the client's process with its own mod loader and API, generates a small world around the
 * spawn on its chunk thread with a pool of water beside it, sends the chunks to the client, takes
 * the player's chat and commands, keeps the save's data in the data folder, and stops when the
 * player leaves.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Server;
using Vintagestory.Client;
using Vintagestory.Client.NoObf;
using Vintagestory.Common;

namespace Vintagestory.Server;

/// <summary>What the server side hands a mod.</summary>
public class ServerApi : CoreApi
{
    internal ServerMain server;
    public object Network, WorldManager;
    public EnumAppSide Side => EnumAppSide.Server;
}

/// <summary>The world's size, its save and chunk loading, for the server's mods.</summary>
public class WorldManager : Facade
{
    internal ServerMain server;
    public object SaveGame = Create<ISaveGame, SaveGame>();
    public int MapSizeY => server.MapChunksY * ClientChunk.Size;
    public int RegionSize => 512;
    /// <summary>A column loaded already is kept as it is; the callback runs on the main thread once it is loaded.</summary>
    public void LoadChunkColumnPriority(int chunkX, int chunkZ, ChunkLoadOptions options = null)
    {
        if (!server.LoadedColumns.ContainsKey((chunkX, chunkZ))) server.supply.RequestColumn(chunkX, chunkZ, options?.OnLoaded);
        else if (options?.OnLoaded is { } loaded) server.EnqueueMainThreadTask(loaded);
    }
    public void BroadcastChunk(int chunkX, int chunkY, int chunkZ, bool onlyIfInRange = true) => server.SendChunk(chunkX, chunkY, chunkZ);
}

/// <summary>The save's data by name, one file a name in the world's folder under the data folder's Saves/, so it reaches the next session in that world.</summary>
public class SaveGame : Facade
{
    readonly Dictionary<string, byte[]> data = new();
    internal string folder;
    public void StoreData(string name, byte[] value) => data[name] = value;
    public byte[] GetData(string name) => data.GetValueOrDefault(name);

    /// <summary>What an earlier session in the world saved.</summary>
    internal void Load()
    {
        if (Directory.Exists(folder))
            foreach (string file in Directory.GetFiles(folder)) data[Path.GetFileName(file)] = File.ReadAllBytes(file);
    }

    internal void Save()
    {
        Directory.CreateDirectory(folder);
        foreach (var (name, value) in data) File.WriteAllBytes(Path.Combine(folder, name), value);
    }
}

public partial class ServerMain
{
    /// <summary>The spawn's column, in the middle of the map, and the columns around it, in chunks each way.</summary>
    const int SpawnChunk = 512, SpawnRadius = 1;
    internal ServerApi api;
    internal ServerSystemSupplyChunks supply;
    ModLoader mods;
    GamePlayer player;
    ClientMain client;
    long elapsedMilliseconds, lastEntityId;

    /// <summary>Starts the server's mod systems and generates the columns around the spawn.</summary>
    public void StartIntegrated(List<ModContainer> verifiedMods)
    {
        ILogger logger = new FileLogger("server-main.log", "Server ");
        api = Facade.Create<ICoreServerAPI, ServerApi>();
        api.server = this;
        api.Logger = logger;
        api.ModLoader = (IModLoader) (object) (mods = ModLoader.For(EnumAppSide.Server, verifiedMods));
        api.ChatCommands = (IChatCommandApi) (object) Facade.Create<IChatCommandApi, ChatCommandApi>();
        CommandArgumentParsers parsers = api.ChatCommands.Parsers;
        api.ChatCommands.Create("entity").BeginSubCommand("spawn").WithArgs(parsers.OptionalWord("type"), parsers.OptionalInt("amount", 1)).HandleWith(SpawnEntities).EndSubCommand();
        api.ChatCommands.Create("time").BeginSubCommand("set").WithArgs(parsers.OptionalWord("time")).HandleWith(SetTime).EndSubCommand();
        api.ChatCommands.Create("autosavenow").HandleWith(_ => { SaveData.Save(); return TextCommandResult.Success("World saved"); });
        api.ChatCommands.Create("tp").WithArgs(parsers.OptionalAll("position")).HandleWith(Teleport);
        api.ChatCommands.Create("giveblock").WithArgs(parsers.OptionalWord("code"), parsers.OptionalInt("quantity", 1)).HandleWith(GiveBlock);
        api.Assets = GameAssets.For(verifiedMods.Where(m => m.Enabled));
        api.Event = Facade.Create<IServerEventAPI, GameEvents>();
        api.Event.logger = logger;
        api.Event.enqueue = (action, code) => EnqueueMainThreadTask(action);
        api.Event.clock = () => elapsedMilliseconds;
        var world = Facade.Create<IServerWorldAccessor, GameWorld>();
        world.Api = (ICoreAPI) (object) api;
        world.Calendar = GameWorld.CalendarFor(api.Event);
        world.BlockAccessor = BlockAccessor.For(world, MapChunksY * ClientChunk.Size, BlockId);
        ((BlockAccessor) (object) world.BlockAccessor).setBlockId = SetBlockId;
        world.AddBlockTypes(api.Assets);
        api.World = (IWorldAccessor) (object) world;
        var manager = Facade.Create<IWorldManagerAPI, WorldManager>();
        manager.server = this;
        ((SaveGame) manager.SaveGame).folder = Path.Combine(GamePaths.DataPath, "Saves", world.SavegameIdentifier);
        ((SaveGame) manager.SaveGame).Load();
        api.WorldManager = manager;
        api.Network = GameNetwork.Create<IServerNetworkAPI, GameNetwork>();
        ((GameNetwork) api.Network).deliver = EnqueueMainThreadTask;
        logger.Notification("Starting the integrated server");
        mods.Start((ICoreServerAPI) (object) api);
        supply = new ServerSystemSupplyChunks(this);
        for (int x = -SpawnRadius; x <= SpawnRadius; x++)
            for (int z = -SpawnRadius; z <= SpawnRadius; z++) supply.RequestColumn(x + SpawnChunk, z + SpawnChunk);
        supply.StartChunkThread();
        var waited = System.Diagnostics.Stopwatch.StartNew();
        while (LoadedColumns.Count < (2 * SpawnRadius + 1) * (2 * SpawnRadius + 1) && waited.ElapsedMilliseconds < 10000)
        {
            ProcessMainThreadTasks();
            Thread.Sleep(1);
        }
        DigPool();
        api.Event.TriggerSaveGameLoaded();
        foreach (string phase in new[] { "GameReady", "WorldReady", "RunGame" }) api.Event.TriggerRunPhase(phase);
        logger.Notification("World of {0} columns generated", LoadedColumns.Count);
    }

    /// <summary>
    /// The world's one water, to swim in: a pool 12 blocks square at the east edge of the column west of the spawn's (x 16372 to 16383,
    /// z 16394 to 16405), clear of the blocks around the spawn that the player aims at and walks on, where the rock ends three
    /// blocks below the sea level, still water fills it up to the sea level and air is above.
    /// </summary>
    void DigPool()
    {
        const int spawn = SpawnChunk * ClientChunk.Size + ClientChunk.Size / 2;
        int seaLevel = api.World.SeaLevel, water = api.World.GetBlock(new API.Common.AssetLocation("game:water-still-7")).Id;
        for (int x = spawn - 28; x < spawn - 16; x++)
            for (int z = spawn - 6; z < spawn + 6; z++)
                for (int y = seaLevel - 3; y < MapChunksY / 2 * ClientChunk.Size; y++) SetBlockId(new API.MathTools.BlockPos(x, y, z, 0), y < seaLevel ? water : 0);
    }

    /// <summary>The player joins from the client in this process: both sides' views of it, and the network between them.</summary>
    internal GamePlayer Join(ClientApi capi, ClientMain game)
    {
        client = game;
        // The player stands on the generated ground, in the middle of the spawn column.
        var entity = new API.Common.EntityPlayer();
        entity.Pos.X = entity.Pos.Z = SpawnChunk * ClientChunk.Size + ClientChunk.Size / 2;
        entity.Pos.Y = MapChunksY / 2 * ClientChunk.Size;
        entity.Properties ??= new API.Common.Entities.EntityProperties { EyeHeight = 1.7 };
        entity.LocalEyePos.Y = entity.Properties.EyeHeight;
        // Its hands: the right holds the active hotbar slot, the left the off-hand slot.
        (entity.RightHandItemSlot, entity.LeftHandItemSlot) = (new ItemSlot(), new ItemSlot());
        ((GameWorld) (object) api.World).DefaultSpawnPosition = entity.Pos.Copy();
        var data = Facade.Create<IWorldPlayerData, PlayerData>();
        player = Facade.Create<IServerPlayer, GamePlayer>();
        player.Entity = entity;
        player.WorldData = (IWorldPlayerData) (object) data;
        player.toChat = (group, message, type, extra) => game.EnqueueMainThreadTask(() => capi.ReceiveChat(group, message, type, extra), "chat");
        ((GameWorld) (object) api.World).Player = player;
        var network = GameNetwork.Create<IClientNetworkAPI, GameNetwork>();
        network.player = (IServerPlayer) (object) player;
        network.deliver = action => game.EnqueueMainThreadTask(action, "network");
        network.peer = (GameNetwork) api.Network;
        ((GameNetwork) api.Network).peer = network;
        capi.Network = (IClientNetworkAPI) (object) network;
        var own = Facade.Create<IClientPlayer, GamePlayer>();
        own.Entity = entity;
        own.WorldData = player.WorldData;
        return own;
    }

    /// <summary>Every loaded chunk to the client.</summary>
    internal void SendWorld()
    {
        // Nearest the spawn first, as a server sends a joining player's surroundings.
        foreach (var ((x, z), column) in LoadedColumns.OrderBy(c => Math.Max(Math.Abs(c.Key.Item1 - SpawnChunk), Math.Abs(c.Key.Item2 - SpawnChunk))))
            for (int y = 0; y < column.Chunks.Length; y++) SendChunk(x, y, z);
    }

    internal void SendChunk(int x, int y, int z)
    {
        if (LoadedColumns.GetValueOrDefault((x, z))?.Chunks is { } chunks && y < chunks.Length)
            client.HandlePacket(new Packet_Server { Id = Packet_ServerIdEnum.Chunk, Chunk = new Packet_ServerChunk { X = x, Y = y, Z = z, Blocks = chunks[y] } });
    }

    /// <summary>The block id at a position in the loaded columns, air outside them.</summary>
    int BlockId(API.MathTools.BlockPos pos)
    {
        const int size = ClientChunk.Size;
        return LoadedColumns.GetValueOrDefault((pos.X / size, pos.Z / size))?.Chunks is { } chunks && pos.Y / size < chunks.Length
            ? chunks[pos.Y / size][((pos.Y % size) * size + pos.Z % size) * size + pos.X % size] : 0;
    }

    void SetBlockId(API.MathTools.BlockPos pos, int id)
    {
        const int size = ClientChunk.Size;
        if (pos.Y >= 0 && LoadedColumns.GetValueOrDefault((pos.X / size, pos.Z / size))?.Chunks is { } chunks && pos.Y / size < chunks.Length)
            chunks[pos.Y / size][((pos.Y % size) * size + pos.Z % size) * size + pos.X % size] = id;
    }

    /// <summary>
    /// /entity spawn &lt;type&gt; &lt;amount&gt;: that many entities of the code, side by side two blocks in front of the player, each
    /// loaded on the server and handed to the client. The stand-in has no entity types to look codes up in, so any code is a plain body.
    /// </summary>
    TextCommandResult SpawnEntities(TextCommandCallingArgs args)
    {
        if (args[0] is not string code) return TextCommandResult.Error("entity spawn: which entity type?");
        int amount = (int) args[1];
        API.Common.Entities.EntityPos at = player.Entity.Pos;
        for (int i = 0; i < amount; i++)
        {
            var entity = new API.Common.Entities.Entity { EntityId = ++lastEntityId, Code = new API.Common.AssetLocation(code), Properties = new() };
            double side = i - (amount - 1) / 2.0;
            entity.Pos.SetPos(at.X + 2 * Math.Sin(at.Yaw) + side * Math.Cos(at.Yaw), at.Y, at.Z + 2 * Math.Cos(at.Yaw) - side * Math.Sin(at.Yaw));
            api.World.LoadedEntities[entity.EntityId] = entity;
            client.EnqueueMainThreadTask(() => client.AddEntity(entity, "EntityShapeRenderer", true), "entityspawn");
        }
        return TextCommandResult.Success($"Spawned {amount} {code}");
    }

    SaveGame SaveData => (SaveGame) ((WorldManager) api.WorldManager).SaveGame;

    /// <summary>Day times by name, in hours.</summary>
    static readonly Dictionary<string, float> DayTimes = new() { ["sunrise"] = 6, ["morning"] = 8, ["latemorning"] = 10, ["noon"] = 12, ["sunset"] = 18, ["midnight"] = 0 };

    /// <summary>/time set &lt;hour or day time&gt;: the clock goes forward to that hour, on both sides, as the server tells its clients the time.</summary>
    TextCommandResult SetTime(TextCommandCallingArgs args)
    {
        string word = args[0] as string ?? "";
        if (!DayTimes.TryGetValue(word, out float hour) && !float.TryParse(word, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out hour))
            return TextCommandResult.Error("time set: an hour or one of " + string.Join(", ", DayTimes.Keys));
        ((Calendar) (object) api.World.Calendar).SetHour(hour);
        client.EnqueueMainThreadTask(() => ((Calendar) (object) client.Calendar).SetHour(hour), "time");
        return TextCommandResult.Success($"Time set to {hour:0.##} o'clock");
    }

    /// <summary>/tp &lt;x&gt; &lt;y&gt; &lt;z&gt;: the player to that point of the world, its numbers read as the invariant culture writes them.</summary>
    TextCommandResult Teleport(TextCommandCallingArgs args)
    {
        string[] words = (args[0] as string ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        double[] at = new double[3];
        if (words.Length != 3 || !words.Select((w, i) => double.TryParse(w, System.Globalization.CultureInfo.InvariantCulture, out at[i])).All(ok => ok))
            return TextCommandResult.Error("tp: where to? Give x y z.");
        player.Entity.TeleportTo(new API.MathTools.Vec3d(at[0], at[1], at[2]));
        return TextCommandResult.Success($"Teleported to {at[0]}, {at[1]}, {at[2]}");
    }

    /// <summary>
    /// /giveblock &lt;code&gt; [quantity]: a stack of the block into the player's active hotbar slot, its right hand. The client holds it as
    /// the server sends a player's inventory, resolved against the client's own block types.
    /// </summary>
    TextCommandResult GiveBlock(TextCommandCallingArgs args)
    {
        if (args[0] is not string code || api.World.GetBlock(new API.Common.AssetLocation(code)) is not { Id: > 0 } block)
            return TextCommandResult.Error($"giveblock: no such block: {args[0]}");
        int quantity = (int) args[1], id = block.Id;
        client.EnqueueMainThreadTask(() => player.Entity.RightHandItemSlot.Itemstack = new ItemStack(client.GetBlock(id), quantity), "giveblock");
        return TextCommandResult.Success($"Gave {quantity} {block.Code} into the hand");
    }

    internal void NowPlaying() => api.Event.TriggerPlayer((IServerPlayer) (object) player, true);

    /// <summary>One server turn: its queued tasks, then the tick listeners on its game time.</summary>
    public void Tick(float dt)
    {
        elapsedMilliseconds += (long) (dt * 1000);
        ProcessMainThreadTasks();
        api.Event.Tick();
    }

    /// <summary>The player's chat line: a /command runs here and answers the player, other text goes to everyone.</summary>
    public void Chat(string line)
    {
        var serverPlayer = (IServerPlayer) (object) player;
        if (line.StartsWith('/'))
            api.ChatCommands.ExecuteUnparsed(line, new TextCommandCallingArgs { Caller = new Caller { Player = serverPlayer, CallerPrivileges = ["*"] } },
                result => serverPlayer.SendMessage(0, result.StatusMessage, result.Status == EnumCommandStatus.Success ? EnumChatType.CommandSuccess : EnumChatType.CommandError));
        else serverPlayer.SendMessage(0, player.PlayerName + ": " + line, EnumChatType.OthersMessage);
    }

    /// <summary>The player leaves and the server shuts down: its mod systems are disposed.</summary>
    public void Stop()
    {
        api.Event.TriggerPlayer((IServerPlayer) (object) player, false);
        api.Event.TriggerRunPhase("Shutdown");
        mods.Dispose((ICoreAPI) (object) api);
        SaveData.Save();
        Stopping = true;
        api.Logger.Notification("Server stopped");
    }
}
