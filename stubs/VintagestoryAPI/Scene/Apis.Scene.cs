/* Stand-in for the game's API: the service interfaces a mod is handed (core API, events, input,
 * settings, GUI, tesselator, mod loader, chat commands, network, world, block access, logger), with
 * the members the add-on calls. The game (the engine or the game stand-in) implements them. */
using Cairo;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace Vintagestory.API.Common
{
    /// <summary>What both sides hand a mod.</summary>
    public partial interface ICoreAPI
    {
        EnumAppSide Side { get; }
        ILogger Logger { get; }
        IModLoader ModLoader { get; }
        IAssetManager Assets { get; }
        IChatCommandApi ChatCommands { get; }
        IWorldAccessor World { get; }
        IEventAPI Event { get; }
        string DataBasePath { get; }
        /// <summary>The folder under the data path, made if missing.</summary>
        string GetOrCreateDataPath(string foldername);
    }

    public partial interface IEventAPI
    {
        /// <summary>Runs the task on the main thread at its next turn.</summary>
        void EnqueueMainThreadTask(Action action, string code);
        long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = 0);
        void UnregisterGameTickListener(long listenerId);
        long RegisterCallback(Action<float> onDelayedCallback, int millisecondDelay);
        event Action<Entity, EntityDespawnData> OnEntityDespawn;
    }

    public partial interface IModLoader
    {
        IEnumerable<Mod> Mods { get; }
        T GetModSystem<T>(bool withInheritance = true) where T : ModSystem;
        ModSystem GetModSystem(string fullName);
        Mod GetMod(string modID);
        bool IsModEnabled(string modID);
    }

    public partial interface IAssetManager
    {
        List<IAssetOrigin> Origins { get; }
        IAsset TryGet(AssetLocation location, bool loadAsset = true);
        bool Exists(AssetLocation location);
    }

    /// <summary>One asset: its location and bytes.</summary>
    public partial interface IAsset
    {
        AssetLocation Location { get; }
        byte[] Data { get; }
    }

    public partial interface IAssetOrigin
    {
        string OriginPath { get; }
    }

    public partial interface IChatCommandApi
    {
        CommandArgumentParsers Parsers { get; }
        IChatCommand Create(string name);
        void ExecuteUnparsed(string message, TextCommandCallingArgs args, Action<TextCommandResult> onCommandComplete = null);
    }

    /// <summary>A chat command under construction, and when done, registered.</summary>
    public partial interface IChatCommand
    {
        IChatCommand WithDescription(string description);
        IChatCommand RequiresPrivilege(string privilege);
        IChatCommand RequiresPlayer();
        IChatCommand WithArgs(params ICommandArgumentParser[] parsers);
        IChatCommand HandleWith(OnCommandDelegate handler);
        IChatCommand BeginSubCommand(string name);
        IChatCommand EndSubCommand();
    }

    public delegate TextCommandResult OnCommandDelegate(TextCommandCallingArgs args);

    /// <summary>Parses one argument from the front of the rest of a command line.</summary>
    public partial interface ICommandArgumentParser
    {
        string ArgName { get; }
        /// <summary>Takes the argument off the args, or the default; false when it does not parse.</summary>
        bool TryParse(CmdArgs args);
        object GetValue();
    }

    public partial interface IWorldAccessor
    {
        ICoreAPI Api { get; }
        IBlockAccessor BlockAccessor { get; }
        IGameCalendar Calendar { get; }
        int Seed { get; }
        int SeaLevel { get; }
        string SavegameIdentifier { get; }
        EntityPos DefaultSpawnPosition { get; }
        IList<Block> Blocks { get; }
        IList<Item> Items { get; }
        IList<CollectibleObject> Collectibles { get; }
        IPlayer[] AllOnlinePlayers { get; }
        IDictionary<long, Entity> LoadedEntities { get; }
        float[] SunLightLevels { get; }
        IBlockAccessor GetLockFreeBlockAccessor();
        IBulkBlockAccessor GetBlockAccessorBulkUpdate(bool synchronize, bool relight, bool debug = false);
        Block GetBlock(AssetLocation blockCode);
        Block GetBlock(int blockId);
        Item GetItem(AssetLocation itemCode);
        Entity GetEntityById(long entityId);
        IPlayer PlayerByUid(string playerUid);
        Entity[] GetEntitiesAround(Vec3d position, float horRange, float vertRange, ActionConsumable<Entity> matches = null);
        void SpawnParticles(IParticlePropertiesProvider particlePropertiesProvider, IPlayer dualCallByPlayer = null);
        void HighlightBlocks(IPlayer player, int slotId, List<BlockPos> blocks, EnumHighlightBlocksMode mode = EnumHighlightBlocksMode.Absolute, EnumHighlightShape shape = EnumHighlightShape.Arbitrary, float scale = 1f);
        long RegisterCallback(Action<float> onDelayedCallback, int millisecondDelay);
        int ApplyColorMapOnRgba(string climateColorMap, string seasonColorMap, int rgba, int posX, int posY, int posZ, bool flipRb = true);
    }

    public partial interface IBlockAccessor
    {
        int MapSizeY { get; }
        int RegionSize { get; }
        Block GetBlock(BlockPos pos);
        Block GetBlock(BlockPos pos, int layer);
        BlockEntity GetBlockEntity(BlockPos position);
        ClimateCondition GetClimateAt(BlockPos pos, EnumGetClimateMode mode = EnumGetClimateMode.NowValues, double totalDays = 0);
        /// <summary>The climate at a position from a packed climate value (temperature, rain in its bytes).</summary>
        ClimateCondition GetClimateAt(BlockPos pos, int climate, EnumGetClimateMode mode = EnumGetClimateMode.NowValues, double totalDays = 0);
        int GetTerrainMapheightAt(BlockPos pos);
        int GetRainMapHeightAt(int posX, int posZ);
        int GetDistanceToRainFall(BlockPos pos, int horziontalSearchWidth = 4, int verticalSearchWidth = 1);
        IWorldChunk GetChunk(int chunkX, int chunkY, int chunkZ);
        IWorldChunk GetChunkAtBlockPos(BlockPos pos);
    }

    public partial interface IBulkBlockAccessor : IBlockAccessor
    {
        bool SetDecor(Block block, BlockPos position, BlockFacing onFace);
        List<BlockUpdate> Commit();
    }

    public partial interface IWorldChunk
    {
        IMapChunk MapChunk { get; }
        Dictionary<BlockPos, BlockEntity> BlockEntities { get; }
        /// <summary>The light at a block index in the chunk, packed with the sun light in the low five bits.</summary>
        int Unpack_AndReadLight(int index);
    }

    public partial interface IMapChunk
    {
        ushort[] RainHeightMap { get; }
    }

    public partial interface IGameCalendar
    {
        float HourOfDay { get; }
        float HoursPerDay { get; }
        double TotalDays { get; }
        float SpeedOfTime { get; }
        float DayLightStrength { get; }
        Vec3f SunPositionNormalized { get; }
        void Add(float hours);
        Vec3f GetSunPosition(Vec3d pos, double totalDays);
        Vec3f GetMoonPosition(Vec3d pos, double totalDays);
    }

    public partial interface IPlayer
    {
        string PlayerUID { get; }
        string PlayerName { get; }
        EntityPlayer Entity { get; }
        IWorldPlayerData WorldData { get; }
        BlockSelection CurrentBlockSelection { get; }
    }

    public partial interface IWorldPlayerData
    {
        EnumGameMode CurrentGameMode { get; set; }
        bool FreeMove { get; set; }
        bool NoClip { get; set; }
    }
}

