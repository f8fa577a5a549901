/* Stand-in for the game's content (Vintagestory.GameContent, assembly VSEssentials): the blocks,
 * block entities, renderers, weather and physics the add-on reads. The fields that the add-on reads
 * by reflection keep their names; the renderers draw nothing here (no GPU) but hold what they would
 * draw, and the block entities hold their state, as the game fills it in. */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent;

/// <summary>A renderer of a block entity's contents at a position, drawn in the opaque stage.</summary>
public abstract partial class BlockContentsRenderer(ICoreClientAPI capi, BlockPos pos) : IRenderer
{
    protected ICoreClientAPI capi = capi;
    protected BlockPos pos = pos;
    public double RenderOrder => 0.5;
    public int RenderRange => 24;
    public virtual void OnRenderFrame(float deltaTime, EnumRenderStage stage) { }
    public virtual void Dispose() { }
}

public partial class FirepitContentsRenderer(ICoreClientAPI capi, BlockPos pos) : BlockContentsRenderer(capi, pos)
{
    MultiTextureMeshRef meshref;
    public IInFirepitRenderer contentStackRenderer;
    public ItemStack ContentStack;
    public ModelTransform Transform;
}

/// <summary>What draws a stack in a firepit in its own way.</summary>
public partial interface IInFirepitRenderer : IRenderer { }

public partial class ForgeContentsRenderer(ICoreClientAPI capi, BlockPos pos) : BlockContentsRenderer(capi, pos)
{
    ItemStack stack;
    float fuelLevel;
    bool burning;
    Vec3f rotationRad = new();
    Block block;
    MeshRef workItemMeshRef, coalMeshRef;
}

public partial class HelveHammerRenderer(ICoreClientAPI capi, BEHelveHammer be, BlockPos pos) : BlockContentsRenderer(capi, pos)
{
    BEHelveHammer be = be;
    MultiTextureMeshRef meshref;
    public float AngleRad;
}

public partial class QuernTopRenderer(ICoreClientAPI capi, BlockPos pos) : BlockContentsRenderer(capi, pos)
{
    MultiTextureMeshRef meshref;
    public bool ShouldRender;
    public float AngleRad;
}

public partial class GroundStorageRenderer(ICoreClientAPI capi, BlockEntityGroundStorage groundStorage) : BlockContentsRenderer(capi, groundStorage.Pos)
{
    BlockEntityGroundStorage groundStorage = groundStorage;
}

public partial class IngotMoldRenderer(ICoreClientAPI capi, BlockEntityIngotMold entity) : BlockContentsRenderer(capi, entity.Pos)
{
    BlockEntityIngotMold entity = entity;
    public int QuantityMolds = 1;
    public int LevelLeft, LevelRight;
    public float TemperatureLeft, TemperatureRight;
    public AssetLocation TextureNameLeft, TextureNameRight;
}

public partial class ToolMoldRenderer(ICoreClientAPI capi, BlockEntityToolMold entity, Cuboidf[] fillQuadsByLevel) : BlockContentsRenderer(capi, entity.Pos)
{
    BlockEntityToolMold entity = entity;
    Cuboidf[] fillQuadsByLevel = fillQuadsByLevel;
    public float Level, Temperature;
    public AssetLocation TextureName;
}

public partial class AnvilWorkItemRenderer(ICoreClientAPI capi, BlockEntityAnvil beAnvil) : BlockContentsRenderer(capi, beAnvil.Pos)
{
    BlockEntityAnvil beAnvil = beAnvil;
    MeshRef workItemMeshRef;
}

public partial class BloomeryContentsRenderer(ICoreClientAPI capi, BlockPos pos) : BlockContentsRenderer(capi, pos)
{
    float voxelHeight;
}

public partial class FruitpressContentsRenderer(ICoreClientAPI capi, BlockEntityFruitPress befruitpress) : BlockContentsRenderer(capi, befruitpress.Pos)
{
    BlockEntityFruitPress befruitpress = befruitpress;
    MultiTextureMeshRef mashMeshref;
    /// <summary>Rebuilds the mash mesh for the juice it holds.</summary>
    public void reloadMeshes(JuiceableProperties props, bool mustReload) => mashMeshref = mustReload ? null : mashMeshref;
}

