/* Stand-in for the game's API: paths, input, ambient, climate, mods, particles and the smaller
 * types the add-on reads, with plain values the game fills in and plain arithmetic where the
 * names ask for it. */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace Vintagestory.API.Config
{
    /// <summary>The game's folders; the game sets DataPath and AssetsPath at its start.</summary>
    public static partial class GamePaths
    {
        public static string DataPath = Path.Combine(Path.GetTempPath(), "VintagestoryData");
        public static string AssetsPath = Path.Combine(AppContext.BaseDirectory, "assets");
        public static string Binaries = AppContext.BaseDirectory;
        public static string ModConfig => Path.Combine(DataPath, "ModConfig");
        public static string Logs => Path.Combine(DataPath, "Logs");
        public static string DataPathMods => Path.Combine(DataPath, "Mods");
        public static string Cache => Path.Combine(DataPath, "Cache");
        public static string Screenshots => Path.Combine(DataPath, "Screenshots");
    }
}

namespace Vintagestory.API.Client
{
    public enum EnumCameraMode { FirstPerson, ThirdPerson, Overhead }
    public enum HotkeyType { CharacterControls, DevTool }
    public enum EnumHighlightBlocksMode { Absolute }
    public enum EnumHighlightShape { Arbitrary }

    /// <summary>Key codes, as KeyEvent.KeyCode and KeyCombination.KeyCode carry them.</summary>
    public enum GlKeys { Unknown, Enter, KeypadEnter, Escape, Space, Tab, PageUp, PageDown, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12 }

    /// <summary>A key with its modifiers.</summary>
    public partial class KeyCombination
    {
        public int KeyCode;
        public bool Ctrl, Alt, Shift;
        public KeyCombination Clone() => (KeyCombination)MemberwiseClone();
    }

    /// <summary>A hot key: its code, mapping and handler.</summary>
    public partial class HotKey
    {
        public string Code, Name;
        public HotkeyType KeyCombinationType;
        public KeyCombination DefaultMapping, CurrentMapping;
        public ActionConsumable<KeyCombination> Handler;
        public bool IsGlobalHotkey;
    }

    public partial class KeyEvent
    {
        public int KeyCode;
        public bool Handled, ShiftPressed, CtrlPressed, AltPressed;
    }

    /// <summary>The fog and light the scene blends from its modifiers, each with a weight.</summary>
    public partial interface IAmbientManager
    {
        AmbientModifier Base { get; }
        IDictionary<string, AmbientModifier> CurrentModifiers { get; }
        float BlendedSceneBrightness { get; }
        float BlendedFogBrightness { get; }
        float BlendedFogDensity { get; }
        float BlendedFogMin { get; }
        Vec4f BlendedFogColor { get; }
    }

    /// <summary>Spawns particles off the main thread.</summary>
    public partial interface IAsyncParticleManager
    {
        int Spawn(IParticlePropertiesProvider particleProperties);
    }

    public partial interface IClientEventAPI
    {
        event Action<Entity> OnEntitySpawn;
        void UnregisterCallback(long listenerId);
    }

    public partial interface IClientWorldAccessor
    {
        /// <summary>The sun's brightness now, 0 to 31.</summary>
        int SunBrightness { get; }
    }

    public partial interface IRenderAPI
    {
        int FrameWidth { get; }
        int FrameHeight { get; }
        DefaultShaderUniforms ShaderUniforms { get; }
        double[] CameraMatrixOrigin { get; }
        float[] CameraMatrixOriginf { get; }
        double[] PerspectiveProjectionMat { get; }
        double[] PerspectiveViewMat { get; }
        float[] CurrentProjectionMatrix { get; }
        bool CameraStuck { get; }
        FrameBufferRef CurrentFrameBuffer { get; }
        List<FrameBufferRef> FrameBuffers { get; }
        ItemRenderInfo GetItemStackRenderInfo(ItemSlot inSlot, EnumItemRenderTarget ground, float dt);
        void Render2DTexturePremultipliedAlpha(int textureid, float posX, float posY, float width, float height, float z = 50, Vec4f color = null);
        MeshRef UploadMesh(MeshData data);
        void UpdateMesh(MeshRef meshRef, MeshData updatedata);
        void RenderMesh(MeshRef meshRef);
    }

