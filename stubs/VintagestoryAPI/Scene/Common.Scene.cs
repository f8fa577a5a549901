/* Stand-in for the game's API (Vintagestory.API.Common): mod systems, asset origins, particle kinds, the
 * animated block renderer and the smaller common types the add-on uses. */
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace Vintagestory.API.Common;

/// <summary>A particle kind described by distributions: each spawn draws its values from them.</summary>
public partial class AdvancedParticleProperties : IParticlePropertiesProvider
{
    public NatFloat Quantity = NatFloat.createUniform(1, 0), Size = NatFloat.createUniform(1, 0), LifeLength = NatFloat.createUniform(1, 0);
    float IParticlePropertiesProvider.Quantity => Quantity.nextFloat();
    float IParticlePropertiesProvider.Size => Size.nextFloat();
    float IParticlePropertiesProvider.LifeLength => LifeLength.nextFloat();
    /// <summary>The base position moved by a draw of each offset.</summary>
    Vec3d IParticlePropertiesProvider.Pos => new(basePos.X + PosOffset[0].nextFloat(), basePos.Y + PosOffset[1].nextFloat(), basePos.Z + PosOffset[2].nextFloat());
    float IParticlePropertiesProvider.GravityEffect => GravityEffect.nextFloat();
    EnumParticleModel IParticlePropertiesProvider.ParticleModel => ParticleModel;
}
/// <summary>Draws an animated block mesh at a position.</summary>
public partial class AnimatableRenderer : IRenderer
{
    protected Vec3d pos;
    protected AnimatorBase animator;
    public double RenderOrder => 0.5;
    public int RenderRange => 99;
    public virtual void OnRenderFrame(float deltaTime, EnumRenderStage stage) { }
    public virtual void Dispose() { }
}
/// <summary>A bitmap held as packed ARGB pixels.</summary>
public partial class BakedBitmap : IBitmap
{
    public int[] TexturePixels;
    public int Width { get; set; }
    public int Height { get; set; }
    public int[] Pixels => TexturePixels;
}
/// <summary>Which layer of a block position to read.</summary>
public static partial class BlockLayersAccess { public const int Default = 0, Solid = 1, Fluid = 2, MostSolid = 3; }
public enum EnumGetClimateMode { WorldGenValues, NowValues }
/// <summary>The game's own assets folder.</summary>
public partial class GameOrigin : PathOrigin
{
    public GameOrigin(string assetsPath) : base("game", assetsPath) { }
}
/// <summary>What a particle spawner asks of a particle kind, each spawn: its colour first, which a kind may draw the rest by.</summary>
public partial interface IParticlePropertiesProvider
{
    float Quantity { get; }
    float Size { get; }
    float LifeLength { get; }
    Vec3d Pos { get; }
    float GravityEffect { get; }
    EnumParticleModel ParticleModel { get; }
    int GetRgbaColor(ICoreClientAPI capi);
    Vec3f GetVelocity(Vec3d pos);
}
/// <summary>A mod's system: the loader runs its lifecycle on each side it loads on.</summary>
public abstract partial class ModSystem
{
    /// <summary>The mod this system belongs to.</summary>
    public Mod Mod { get; set; }
    public virtual bool ShouldLoad(EnumAppSide forSide) => true;
    public virtual double ExecuteOrder() => 0.1;
    public virtual void StartPre(ICoreAPI api) { }
    public virtual void Start(ICoreAPI api) { }
    public virtual void StartClientSide(ICoreClientAPI api) { }
    public virtual void StartServerSide(ICoreServerAPI api) { }
    public virtual void Dispose() { }
}
/// <summary>Assets read from a folder: the game's or a mod's.</summary>
public partial class PathOrigin : IAssetOrigin
{
    public string Domain { get; }
    public string OriginPath { get; }
    public PathOrigin(string domain, string fullPath) { Domain = domain; OriginPath = fullPath; }
}
/// <summary>A particle kind with a fixed range for each value: quantity, colour, position, velocity, life and size.</summary>
public partial class SimpleParticleProperties : IParticlePropertiesProvider
{
    public float MinQuantity, AddQuantity, LifeLength, GravityEffect, MinSize, MaxSize;
    public int Color;
    public Vec3d MinPos, AddPos;
    public Vec3f MinVelocity, AddVelocity;
    public EnumParticleModel ParticleModel;
    public SimpleParticleProperties(float minQuantity, float maxQuantity, int color, Vec3d minPos, Vec3d maxPos, Vec3f minVelocity,
        Vec3f maxVelocity, float lifeLength = 1, float gravityEffect = 1, float minSize = 1, float maxSize = 1, EnumParticleModel model = EnumParticleModel.Cube)
    {
        MinQuantity = minQuantity; AddQuantity = maxQuantity - minQuantity; Color = color;
        MinPos = minPos; AddPos = new Vec3d(maxPos.X - minPos.X, maxPos.Y - minPos.Y, maxPos.Z - minPos.Z);
        MinVelocity = minVelocity; AddVelocity = new Vec3f(maxVelocity.X - minVelocity.X, maxVelocity.Y - minVelocity.Y, maxVelocity.Z - minVelocity.Z);
        LifeLength = lifeLength; GravityEffect = gravityEffect; MinSize = minSize; MaxSize = maxSize; ParticleModel = model;
    }
    float IParticlePropertiesProvider.Quantity => MinQuantity + AddQuantity * Random.Shared.NextSingle();
    float IParticlePropertiesProvider.Size => MinSize + (MaxSize - MinSize) * Random.Shared.NextSingle();
    float IParticlePropertiesProvider.LifeLength => LifeLength;
    Vec3d IParticlePropertiesProvider.Pos
        => new(MinPos.X + AddPos.X * Random.Shared.NextDouble(), MinPos.Y + AddPos.Y * Random.Shared.NextDouble(), MinPos.Z + AddPos.Z * Random.Shared.NextDouble());
    float IParticlePropertiesProvider.GravityEffect => GravityEffect;
    EnumParticleModel IParticlePropertiesProvider.ParticleModel => ParticleModel;
    int IParticlePropertiesProvider.GetRgbaColor(ICoreClientAPI capi) => Color;
    Vec3f IParticlePropertiesProvider.GetVelocity(Vec3d pos)
        => new(MinVelocity.X + AddVelocity.X * Random.Shared.NextSingle(), MinVelocity.Y + AddVelocity.Y * Random.Shared.NextSingle(), MinVelocity.Z + AddVelocity.Z * Random.Shared.NextSingle());
}