public partial class ResonatorRenderer(ICoreClientAPI capi, BlockPos pos, float blockRotation) : BlockContentsRenderer(capi, pos)
{
    float blockRotation = blockRotation;
    long updatedTotalMs;
    public MeshRef cylinderMeshRef;
}

public partial class KnappingRenderer(ICoreClientAPI capi, BlockPos pos) : BlockContentsRenderer(capi, pos)
{
    public string Material;
}

public partial class ClayFormRenderer(ICoreClientAPI capi, BlockPos pos) : BlockContentsRenderer(capi, pos) { }

public partial class BlockEntitySignRenderer(ICoreClientAPI capi, BlockPos pos) : BlockContentsRenderer(capi, pos)
{
    protected LoadedTexture loadedTexture;
    protected float rotY, QuadWidth = 0.875f, QuadHeight = 0.40625f, translateX, translateY, translateZ, offsetX, offsetY, offsetZ;
    protected string text;
    /// <summary>Paints the text into the texture.</summary>
    protected LoadedTexture RenderText()
        => string.IsNullOrEmpty(text) ? null : loadedTexture = capi.Gui.TextTexture.GenTextTexture(text, CairoFont.WhiteSmallText());
}

public partial class ChestLabelRenderer(ICoreClientAPI capi, BlockPos pos) : BlockEntitySignRenderer(capi, pos) { }

public partial class BlockEntitySignPostRenderer(ICoreClientAPI capi, BlockPos pos) : BlockContentsRenderer(capi, pos)
{
    static float QuadWidth = 0.7f, QuadHeight = 0.1f;
    LoadedTexture loadedTexture;
    string[] textByCardinal = new string[8];
}

public partial class EchoChamberRenderer(Entity entity, ICoreClientAPI api) : EntityRenderer(entity, api) { }

/// <summary>Draws a shaped entity: its mesh, model matrix and the player it belongs to.</summary>
public partial class EntityShapeRenderer(Entity entity, ICoreClientAPI api) : EntityRenderer(entity, api)
{
    protected MultiTextureMeshRef meshRefOpaque;
    protected IPlayer player;
    public float[] ModelMat = Mat4f.Create();
    /// <summary>Tesselates the entity's shape and hands the mesh on.</summary>
    public virtual void TesselateShape(Action<MeshData> onMeshDataReady, string[] overrideSelectiveElements = null)
    {
        var client = entity.Properties?.Client;
        if (client?.LoadedShapeForEntity is not { } shape) return;
        capi.Tesselator.TesselateShape(new TesselationMetaData { TypeForLogging = "entity", Rotation = new Vec3f(), SelectiveElements = overrideSelectiveElements }, shape, out MeshData mesh);
        onMeshDataReady(mesh);
    }
    public virtual void TesselateShape() => TesselateShape(mesh => meshRefOpaque = capi.Render is null ? null : new MultiTextureMeshRef([capi.Render.UploadMesh(mesh)], mesh.TextureIds));
}

public partial class EntityPlayerShapeRenderer(Entity entity, ICoreClientAPI api) : EntityShapeRenderer(entity, api)
{
    MultiTextureMeshRef thirdPersonMeshRef;
    /// <summary>How tongs sit in the hand when no item says otherwise.</summary>
    public static ModelTransform DefaultTongTransform = new() { Translation = new(-0.68f, -0.52f, -0.6f), Rotation = new(-26, -13, -88) };
    /// <summary>Sets ModelMat to the player's model matrix, as seen from the camera.</summary>
    public void loadModelMatrixForPlayer(Entity entity, bool isSelf, float dt, bool isShadowPass)
    {
        Mat4f.Identity(ModelMat);
        if (!isSelf) Mat4f.Translate(ModelMat, ModelMat, (float)entity.Pos.X, (float)entity.Pos.Y, (float)entity.Pos.Z);
        Mat4f.RotateY(ModelMat, ModelMat, entity.Pos.Yaw + MathF.PI / 2);
    }
}

public partial class EntityItemRenderer(Entity entity, ICoreClientAPI api) : EntityRenderer(entity, api)
{
    float scaleRand, yRotRand;
}

/// <summary>An entity's inventory, as a behaviour.</summary>
public partial class EntityBehaviorContainer(Entity entity) : EntityBehavior(entity)
{
    public InventoryBase Inventory = new();
}