    public partial class ElementBounds
    {
        public double fixedAlignmentOffsetX, fixedAlignmentOffsetY;
        public ElementBounds WithFixedAlignmentOffset(double x, double y) { fixedAlignmentOffsetX = x; fixedAlignmentOffsetY = y; return this; }
    }

    public partial class GuiElementSlider
    {
        public int AlarmValue;
        /// <summary>The value from which the slider shows in warning colour.</summary>
        public void SetAlarmValue(int value) => AlarmValue = value;
    }

    public partial class BitmapRef : IDisposable
    {
        public virtual void Dispose() => Pixels = [];
    }
}

namespace Vintagestory.API.Common
{
    public enum EnumMouseButton { Left, Middle, Right }
    public enum EnumAppSide { Server, Client, Universal }
    public enum EnumChatType { Notification, OthersMessage, CommandSuccess, CommandError }
    public enum EnumClientState { Offline, Connected, Playing }
    public enum EnumModSourceType { CS, DLL, ZIP, Folder }
    public enum EnumPrecipitationType { Auto, Rain, Snow, Hail }

    /// <summary>A weighted value of an ambient modifier.</summary>
    public partial class WeightedFloat
    {
        public float Value, Weight;
    }

    public partial class WeightedFloatArray
    {
        public float[] Value;
        public float Weight;
    }

    /// <summary>One contribution to the scene's ambient: fog and light, each weighted.</summary>
    public partial class AmbientModifier
    {
        public WeightedFloatArray FogColor = new(), AmbientColor = new();
        public WeightedFloat FogDensity = new(), FogMin = new(), FogBrightness = new(), SceneBrightness = new();
    }

    /// <summary>What the weather and climate are at a place.</summary>
    public partial class ClimateCondition
    {
        public float Temperature, WorldGenTemperature, Rainfall, WorldgenRainfall, RainCloudOverlay, ForestDensity, ShrubDensity, Fertility;
    }

    /// <summary>The climate's rules: temperature by height and latitude, rain, fertility.</summary>
    public static partial class Climate
    {
        /// <summary>The temperature byte, lowered 1.5 steps for every block above sea level.</summary>
        public static int GetAdjustedTemperature(int unscaledTemp, int distToSeaLevel)
            => (int)GameMath.Clamp(unscaledTemp - Math.Max(0, distToSeaLevel) * 1.5f, 0, 255);
        /// <summary>The temperature byte on a scale of -20 to 40 degrees Celsius.</summary>
        public static float DescaleTemperature(float temperature) => temperature / 255f * 60f - 20f;
        public static int GetScaledAdjustedTemperature(int unscaledTemp, int distToSeaLevel) => (int)DescaleTemperature(GetAdjustedTemperature(unscaledTemp, distToSeaLevel));
        public static float GetScaledAdjustedTemperatureFloat(int unscaledTemp, int distToSeaLevel) => DescaleTemperature(GetAdjustedTemperature(unscaledTemp, distToSeaLevel));
        /// <summary>Rain above the height of 200 blocks thins out.</summary>
        public static int GetRainFall(int rainfall, int y) => Math.Min(255, rainfall + Math.Max(0, (y - 200) / -2));
        /// <summary>Fertility grows with rain and warmth and falls with height.</summary>
        public static int GetFertility(int rainfall, float scaledTemp, float posYRel)
            => (int)GameMath.Clamp(rainfall * GameMath.Clamp((scaledTemp + 20) / 40f, 0, 1) * (1 - 0.5f * GameMath.Clamp(posYRel, 0, 1)), 0, 255);
        public static int GetFertilityFromUnscaledTemp(int rainfall, int unscaledTemp, float posYRel)
            => GetFertility(rainfall, DescaleTemperature(unscaledTemp), posYRel);
    }

