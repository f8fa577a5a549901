/* Stand-in for the game's API world model (Vintagestory.API.Common, .Datastructures, .MathTools):
 * collectibles, blocks, items, stacks and slots, block entities, selections, asset locations,
 * attributes and the small value types they carry, with the members the add-on reads. */
using System.Text.Json;
using System.Text.Json.Nodes;
using JsonObject = Vintagestory.API.Datastructures.JsonObject;
using Vintagestory.API.Client;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public enum EnumBlockMaterial { Air, Glass, Ice }
    public enum EnumRandomizeAxes { XYZ, XZ }

    /// <summary>A code with a domain, as "domain:path"; "game" when none is given.</summary>
    public partial class AssetLocation : IEquatable<AssetLocation>
    {
        public string Domain;
        public string Path;
        public AssetLocation(string domainAndPath)
        {
            int colon = domainAndPath.IndexOf(':');
            (Domain, Path) = colon < 0 ? ("game", domainAndPath) : (domainAndPath[..colon], domainAndPath[(colon + 1)..]);
        }
        public AssetLocation(string domain, string path) { Domain = domain ?? "game"; Path = path; }
        public static AssetLocation Create(string domainAndPath, string defaultDomain = "game")
            => domainAndPath.Contains(':') ? new(domainAndPath) : new(defaultDomain, domainAndPath);
        public AssetLocation Clone() => new(Domain, Path);
        public AssetLocation WithPathPrefixOnce(string prefix) { if (!Path.StartsWith(prefix, StringComparison.Ordinal)) Path = prefix + Path; return this; }
        public AssetLocation WithPathAppendixOnce(string appendix) { if (!Path.EndsWith(appendix, StringComparison.Ordinal)) Path += appendix; return this; }
        /// <summary>The path alone for the game's domain, else domain:path.</summary>
        public string ToShortString() => Domain == "game" ? Path : ToString();
        public override string ToString() => Domain + ":" + Path;
        public bool Equals(AssetLocation other) => other is not null && Domain == other.Domain && Path == other.Path;
        public override bool Equals(object obj) => obj is AssetLocation other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(Domain, Path);
        public static implicit operator AssetLocation(string code) => code is null ? null : new(code);
    }

    /// <summary>Anything that can be in a stack: a block or an item.</summary>
    public abstract partial class CollectibleObject
    {
        public int Id;
        public AssetLocation Code;
        public JsonObject Attributes;
        public byte[] LightHsv;
        public CollectibleBehavior[] CollectibleBehaviors = [];
        public string[] CreativeInventoryTabs;
        public Dictionary<string, string> Variant = new();
        public CompositeShape Shape;
        public abstract EnumItemClass ItemClass { get; }
        public string FirstCodePart(int posFromLeft = 0) { string[] parts = Code?.Path.Split('-') ?? [""]; return parts[Math.Min(posFromLeft, parts.Length - 1)]; }
        public string LastCodePart(int posFromRight = 0) { string[] parts = Code?.Path.Split('-') ?? [""]; return parts[Math.Max(0, parts.Length - 1 - posFromRight)]; }
        /// <summary>
        /// Ignores the world and returns the stored temperature as it is, or 20 when none is
        /// stored. The game also cools a stack over the game hours since its last update.
        /// </summary>
        public virtual float GetTemperature(IWorldAccessor world, ItemStack itemstack) => (float)(itemstack.Attributes.GetTreeAttribute("temperature")?.GetFloat("temperature", 20) ?? 20);
        /// <summary>The first behaviour, or this itself, that is a T.</summary>
        public T GetCollectibleInterface<T>() where T : class => this as T ?? CollectibleBehaviors.OfType<T>().FirstOrDefault();
    }

    public partial class Block : CollectibleObject
    {
        public override EnumItemClass ItemClass => EnumItemClass.Block;
        public int BlockId { get => Id; set => Id = value; }
        public EnumChunkRenderPass RenderPass;
        public EnumBlockMaterial BlockMaterial;
        public string LiquidCode;
        /// <summary>The class of the block entity placed with the block, or null.</summary>
        public string EntityClass;
        public int LiquidLevel;
        public bool ForFluidsLayer, RandomizeRotations, Frostable;
        public EnumRandomizeAxes RandomizeAxes;
        public int Fertility;
        public ColorMap ClimateColorMapResolved, SeasonColorMapResolved;
        public Dictionary<string, CompositeTexture> Textures = new();
        public Cuboidf[] CollisionBoxes = [new(0, 0, 0, 1, 1, 1)], SelectionBoxes = [new(0, 0, 0, 1, 1, 1)];
        public virtual bool IsLiquid() => LiquidCode is not null;
        public virtual Cuboidf[] GetCollisionBoxes(IBlockAccessor blockAccessor, BlockPos pos) => CollisionBoxes;
        public virtual Cuboidf[] GetSelectionBoxes(IBlockAccessor blockAccessor, BlockPos pos) => SelectionBoxes;
        /// <summary>
        /// Returns the block's short code, while the game returns the block's translated display
        /// name.
        /// </summary>
        public virtual string GetPlacedBlockName(IWorldAccessor world, BlockPos pos) => Code?.ToShortString();
    }

    public partial class Item : CollectibleObject
    {
        public override EnumItemClass ItemClass => EnumItemClass.Item;
    }

    public partial class ItemStack
    {
        public CollectibleObject Collectible;
        public ITreeAttribute Attributes = new TreeAttribute(), TempAttributes = new TreeAttribute();
        public ItemStack() { }
        public ItemStack(CollectibleObject collectible, int stacksize = 1)
        { Collectible = collectible; Class = collectible.ItemClass; Id = collectible.Id; StackSize = stacksize; }
        public Block Block => Collectible as Block;
        public Item Item => Collectible as Item;
        public JsonObject ItemAttributes => Collectible?.Attributes;
    }

    public partial class DummySlot
    {
        public DummySlot() { }
        public DummySlot(ItemStack stack) => Itemstack = stack;
    }

    /// <summary>A set of slots.</summary>
    public partial class InventoryBase
    {
        public List<ItemSlot> Slots = new();
        public ItemSlot this[int slotId] { get => Slots[slotId]; set => Slots[slotId] = value; }
        public int Count => Slots.Count;
        public IEnumerator<ItemSlot> GetEnumerator() => Slots.GetEnumerator();
    }

    /// <summary>The extra state and behaviour of a block at one position.</summary>
    public partial class BlockEntity
    {
        public BlockPos Pos;
        public ICoreAPI Api;
        public Block Block;
        public List<BlockEntityBehavior> Behaviors = new();
        public T GetBehavior<T>() where T : class => Behaviors.OfType<T>().FirstOrDefault();
    }

    public partial class BlockEntityBehavior
    {
        public BlockEntity Blockentity;
        public BlockEntityBehavior(BlockEntity blockentity) => Blockentity = blockentity;
    }

    public partial class CollectibleBehavior
    {
        public CollectibleObject collObj;
        public CollectibleBehavior(CollectibleObject collObj) => this.collObj = collObj;
    }

    public partial class BlockSelection
    {
        public Vec3d HitPosition = new();
        public Block Block;
        public BlockFacing Face;
        /// <summary>The point hit, with the y of the dimension the block is in.</summary>
        public Vec3d FullPosition => new(Position.X + HitPosition.X, Position.InternalY + HitPosition.Y, Position.Z + HitPosition.Z);
    }

    public partial class EntitySelection
    {
        public Entity Entity;
        public Vec3d Position, HitPosition;
    }

    /// <summary>A texture of a block or shape, with what baking made of it.</summary>
    public partial class CompositeTexture
    {
        public AssetLocation Base;
        public BakedCompositeTexture Baked;
    }

    /// <summary>A shape reference with its placement.</summary>
    public partial class CompositeShape
    {
        public AssetLocation Base;
        public float rotateX, rotateY, rotateZ, offsetX, offsetY, offsetZ;
        public int? QuantityElements;
        public string[] SelectiveElements, IgnoreElements;
        public CompositeShape[] BakedAlternates;
    }

    /// <summary>A colour map: its pixels and the padding around them.</summary>
    public partial class ColorMap
    {
        public int[] Pixels;
        public Size2i OuterSize;
        public int Padding;
    }

    /// <summary>Packs which colour maps tint a block, and where in them.</summary>
    public partial struct ColorMapData
    {
        public int Value;
        public ColorMapData(int seasonMapIndex, int climateMapIndex, int temperature, int rainFall, bool frostable)
            => Value = seasonMapIndex | climateMapIndex << 4 | temperature << 8 | rainFall << 16 | (frostable ? 1 << 24 : 0);
    }

    /// <summary>A model's placement: translation, rotation in degrees and scale about an origin.</summary>
    public partial class ModelTransform
    {
        public FastVec3f Translation, Rotation, Origin = new(0.5f, 0.5f, 0.5f), ScaleXYZ = new(1, 1, 1);
        public ModelTransform EnsureDefaultValues() { if (ScaleXYZ.X == 0 && ScaleXYZ.Y == 0 && ScaleXYZ.Z == 0) ScaleXYZ = new(1, 1, 1); return this; }
    }
}