/// <summary>Physics run as a list of modules: a player's holds the player's liquid module.</summary>
public partial class EntityBehaviorControlledPhysics(Entity entity) : EntityBehavior(entity)
{
    protected List<PModule> physicsModules = [entity is EntityPlayer player ? new PModulePlayerInLiquid(player) : new PModuleInLiquid(entity)];
    /// <summary>The stand-in's player takes no movement input, so its controls stay idle.</summary>
    readonly EntityControls controls = new();

    /// <summary>A tick in steps of at most 1/30 s, so a slow frame does not carry the body through a block.</summary>
    public override void OnGameTick(float deltaTime)
    {
        for (float left = deltaTime; left > 0; left -= 1 / 30f) Step(Math.Min(left, 1 / 30f));
    }

    /// <summary>
    /// One step: what the feet and the swimming height are in, gravity off the ground, the modules that apply, air drag,
    /// then the move (motion is in blocks per 1/33 s), which stops on top of a solid block below.
    /// </summary>
    void Step(float dt)
    {
        EntityPos pos = entity.Pos;
        IBlockAccessor blocks = entity.World.BlockAccessor;
        int x = (int) Math.Floor(pos.X), z = (int) Math.Floor(pos.Z);
        entity.FeetInLiquid = blocks.GetBlock(new BlockPos(x, (int) Math.Floor(pos.Y), z, pos.Dimension)).IsLiquid();
        entity.Swimming = blocks.GetBlock(new BlockPos(x, (int) Math.Floor(pos.Y + entity.SwimmingOffsetY), z, pos.Dimension)).IsLiquid();
        if (!entity.OnGround) pos.Motion.Y -= GlobalConstants.GravityPerSecond * dt;
        foreach (PModule module in physicsModules)
            if (module.Applicable(entity, pos, controls)) module.DoApply(dt, entity, pos, controls);
        pos.Motion.Scale(Math.Pow(GlobalConstants.AirDragAlways, dt * 33));
        double y = pos.Y + pos.Motion.Y * dt * 33;
        var under = new BlockPos(x, (int) Math.Floor(y - 0.001), z, pos.Dimension);
        Block block = blocks.GetBlock(under);
        entity.OnGround = pos.Motion.Y <= 0 && block.Id != 0 && !block.IsLiquid();
        if (entity.OnGround) (y, pos.Motion.Y) = (under.Y + 1, 0);
        pos.SetPos(pos.X + pos.Motion.X * dt * 33, y, pos.Z + pos.Motion.Z * dt * 33);
    }
}

/// <summary>A block that falls, as an entity until it lands.</summary>
public partial class EntityBlockFalling : Entity
{
    public Block Block;
    public BlockPos initialPos;
    public bool InitialBlockRemoved, DoRender = true;
}

public abstract partial class PModule
{
    public virtual bool Applicable(Entity entity, EntityPos pos, EntityControls controls) => true;
    public virtual void DoApply(float dt, Entity entity, EntityPos pos, EntityControls controls) { }
}

/// <summary>Physics in a liquid: swimming and the current's push.</summary>
public partial class PModuleInLiquid : PModule
{
    public float Push;
    public PModuleInLiquid(Entity entity) { }
    public override bool Applicable(Entity entity, EntityPos pos, EntityControls controls) => entity.FeetInLiquid;
    public override void DoApply(float dt, Entity entity, EntityPos pos, EntityControls controls)
    {
        if (entity.Swimming && entity.Alive) HandleSwimming(dt, entity, pos, controls);
        // The water bears a swimmer up, a quarter more than gravity pulls, so a body floats at its top.
        if (entity.Swimming) pos.Motion.Y += GlobalConstants.GravityPerSecond * 1.25 * dt;
        pos.Motion.Scale(Math.Pow(GlobalConstants.WaterDrag, dt * 33));
    }
    /// <summary>Swims along the controls' fly vector, pushed by the current.</summary>
    public virtual void HandleSwimming(float dt, Entity entity, EntityPos pos, EntityControls controls)
        => pos.Motion.Add(controls.FlyVector.X * (1 + Push) * 0.03, controls.FlyVector.Y * (1 + Push) * 0.03, controls.FlyVector.Z * (1 + Push) * 0.03);
}

public partial class PModulePlayerInLiquid : PModuleInLiquid
{
    public PModulePlayerInLiquid(EntityPlayer entityPlayer) : base(entityPlayer) { }
}