    public partial class ModInfo
    {
        public string ModID, Name, Version;
        public EnumAppSide Side = EnumAppSide.Universal;
    }

    /// <summary>A loaded mod: its info and where it came from.</summary>
    public partial class Mod
    {
        public ModInfo Info;
        public string FileName, SourcePath;
        public EnumModSourceType SourceType;
    }

    public partial class AdvancedParticleProperties
    {
        public NatFloat[] HsvaColor = [NatFloat.createUniform(0, 0), NatFloat.createUniform(0, 0), NatFloat.createUniform(255, 0), NatFloat.createUniform(255, 0)];
        public NatFloat[] PosOffset = [NatFloat.createUniform(0, 0), NatFloat.createUniform(0, 0), NatFloat.createUniform(0, 0)];
        public NatFloat[] Velocity = [NatFloat.createUniform(0, 0), NatFloat.createUniform(0, 0), NatFloat.createUniform(0, 0)];
        public NatFloat GravityEffect = NatFloat.createUniform(1, 0);
        public EvolvingNatFloat SizeEvolve, OpacityEvolve, RedEvolve, GreenEvolve, BlueEvolve;
        public EnumParticleModel ParticleModel = EnumParticleModel.Cube;
        public int VertexFlags;
        public float WindAffectednes, WindAffectednesAtPos, Bounciness;
        public bool SelfPropelled, TerrainCollision = true, DieInLiquid;
        public Vec3d basePos = new();
        public Vec3f baseVelocity = new();
        /// <summary>A colour drawn from HsvaColor, packed as RGBA bytes.</summary>
        public int GetRgbaColor(ICoreClientAPI capi)
        {
            int[] rgb = ColorUtil.Hsv2RgbInts((int)HsvaColor[0].nextFloat(), (int)HsvaColor[1].nextFloat(), (int)HsvaColor[2].nextFloat());
            return rgb[0] | rgb[1] << 8 | rgb[2] << 16 | (int)GameMath.Clamp(HsvaColor[3].nextFloat(), 0, 255) << 24;
        }
        /// <summary>A velocity drawn from Velocity, plus the base velocity.</summary>
        public Vec3f GetVelocity(Vec3d pos)
            => new(baseVelocity.X + Velocity[0].nextFloat(), baseVelocity.Y + Velocity[1].nextFloat(), baseVelocity.Z + Velocity[2].nextFloat());
    }

    public partial interface IAsset
    {
        /// <summary>The asset's bytes decoded as an image.</summary>
        BitmapRef ToBitmap(ICoreClientAPI capi);
    }

    public partial class CollectibleObject
    {
        public AdvancedParticleProperties[] ParticleProperties;
        public virtual byte[] GetLightHsv(IBlockAccessor blockAccessor, BlockPos pos, ItemStack stack = null) => LightHsv;
    }

    public partial class Block
    {
        public CompositeShape ShapeInventory;
        /// <summary>The middle of the block's top face.</summary>
        public FastVec3f TopMiddlePos = new(0.5f, 1, 0.5f);
    }

    public partial class CompositeShape
    {
        public bool VoxelizeTexture;
    }

    /// <summary>Runs work on the thread pool, named for the logs.</summary>
    public static partial class TyronThreadPool
    {
        public static void QueueTask(Action callback, string caller = "") => ThreadPool.QueueUserWorkItem(_ => callback());
    }

    public partial interface IBlockAccessor
    {
        void SetBlock(int blockId, BlockPos pos);
        void SetBlock(Block block, BlockPos pos);
        /// <summary>Block light RGB and sun light (in the top byte) at a position.</summary>
        int GetLightRGBsAsInt(int posX, int posY, int posZ);
    }
}

namespace Vintagestory.API.Common.Entities
{
    public partial class EntityProperties
    {
        public string Class;
    }

    public partial class EntityClientProperties
    {
        public float Size = 1;
    }
}