namespace Vintagestory.API.Client
{
    using Vintagestory.API.Common;

    public partial class BakedCompositeTexture
    {
        public int TextureSubId;
        public AssetLocation BakedName;
        public BakedCompositeTexture[] BakedVariants, BakedTiles;
    }
}

namespace Vintagestory.API.Datastructures
{
    /// <summary>Named values of a stack, an entity or a world's configuration.</summary>
    public partial interface ITreeAttribute
    {
        int Count { get; }
        bool HasAttribute(string key);
        int GetInt(string key, int defaultValue = 0);
        float GetFloat(string key, float defaultValue = 0);
        double GetDouble(string key, double defaultValue = 0);
        string GetString(string key, string defaultValue = null);
        byte[] GetBytes(string key, byte[] defaultValue = null);
        ITreeAttribute GetTreeAttribute(string key);
        bool IsTrue(string key);
        object this[string key] { get; set; }
    }

    /// <summary>A tree of named values, kept in a dictionary.</summary>
    public partial class TreeAttribute : ITreeAttribute
    {
        readonly Dictionary<string, object> values = new();
        public int Count => values.Count;
        public object this[string key] { get => values.GetValueOrDefault(key); set => values[key] = value; }
        public bool HasAttribute(string key) => values.ContainsKey(key);
        T Get<T>(string key, T defaultValue) => values.TryGetValue(key, out object value) && value is T typed ? typed : defaultValue;
        public int GetInt(string key, int defaultValue = 0) => Get(key, defaultValue);
        public float GetFloat(string key, float defaultValue = 0) => Get(key, defaultValue);
        public double GetDouble(string key, double defaultValue = 0) => Get(key, defaultValue);
        public string GetString(string key, string defaultValue = null) => Get(key, defaultValue);
        public byte[] GetBytes(string key, byte[] defaultValue = null) => Get(key, defaultValue);
        public ITreeAttribute GetTreeAttribute(string key) => Get<ITreeAttribute>(key, null);
        public bool IsTrue(string key) => Get(key, false);
    }