namespace Vintagestory.API.Client
{
    /// <summary>What the client side hands a mod.</summary>
    public partial interface ICoreClientAPI : ICoreAPI
    {
        new IClientWorldAccessor World { get; }
        new IClientEventAPI Event { get; }
        IInputAPI Input { get; }
        ISettings Settings { get; }
        IGuiAPI Gui { get; }
        ITesselatorAPI Tesselator { get; }
        ITesselatorManager TesselatorManager { get; }
        ITextureAtlasAPI BlockTextureAtlas { get; }
        ITextureAtlasAPI ItemTextureAtlas { get; }
        ITextureAtlasAPI EntityTextureAtlas { get; }
        IClientNetworkAPI Network { get; }
        IColorPresets ColorPreset { get; }
        IAmbientManager Ambient { get; }
        long ElapsedMilliseconds { get; }
        long InWorldEllapsedMilliseconds { get; }
        bool IsGamePaused { get; }
        bool IsSinglePlayer { get; }
        bool OpenedToLan { get; }
        bool HideGuis { get; }
        void PauseGame(bool paused);
        void ShowChatMessage(string message);
        void SendChatMessage(string message);
    }

    public partial interface IClientWorldAccessor : IWorldAccessor
    {
        IClientPlayer Player { get; }
        bool ForceLiquidSelectable { get; set; }
        void RayTraceForSelection(Vec3d fromPos, Vec3d toPos, ref BlockSelection blockSelection, ref EntitySelection entitySelection,
            BlockFilter bfilter = null, EntityFilter efilter = null);
    }