public partial class BlockEntityContainer : BlockEntity
{
    public InventoryBase Inventory = new();
}

public partial class BlockEntityDisplay : BlockEntityContainer
{
    protected Dictionary<string, MeshData> MeshCache = new();
    protected virtual string getMeshCacheKey(ItemSlot slot) => slot.Itemstack?.Collectible?.Code + "-" + slot.Itemstack?.StackSize;
}

public partial class BlockEntityGroundStorage : BlockEntityDisplay
{
    /// <summary>Ground storage holds its four slots from the start, for what is put down on it.</summary>
    public BlockEntityGroundStorage() => Inventory.Slots.AddRange([new DummySlot(), new DummySlot(), new DummySlot(), new DummySlot()]);
    /// <summary>The stand-in's storage has one layout, the four slots it holds from the start, so there is nothing to work out.</summary>
    public void DetermineStorageProperties(ItemSlot sourceSlot) { }
    public void MarkDirty(bool redrawOnClient = false) { }
}

public partial class BlockEntityIngotMold : BlockEntity
{
    public float MeshAngle, TemperatureLeft, TemperatureRight;
}

public partial class BlockEntityToolMold : BlockEntity
{
    public float MeshAngle, Temperature;
}

public partial class BlockEntityAnvil : BlockEntity
{
    public ItemStack WorkItemStack;
    public byte[,,] Voxels = new byte[16, 6, 16];
}

public partial class BlockEntityFruitPress : BlockEntity
{
    public ItemSlot MashSlot = new DummySlot();
    public JuiceableProperties getJuiceableProps(ItemStack stack) => stack?.ItemAttributes?["juiceableProperties"].AsObject<JuiceableProperties>();
}

public partial class JuiceableProperties { }

public partial class BlockEntityPitKiln : BlockEntity
{
    public bool Lit, IsComplete;
}

public partial class BlockEntityQuern : BlockEntity
{
    /// <summary>The mesh of one part of the quern ("base" or "top").</summary>
    MeshData GenMesh(string type = "base") => Block is null ? null : Api is ICoreClientAPI capi ? capi.TesselatorManager.GetDefaultBlockMesh(Block) : null;
}

/// <summary>A recipe of voxels to knap or form.</summary>
public partial class LayeredVoxelRecipe { public bool[,,] Voxels = new bool[16, 16, 16]; }

public partial class BlockEntityKnappingSurface : BlockEntity
{
    public bool[,] Voxels = new bool[16, 16];
    public LayeredVoxelRecipe SelectedRecipe;
}

public partial class BlockEntityClayForm : BlockEntity
{
    ItemStack workItemStack;
    public bool[,,] Voxels = new bool[16, 16, 16];
    public LayeredVoxelRecipe SelectedRecipe;
    /// <summary>The first layer from the bottom that differs from the recipe, or -1.</summary>
    int NextNotMatchingRecipeLayer(int layerStart = 0)
    {
        if (SelectedRecipe?.Voxels is not { } wanted) return -1;
        for (int y = layerStart; y < 16; y++)
            for (int x = 0; x < 16; x++)
                for (int z = 0; z < 16; z++)
                    if (Voxels[x, y, z] != wanted[x, y, z]) return y;
        return -1;
    }
}

public partial class BEHelveHammer : BlockEntity
{
    public ItemStack HammerStack;
    public BlockFacing facing;
    MeshData GenHammerMesh() => HammerStack?.Collectible is Block block && Api is ICoreClientAPI capi ? capi.TesselatorManager.GetDefaultBlockMesh(block) : null;
}

public partial class BELantern : BlockEntity
{
    public string material = "copper", lining = "plain", glass = "quartz";
}

public partial class BEBehaviorShapeFromAttributes(BlockEntity blockentity) : BlockEntityBehavior(blockentity)
{
    public string Type;
}

public partial class BEBehaviorSupportBeam(BlockEntity blockentity) : BlockEntityBehavior(blockentity)
{
    public PlacedBeam[] Beams = [];
}

/// <summary>A beam placed between two points of a block.</summary>
public partial class PlacedBeam
{
    public Vec3d Start, End;
    public int BlockId;
}

public partial class BlockLantern : Block { }
public partial class BlockOilLamp : Block { }
public partial class BlockFirepit : Block { }