    /// <summary>A read-only view of a JSON value; a missing one reads as its defaults.</summary>
    public partial class JsonObject(JsonNode token)
    {
        /// <summary>
        /// Here the token is a System.Text.Json node, while the game's JsonObject wraps a
        /// Newtonsoft.Json JToken.
        /// </summary>
        public JsonNode Token => token;
        public bool Exists => token is not null;
        public JsonObject this[string key] => new(token is System.Text.Json.Nodes.JsonObject o ? o[key] : null);
        public bool IsTrue(string key) => this[key].AsBool();
        public bool AsBool(bool defaultValue = false) => token is JsonValue v && v.TryGetValue(out bool b) ? b : defaultValue;
        public float AsFloat(float defaultValue = 0) => token is JsonValue v && v.TryGetValue(out double d) ? (float)d : defaultValue;
        public string AsString(string defaultValue = null) => token is JsonValue v && v.TryGetValue(out string s) ? s : defaultValue;
        public T[] AsArray<T>(T[] defaultValue = null) => token is JsonArray ? AsObject<T[]>() : defaultValue;
        public T AsObject<T>(T defaultValue = default) => token is null ? defaultValue
            : token.Deserialize<T>(new JsonSerializerOptions { IncludeFields = true, PropertyNameCaseInsensitive = true });
        public JsonObject[] AsArray() => token is JsonArray a ? a.Select(n => new JsonObject(n)).ToArray() : null;
    }
}