namespace Vintagestory.API.Datastructures
{
    public partial interface ITreeAttribute
    {
        bool GetBool(string key, bool defaultValue = false);
        double GetDecimal(string key, double defaultValue = 0);
    }

    public partial class TreeAttribute
    {
        public bool GetBool(string key, bool defaultValue = false) => values.TryGetValue(key, out object value) && value is bool b ? b : defaultValue;
        public double GetDecimal(string key, double defaultValue = 0) => values.TryGetValue(key, out object value) ? Convert.ToDouble(value) : defaultValue;
    }
}

namespace Vintagestory.API.MathTools
{
    public partial class BlockPos
    {
        public BlockPos Down(int dy = 1) => Up(-dy);
    }

    public static partial class ColorUtil
    {
        public static int ToRgba(int a, int r, int g, int b) => a << 24 | r << 16 | g << 8 | b;
    }

    /// <summary>Open simplex noise of several octaves.</summary>
    public partial class SimplexNoise(double[] amplitudes, double[] frequencies, long seed)
    {
        /// <summary>The noise at a point, moving through time.</summary>
        public double Noise(double x, double y, double z) => Noise(x + z * 0.7, y - z * 0.3);
        public double Noise(double x, double y)
        {
            double value = 0;
            for (int i = 0; i < amplitudes.Length; i++)
                value += amplitudes[i] * Math.Sin((x + seed % 1000) * frequencies[i] * 1.7) * Math.Cos((y - seed % 997) * frequencies[i] * 1.3);
            return value;
        }
    }

    /// <summary>A linear congruential random source seeded per position.</summary>
    public partial class LCGRandom(long seed)
    {
        long state = seed;
        public int NextInt(int max) { state = state * 6364136223846793005L + 1442695040888963407L; return (int)((ulong)state >> 33) % max; }
    }

    public partial class EvolvingNatFloat
    {
        /// <summary>The value that says no evolving was set.</summary>
        public static readonly EvolvingNatFloat NoValueSet = create(EnumTransformFunction.IDENTICAL, 0);
    }
}

namespace Vintagestory.API.Server
{
    public enum EnumServerRunPhase { Start, WorldReady, RunGame, Shutdown }

    /// <summary>Who may run which commands.</summary>
    public static partial class Privilege
    {
        public const string controlserver = "controlserver", tp = "tp", chat = "chat";
    }

    /// <summary>How a chunk column is to be loaded.</summary>
    public partial class ChunkLoadOptions
    {
        public bool KeepLoaded;
        public Action OnLoaded;
    }

    public partial interface IServerPlayer
    {
        EnumClientState ConnectionState { get; }
    }

    public partial interface IWorldManagerAPI
    {
        IMapChunk GetMapChunk(int chunkX, int chunkZ);
    }
}

namespace Vintagestory.API.Common
{
    /// <summary>A profiled range of a frame, with its marks as children.</summary>
    public partial class ProfileEntryRange
    {
        public string Code;
        public long ElapsedTicks;
        public Dictionary<string, ProfileEntryRange> ChildrenByName = new();
    }

    public partial class FrameProfilerUtil
    {
        /// <summary>The last frame's marks: each child holds the ticks since the one before it.</summary>
        public ProfileEntryRange PrevRootEntry
        {
            get
            {
                var root = new ProfileEntryRange { Code = "all" };
                long last = 0;
                foreach (var (code, ticks) in Marks.OrderBy(m => m.Value)) { root.ChildrenByName[code] = new() { Code = code, ElapsedTicks = ticks - last }; last = ticks; }
                root.ElapsedTicks = last;
                return root;
            }
        }
    }

    public partial interface ILogger
    {
        void VerboseDebug(string format, params object[] args) => Log("VerboseDebug", format, args);
    }

    public partial interface IGameCalendar
    {
        double TotalHours { get; }
    }

    public partial interface IMapChunk
    {
        int[] TopRockIdMap { get; }
    }

