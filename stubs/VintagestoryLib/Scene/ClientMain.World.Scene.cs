/* Stand-in for the game's engine (VintagestoryLib): the client is the world a client mod is handed,
 * so mods may cast api.World to ClientMain. What it knows itself (time, entities) it answers; the
 * rest of the world (blocks, calendar, players) it passes to World, the world the game sets up. */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace Vintagestory.Client.NoObf;

public partial class ClientMain : IClientWorldAccessor
{
    /// <summary>The world this client plays in, as the game serves it.</summary>
    public IClientWorldAccessor World;

    long IWorldAccessor.ElapsedMilliseconds => ElapsedMilliseconds;
    IDictionary<long, Entity> IWorldAccessor.LoadedEntities => LoadedEntities;
    Entity IWorldAccessor.GetEntityById(long entityId) => LoadedEntities.GetValueOrDefault(entityId);
    Entity[] IWorldAccessor.GetEntitiesAround(Vec3d position, float horRange, float vertRange, ActionConsumable<Entity> matches)
        => [.. LoadedEntities.Values.Where(e => Math.Abs(e.Pos.X - position.X) <= horRange && Math.Abs(e.Pos.Z - position.Z) <= horRange
            && Math.Abs(e.Pos.Y - position.Y) <= vertRange && (matches is null || matches(e)))];

    public ICoreAPI Api => World.Api;
    public IBlockAccessor BlockAccessor => World.BlockAccessor;
    public IGameCalendar Calendar => World.Calendar;
    public int Seed => World.Seed;
    public int SeaLevel => World.SeaLevel;
    public string SavegameIdentifier => World.SavegameIdentifier;
    public EntityPos DefaultSpawnPosition => World.DefaultSpawnPosition;
    public IList<Block> Blocks => World.Blocks;
    public IList<Item> Items => World.Items;
    public IList<CollectibleObject> Collectibles => World.Collectibles;
    public IPlayer[] AllOnlinePlayers => World.AllOnlinePlayers;
    public float[] SunLightLevels => World.SunLightLevels;
    public int SunBrightness => World.SunBrightness;
    public IClientPlayer Player => World.Player;
    public bool ForceLiquidSelectable { get => World.ForceLiquidSelectable; set => World.ForceLiquidSelectable = value; }
    public IBlockAccessor GetLockFreeBlockAccessor() => World.GetLockFreeBlockAccessor();
    public IBulkBlockAccessor GetBlockAccessorBulkUpdate(bool synchronize, bool relight, bool debug = false) => World.GetBlockAccessorBulkUpdate(synchronize, relight, debug);
    public Block GetBlock(AssetLocation blockCode) => World.GetBlock(blockCode);
    public Block GetBlock(int blockId) => World.GetBlock(blockId);
    public Item GetItem(AssetLocation itemCode) => World.GetItem(itemCode);
    public IPlayer PlayerByUid(string playerUid) => World.PlayerByUid(playerUid);
    /// <summary>Every kind goes into the client's own particle pools.</summary>
    public void SpawnParticles(IParticlePropertiesProvider particlePropertiesProvider, IPlayer dualCallByPlayer = null)
        => clientSystems.OfType<SystemRenderParticles>().First().Spawn(particlePropertiesProvider);
    /// <summary>
    /// This stub ignores the player, mode, shape and scale and hands the highlight system no
    /// colours; the game's client passes these on, so relative modes, other shapes and scaling take
    /// effect there.
    /// </summary>
    public void HighlightBlocks(IPlayer player, int slotId, List<BlockPos> blocks, EnumHighlightBlocksMode mode = EnumHighlightBlocksMode.Absolute, EnumHighlightShape shape = EnumHighlightShape.Arbitrary, float scale = 1f)
        => clientSystems.OfType<SystemHighlightBlocks>().First().Highlight(slotId, [.. blocks], []);
    public long RegisterCallback(Action<float> onDelayedCallback, int millisecondDelay) => World.RegisterCallback(onDelayedCallback, millisecondDelay);
    public int ApplyColorMapOnRgba(string climateColorMap, string seasonColorMap, int rgba, int posX, int posY, int posZ, bool flipRb = true)
        => World.ApplyColorMapOnRgba(climateColorMap, seasonColorMap, rgba, posX, posY, posZ, flipRb);
    public void RayTraceForSelection(Vec3d fromPos, Vec3d toPos, ref BlockSelection blockSelection, ref EntitySelection entitySelection, BlockFilter bfilter = null, EntityFilter efilter = null)
        => World.RayTraceForSelection(fromPos, toPos, ref blockSelection, ref entitySelection, bfilter, efilter);
}