namespace Vintagestory.API.MathTools
{
    /// <summary>The six faces of a block.</summary>
    public partial class BlockFacing
    {
        public readonly int Index, HorizontalAngleIndex;
        public readonly string Code;
        public readonly Vec3i Normali;
        /// <summary>The face's normal packed into vertex flags: per axis a sign bit (13, 17, 21) and a magnitude of 7 above it.</summary>
        public int NormalPackedFlags => Pack(Normali.X, 13) | Pack(Normali.Y, 17) | Pack(Normali.Z, 21);
        static int Pack(int axis, int signBit) => axis == 0 ? 0 : (axis < 0 ? 1 << signBit : 0) | 7 << (signBit + 1);
        BlockFacing(int index, string code, int horizontalAngleIndex, Vec3i normal) { Index = index; Code = code; HorizontalAngleIndex = horizontalAngleIndex; Normali = normal; }
        public static readonly BlockFacing NORTH = new(0, "north", 1, new(0, 0, -1)), EAST = new(1, "east", 0, new(1, 0, 0)),
            SOUTH = new(2, "south", 3, new(0, 0, 1)), WEST = new(3, "west", 2, new(-1, 0, 0)), UP = new(4, "up", -1, new(0, 1, 0)), DOWN = new(5, "down", -1, new(0, -1, 0));
        public static readonly BlockFacing[] ALLFACES = [NORTH, EAST, SOUTH, WEST, UP, DOWN];
    }

    /// <summary>An axis-aligned box from (X1, Y1, Z1) to (X2, Y2, Z2).</summary>
    public partial class Cuboidf(float x1, float y1, float z1, float x2, float y2, float z2)
    {
        public float X1 = x1, Y1 = y1, Z1 = z1, X2 = x2, Y2 = y2, Z2 = z2;
        public Cuboidf() : this(0, 0, 0, 0, 0, 0) { }
        public float Width => X2 - X1;
        public float Height => Y2 - Y1;
        public float Length => Z2 - Z1;
    }

    /// <summary>Three floats as a value.</summary>
    public partial struct FastVec3f(float x, float y, float z)
    {
        public float X = x, Y = y, Z = z;
    }

    /// <summary>Three bytes as a value, such as a light's hue, saturation and brightness.</summary>
    public partial struct ThreeBytes(byte a, byte b, byte c)
    {
        public byte A = a, B = b, C = c;
        public byte this[int index] => index switch { 0 => A, 1 => B, _ => C };
        public static implicit operator ThreeBytes(byte[] bytes) => bytes is { Length: > 2 } ? new(bytes[0], bytes[1], bytes[2]) : default;
        public static explicit operator byte[](ThreeBytes bytes) => [bytes.A, bytes.B, bytes.C];
    }
}