    public delegate bool BlockFilter(BlockPos pos, Block block);
    public delegate bool EntityFilter(Entity e);

    public partial interface IClientPlayer : IPlayer
    {
        EnumCameraMode CameraMode { get; }
        float CameraPitch { get; }
        float CameraYaw { get; }
    }

    public delegate void KeyEventDelegate(KeyEvent e);
    public delegate void MouseEventDelegate(MouseEvent e);

    public partial interface IClientEventAPI : IEventAPI
    {
        event Action LevelFinalize;
        event Action BlockTexturesLoaded;
        event Action LeaveWorld;
        event KeyEventDelegate KeyDown;
        event KeyEventDelegate KeyUp;
        event MouseEventDelegate MouseDown;
        event MouseEventDelegate MouseUp;
        event MouseEventDelegate MouseMove;
        event Action<BlockPos, Block> BlockChanged;
        event Action<int, string, EnumChatType, string> ChatMessage;
        void RegisterRenderer(IRenderer renderer, EnumRenderStage renderStage, string profilingName = null);
        void UnregisterRenderer(IRenderer renderer, EnumRenderStage renderStage);
        void RegisterAsyncParticleSpawner(Func<float, IAsyncParticleManager, bool> handler);
    }

    public partial interface IInputAPI
    {
        float MouseYaw { get; set; }
        float MousePitch { get; set; }
        bool MouseGrabbed { get; }
        int MouseX { get; }
        int MouseY { get; }
        void RegisterHotKey(string hotkeyCode, string name, GlKeys key, HotkeyType type = HotkeyType.CharacterControls, bool altPressed = false, bool ctrlPressed = false, bool shiftPressed = false);
        void SetHotKeyHandler(string hotkeyCode, ActionConsumable<KeyCombination> handler);
        HotKey GetHotKeyByCode(string toggleKeyCombinationCode);
    }

    /// <summary>The client's settings, by kind, each a name-to-value map.</summary>
    public partial interface ISettings
    {
        ISettingsClass<bool> Bool { get; }
        ISettingsClass<int> Int { get; }
        ISettingsClass<float> Float { get; }
        ISettingsClass<string> String { get; }
    }

    public partial interface ISettingsClass<T>
    {
        T this[string key] { get; set; }
        T Get(string key, T defaultValue = default);
    }

    public partial interface IGuiAPI
    {
        List<GuiDialog> LoadedGuis { get; }
        List<GuiDialog> OpenedGuis { get; }
        TextTextureUtil TextTexture { get; }
        GuiComposer CreateCompo(string dialogName, ElementBounds bounds);
        void LoadOrUpdateCairoTexture(ImageSurface surface, bool linearMag, ref LoadedTexture intoTexture);
        void PlaySound(string soundname, bool randomizePitch = false, float volume = 1);
    }