public partial class BlockShapeFromAttributes : Block
{
    /// <summary>The properties of one type of the block.</summary>
    public virtual BlockShapeType GetTypeProps(string code, ItemStack stack, BEBehaviorShapeFromAttributes be) => Types.GetValueOrDefault(code ?? "");
    public Dictionary<string, BlockShapeType> Types = new();
}

public partial class BlockShapeType { public string Code; public byte[] LightHsv; }

public partial class BlockLiquidContainerBase : Block
{
    /// <summary>What a liquid collectible says about being held in a container.</summary>
    public static WaterTightContainableProps GetContainableProps(ItemStack stack)
        => stack?.Collectible?.Attributes?["waterTightContainerProps"].AsObject<WaterTightContainableProps>();
}

/// <summary>How a liquid sits in a container: its texture and what it becomes when spilled.</summary>
public partial class WaterTightContainableProps
{
    public CompositeTexture Texture;
    public WhenSpilledProps WhenSpilled;
}

public partial class WhenSpilledProps { public JsonItemStack Stack; }

/// <summary>A stack as assets write it: its kind and code.</summary>
public partial class JsonItemStack
{
    public EnumItemClass Type;
    public AssetLocation Code;
}

public partial class ItemWorkItem : Item
{
    /// <summary>The voxels stored in a work item's attributes, 16 x 6 x 16.</summary>
    public static byte[,,] GetVoxels(ItemStack workitemStack)
    {
        var voxels = new byte[16, 6, 16];
        if (workitemStack?.Attributes.GetBytes("voxels") is { } bytes)
            for (int i = 0; i < Math.Min(bytes.Length, voxels.Length); i++) voxels[i / 96, i / 16 % 6, i % 16] = bytes[i];
        return voxels;
    }
    /// <summary>A mesh of one cube per filled voxel, a sixteenth of a block each.</summary>
    public static MeshData GenMesh(ICoreClientAPI capi, ItemStack workitemStack, byte[,,] voxels)
    {
        var mesh = new MeshData(24, 36);
        for (int x = 0; x < 16; x++)
            for (int y = 0; y < 6; y++)
                for (int z = 0; z < 16; z++)
                    if (voxels[x, y, z] != 0)
                        mesh.AddMeshData(CubeMeshUtil.GetCubeOnlyScaleXyz(1 / 32f, 1 / 32f, new Vec3f((x + 0.5f) / 16, (y + 10.5f) / 16, (z + 0.5f) / 16)));
        return mesh;
    }
}

public partial class ItemIngot : Item
{
    /// <summary>An ingot's voxels: a bar in the middle of the bottom layers.</summary>
    public static void CreateVoxelsFromIngot(ICoreAPI api, ref byte[,,] voxels, bool isBlisterSteel = false)
    {
        voxels = new byte[16, 6, 16];
        for (int x = 4; x < 11; x++) for (int y = 0; y < 2; y++) for (int z = 6; z < 9; z++) voxels[x, y, z] = (byte)(isBlisterSteel ? 2 : 1);
    }
}

public partial class ItemCreature : Item
{
    public Dictionary<string, CompositeTexture> Textures = new();
}

public partial class ItemTongs : Item { }

public partial class ItemSlotSkill : ItemSlot { }

/// <summary>A collectible that makes its mesh when it is inside something.</summary>
public partial interface IContainedMeshSource
{
    MeshData GenMesh(ItemSlot slot, ITextureAtlasAPI targetAtlas, BlockPos atBlockPos = null);
    string GetMeshCacheKey(ItemSlot slot);
}

public partial class CollectibleBehaviorCustomTongedShape(CollectibleObject collObj) : CollectibleBehavior(collObj)
{
    CompositeShape tongedShape;
}

/// <summary>Renders falling blocks as entities.</summary>
public partial class ModSystemRenderFallingBlocksFast : ModSystem { }