    public partial class ItemSlot
    {
        /// <summary>Tells the slot's inventory that the slot changed.</summary>
        public virtual void MarkDirty() => Dirty = true;
        public bool Dirty;
    }

    public partial class AdvancedParticleProperties
    {
        public AdvancedParticleProperties Clone() => (AdvancedParticleProperties)MemberwiseClone();
    }

    public partial class ColorMap
    {
        /// <summary>Whether the map is kept in the block atlas, and where.</summary>
        public bool LoadIntoBlockTextureAtlas;
        public int BlockAtlasTextureSubId;
        /// <summary>Which rectangle of the colour map atlas this map is.</summary>
        public int RectIndex;
    }

    public partial class CompositeTexture
    {
        public CompositeTexture() { }
        public CompositeTexture(AssetLocation @base) => Base = @base;
        public CompositeTexture Clone() => new(Base?.Clone()) { Baked = Baked };
        /// <summary>Resolves the texture's file: the base under textures/, with .png.</summary>
        public void Bake(IAssetManager assetManager)
            => Baked = new BakedCompositeTexture { BakedName = Base.Clone().WithPathPrefixOnce("textures/").WithPathAppendixOnce(".png"), TextureFilenames = [Base.Clone()] };
    }

    public partial class Shape
    {
        public int AnimationsVersion;
        /// <summary>Prefixes the shape's texture codes, so that they do not meet the parent's when it is stepped on.</summary>
        public void SubclassForStepParenting(string texturePrefixCode, float damageEffect = 0)
        {
            if (string.IsNullOrEmpty(texturePrefixCode)) return;
            Textures = Textures.ToDictionary(t => texturePrefixCode + t.Key, t => t.Value);
        }
        /// <summary>Adds a child shape's textures to this one, each handed to onTexture.</summary>
        public bool StepParentShape(Shape childShape, string childLocationForLogging, string parentLocationForLogging,
            ILogger logger, Action<string, AssetLocation> onTexture, int damageEffect = 0)
        {
            foreach (var (code, location) in childShape.Textures) { Textures[code] = location; onTexture?.Invoke(code, location); }
            return true;
        }
    }

    public partial class AnimatableRenderer
    {
        public MultiTextureMeshRef mtmeshrefOpaque;
        public bool ShouldRender = true;
        public float[] CustomTransform;
        public float ScaleX = 1, ScaleY = 1, ScaleZ = 1;
        public Vec3f rotationDeg;
        public Vec4f renderColor = new(1, 1, 1, 1);
        public float FogAffectedness = 1;
    }

    /// <summary>Animates a shape for the renderer that draws it.</summary>
    public partial class AnimationUtil
    {
        public AnimatableRenderer renderer;
    }
}

namespace Vintagestory.API.Client
{
    public partial class BakedCompositeTexture
    {
        public AssetLocation[] TextureFilenames = [];
    }

    public partial class FrameBufferRef
    {
        public int DepthTextureId;
    }

    public partial class ParticleBase
    {
        /// <summary>How far the particle moved in its last physics step.</summary>
        public double prevPosDeltaX, prevPosDeltaY, prevPosDeltaZ;
    }

    public partial class DefaultShaderUniforms
    {
        public float[] FogSpheres = [];
        public int FogSphereQuantity, SeaLevel;
        public float SeasonTemperature, WindWaveCounter, WindWaveCounterHighFreq, WaterWaveCounter, WindSpeed, FlatFogDensity, FlatFogStartYPos;
    }
}

namespace Vintagestory.API.MathTools
{
    public partial class Cuboidf
    {
        public float XSize => X2 - X1;
        public float ZSize => Z2 - Z1;
    }

    /// <summary>A colour as four bytes.</summary>
    public partial struct VSColor
    {
        public byte R, G, B, A;
    }

    public partial class Vec3f
    {
        public float DistanceTo(Vec3f other) => MathF.Sqrt((X - other.X) * (X - other.X) + (Y - other.Y) * (Y - other.Y) + (Z - other.Z) * (Z - other.Z));
    }
}