    public partial interface ITesselatorAPI
    {
        void TesselateBlock(Block block, out MeshData modeldata);
        void TesselateItem(Item item, out MeshData modeldata);
        void TesselateItem(Item item, CompositeShape forShape, out MeshData modeldata);
        void TesselateShape(CollectibleObject textureSourceCollectible, Shape shape, out MeshData modeldata, Vec3f meshRotationDeg = null, int? quantityElements = null, string[] selectiveElements = null);
        void TesselateShape(string typeForLogging, Shape shapeBase, out MeshData modeldata, ITexPositionSource texSource, Vec3f meshRotationDeg = null, int generalGlowLevel = 0, byte climateColorMapId = 0, byte seasonColorMapId = 0, int? quantityElements = null, string[] selectiveElements = null);
        void TesselateShape(TesselationMetaData meta, Shape shapeBase, out MeshData modeldata);
        void TesselateShapeWithJointIds(string typeForLogging, Shape shapeBase, out MeshData modeldata, ITexPositionSource texSource, Vec3f rotation = null, int? quantityElements = null, string[] selectiveElements = null);
        ITexPositionSource GetTextureSource(Block block, int altTextureNumber = 0, bool returnNullWhenMissing = false);
        ITexPositionSource GetTextureSource(Item item, bool returnNullWhenMissing = false);
    }

    public partial interface ITesselatorManager
    {
        MeshData GetDefaultBlockMesh(Block block);
        MultiTextureMeshRef GetDefaultBlockMeshRef(Block block);
        MultiTextureMeshRef GetDefaultItemMeshRef(Item item);
    }

    public partial interface IClientNetworkAPI
    {
        IClientNetworkChannel RegisterChannel(string channelName);
    }

    public partial interface IClientNetworkChannel
    {
        bool Connected { get; }
        IClientNetworkChannel RegisterMessageType(Type type);
        IClientNetworkChannel SetMessageHandler<T>(Action<T> handler);
        void SendPacket<T>(T message);
    }

    public partial interface IColorPresets
    {
        int GetColor(string key);
    }
}

namespace Vintagestory.API.Server
{
    /// <summary>What the server side hands a mod.</summary>
    public partial interface ICoreServerAPI : ICoreAPI
    {
        new IServerWorldAccessor World { get; }
        new IServerEventAPI Event { get; }
        IWorldManagerAPI WorldManager { get; }
        IServerNetworkAPI Network { get; }
    }

    public partial interface IServerWorldAccessor : IWorldAccessor { }

    public partial interface IServerPlayer : IPlayer
    {
        void BroadcastPlayerData(bool sendInventory = false);
        void SendMessage(int groupId, string message, EnumChatType chatType, string data = null);
    }

    public delegate void PlayerDelegate(IServerPlayer byPlayer);

    public partial interface IServerEventAPI : IEventAPI
    {
        event PlayerDelegate PlayerNowPlaying;
        event PlayerDelegate PlayerDisconnect;
        event Action SaveGameLoaded;
        void ServerRunPhase(EnumServerRunPhase runPhase, Action handler);
    }

    public partial interface IWorldManagerAPI
    {
        int MapSizeY { get; }
        int RegionSize { get; }
        ISaveGame SaveGame { get; }
        void LoadChunkColumnPriority(int chunkX, int chunkZ, ChunkLoadOptions options = null);
        void BroadcastChunk(int chunkX, int chunkY, int chunkZ, bool onlyIfInRange = true);
    }

    public partial interface ISaveGame
    {
        ITreeAttribute WorldConfiguration { get; }
        void StoreData(string name, byte[] data);
        byte[] GetData(string name);
    }

    public partial interface IServerNetworkAPI
    {
        IServerNetworkChannel RegisterChannel(string channelName);
    }

    public partial interface IServerNetworkChannel
    {
        IServerNetworkChannel RegisterMessageType(Type type);
        IServerNetworkChannel SetMessageHandler<T>(Action<IServerPlayer, T> handler);
        void SendPacket<T>(T message, params IServerPlayer[] players);
    }
}