/// <summary>Places support beams: the workspace of each player while placing.</summary>
public partial class ModSystemSupportBeamPlacer : ModSystem, IRenderer
{
    Dictionary<string, BeamPlacerWorkSpace> workspaceByPlayer = new();
    public double RenderOrder => 0.5;
    public int RenderRange => 12;
    public void OnRenderFrame(float deltaTime, EnumRenderStage stage) { }
    /// <summary>Where the beam would end: the player's aim, relative to the start block.</summary>
    Vec3f getEndOffset(IPlayer player, BeamPlacerWorkSpace workspace)
    {
        if (player.CurrentBlockSelection is not { } selection) return workspace.startOffset;
        var hit = selection.HitPosition;
        return new Vec3f((float)(selection.Position.X - workspace.startPos.X + hit.X), (float)(selection.Position.Y - workspace.startPos.Y + hit.Y),
            (float)(selection.Position.Z - workspace.startPos.Z + hit.Z));
    }
    /// <summary>A beam mesh from the start to the end offset: the part meshes stretched along it, sagging by slump per metre.</summary>
    public static MeshData generateMesh(Vec3f start, Vec3f end, BlockFacing facing, MeshData[] origMeshes, float slumpPerMeter)
    {
        var mesh = new MeshData(4, 6);
        float length = MathF.Sqrt((end.X - start.X) * (end.X - start.X) + (end.Y - start.Y) * (end.Y - start.Y) + (end.Z - start.Z) * (end.Z - start.Z));
        foreach (MeshData part in origMeshes)
        {
            var piece = part.Clone().Scale(new Vec3f(0.5f, 0.5f, 0), 1, 1, length);
            piece.Translate(start.X - 0.5f, start.Y - 0.5f - slumpPerMeter * length / 2, start.Z);
            mesh.AddMeshData(piece);
        }
        return mesh;
    }
}

public partial class BeamPlacerWorkSpace
{
    public bool nowBuilding;
    public BlockPos startPos;
    public Vec3f startOffset, endOffset;
    public BlockFacing onFacing;
    public Block block;
    public MeshData[] currentMeshes;
}

/// <summary>The rifts near the player.</summary>
public partial class ModSystemRifts : ModSystem
{
    public Dictionary<int, Rift> riftsById = new();
}

public partial class Rift
{
    public int RiftId;
    public Vec3d Position = new();
    public float Size = 1;
    /// <summary>The size now: a rift swells and shrinks with the day.</summary>
    public float GetNowSize(ICoreAPI api) => Size * (0.8f + 0.2f * MathF.Sin((float)(api.World.Calendar?.TotalDays ?? 0) * MathF.PI * 2));
}

/// <summary>The temporal storm's effects, with the gears drawn in the sky.</summary>
public partial class TemporalStabilityEffects : ModSystem
{
    GearRenderer renderer;
}

public partial class GearRenderer : IRenderer
{
    List<MachineGear> mgears = new();
    float raiseyRelGears, counter;
    AnimationUtil tripodAnim;
    public double RenderOrder => 0.1;
    public int RenderRange => 9999;
    public void OnRenderFrame(float deltaTime, EnumRenderStage stage) => counter = GameMath.Mod(counter + deltaTime, 1000f);
    public void Dispose() { }
}

public partial class MachineGear
{
    public Vec3d Position = new(), Rot = new();
    public float Size = 1, Velocity;
}

/// <summary>Particles that entities make, updated into double buffers.</summary>
public partial class EntityParticleSystem : ModSystem, IRenderer
{
    public double RenderOrder => 1;
    public int RenderRange => 50;
    public void OnRenderFrame(float dt, EnumRenderStage stage) { }
    MeshData[] updateBuffers = [new(), new()];
    Vec3d[] cameraPos = [new(), new()];
    int readPosition;
    /// <summary>Swaps the buffers and remembers the camera for the next frame.</summary>
    public void OnNewFrame(float dt, Vec3d cameraPos)
    {
        readPosition = 1 - readPosition;
        this.cameraPos[readPosition] = cameraPos.Clone();
    }
}

/// <summary>The ropes and cloth of the world.</summary>
public partial class ClothManager : ModSystem
{
    Dictionary<int, ClothSystem> clothSystems = new();
}

public partial class ClothSystem
{
    public bool Active = true;
    public List<Vec3d> Points = new();
    /// <summary>Writes one point a vertex into the buffer; returns how many.</summary>
    public int UpdateMesh(MeshData updateMesh, float dt)
    {
        foreach (Vec3d point in Points) updateMesh.AddVertexWithFlagsSkipColor((float)point.X, (float)point.Y, (float)point.Z, 0, 0, 0);
        return Points.Count;
    }
}
