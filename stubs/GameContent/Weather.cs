/* Stand-in for the game's content (Vintagestory.GameContent): weather. Each region simulates a
 * blend of an old and a new weather pattern; patterns give cloud thickness from noise; the client
 * system keeps the regions it holds, the weather at the player, lightning and its cloud renderer,
 * whose private fields the add-on reads by name. Values are what the simulation last set. */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent;

/// <summary>A pattern's current values.</summary>
public partial class WeatherPatternState
{
    public int Index;
    public float nowCloudBrightness = 1, nowbaseThickness, nowThicknessMul = 1, nowThinCloudModeness, nowHeightMul = 1, nowBrightness = 1, nowbaseOpaqueness = 1, nowUndulatingCloudModeness;
}

public partial class WeatherPatternConfig { public string Code; }

/// <summary>A weather pattern: its config, state and noise for cloud thickness.</summary>
public partial class WeatherPattern
{
    /// <summary>Tiles of noise around a region, so that blends at its edge have values.</summary>
    public const int NoisePadding = 4;
    public WeatherPatternConfig config = new();
    public WeatherPatternState State = new();
    public SimplexNoise LocationalCloudThicknessGen = new([1, 0.5], [0.1, 0.3], 1);
}

public partial class WeatherEventState { public float LightningRate, LightningMinTemp; }
public partial class WeatherEvent { public WeatherEventState State = new(); }

/// <summary>A region's climate map: colours packed as temperature, rain and more, with padding.</summary>
public partial class IntDataMap2D
{
    public int[] Data = [];
    public int Size, TopLeftPadding, BottomRightPadding;
    public int InnerSize => Size - TopLeftPadding - BottomRightPadding;
    /// <summary>The four nearest inner pixels blended per byte.</summary>
    public int GetUnpaddedColorLerped(float x, float z)
    {
        int x0 = (int)x, z0 = (int)z, x1 = Math.Min(x0 + 1, InnerSize - 1), z1 = Math.Min(z0 + 1, InnerSize - 1);
        float fx = x - x0, fz = z - z0;
        int At(int px, int pz) => Data[(pz + TopLeftPadding) * Size + px + TopLeftPadding];
        int result = 0;
        for (int shift = 0; shift < 32; shift += 8)
        {
            float top = GameMath.Lerp(At(x0, z0) >> shift & 255, At(x1, z0) >> shift & 255, fx);
            float bottom = GameMath.Lerp(At(x0, z1) >> shift & 255, At(x1, z1) >> shift & 255, fx);
            result |= (int)GameMath.Lerp(top, bottom, fz) << shift;
        }
        return result;
    }
}

public partial class MapRegion { public IntDataMap2D ClimateMap; }

/// <summary>The weather of one region: a blend, by Weight, of the new pattern over the old.</summary>
public partial class WeatherSimulationRegion
{
    public int regionX, regionZ, cloudTilebasePosX, cloudTilebasePosZ;
    public float Weight = 1;
    public bool IsDummy;
    public WeatherPattern OldWePattern = new(), NewWePattern = new();
    public WeatherEvent CurWeatherEvent;
    public MapRegion MapRegion;
    float Blend(Func<WeatherPatternState, float> value) => value(NewWePattern.State) * Weight + value(OldWePattern.State) * (1 - Weight);
    public float GetBlendedCloudOpaqueness() => Blend(s => s.nowbaseOpaqueness);
    public float GetBlendedCloudBrightness(float b) => b * Blend(s => s.nowBrightness);
    public float GetBlendedThinCloudModeness() => Blend(s => s.nowThinCloudModeness);
    public float GetBlendedUndulatingCloudModeness() => Blend(s => s.nowUndulatingCloudModeness);
}

/// <summary>The weather at a place, blended from the four regions around it.</summary>
public partial class WeatherDataSnapshot
{
    public EnumPrecipitationType BlendedPrecType;
    public float snowThresholdTemp = 4, lightningMinTemp;
}

/// <summary>Reads the weather at positions from the regions the system holds.</summary>
public partial class WeatherDataReaderPreLoad(ICoreAPI api, WeatherSystemBase ws)
{
    public WeatherSimulationRegion[] AdjacentSims = new WeatherSimulationRegion[4];
    public float LerpLeftRight, LerpTopBot;
    public double lerpRainCloudOverlay;
    /// <summary>Picks the four regions around the position and the blend between them.</summary>
    public void LoadAdjacentSims(Vec3d pos)
    {
        int size = api.World.BlockAccessor.RegionSize;
        double rx = pos.X / size - 0.5, rz = pos.Z / size - 0.5;
        int x = (int)Math.Floor(rx), z = (int)Math.Floor(rz);
        LerpLeftRight = (float)(rx - x);
        LerpTopBot = (float)(rz - z);
        AdjacentSims = [ws.getOrCreateWeatherSimForRegion(x, z), ws.getOrCreateWeatherSimForRegion(x + 1, z),
            ws.getOrCreateWeatherSimForRegion(x, z + 1), ws.getOrCreateWeatherSimForRegion(x + 1, z + 1)];
    }
    public void LoadLerp(Vec3d pos) => LoadAdjacentSims(pos);
    public void EnsureCloudTileCacheIsFresh(Vec3i tilePos) { }
    double Blend(Func<WeatherSimulationRegion, double> value)
        => GameMath.BiLerp(value(AdjacentSims[0]), value(AdjacentSims[1]), value(AdjacentSims[2]), value(AdjacentSims[3]), LerpLeftRight, LerpTopBot);
    public double GetBlendedCloudThicknessAt(int cloudTilePosX, int cloudTilePosZ)
        => Blend(s => s.NewWePattern.State.nowbaseThickness * s.Weight + s.OldWePattern.State.nowbaseThickness * (1 - s.Weight));
    public double GetBlendedCloudOpaqueness() => Blend(s => s.GetBlendedCloudOpaqueness());
    public double GetBlendedThinCloudModeness() => Blend(s => s.GetBlendedThinCloudModeness());
    public double GetBlendedUndulatingCloudModeness() => Blend(s => s.GetBlendedUndulatingCloudModeness());
    /// <summary>Wind at a height: stronger with altitude above sea level.</summary>
    public double GetWindSpeed(double posY) => Math.Max(0, (posY - api.World.SeaLevel) / 100.0);
}

/// <summary>The weather of the world: the patterns, and the simulation of each region.</summary>
public partial class WeatherSystemBase : ModSystem
{
    public WeatherPatternConfig[] WeatherConfigs = [new() { Code = "clear" }];
    public WeatherPattern rainOverlayPattern = new();
    public Dictionary<long, WeatherSimulationRegion> weatherSimByMapRegion = new();
    public WeatherSimulationRegion getOrCreateWeatherSimForRegion(int regionX, int regionZ)
    {
        long key = (long)regionZ << 32 | (uint)regionX;
        if (!weatherSimByMapRegion.TryGetValue(key, out var sim))
            weatherSimByMapRegion[key] = sim = new WeatherSimulationRegion { regionX = regionX, regionZ = regionZ, IsDummy = true };
        return sim;
    }
}

/// <summary>The client's weather: what it draws and what it measures at the player.</summary>
public partial class WeatherSystemClient : WeatherSystemBase
{
    CloudRenderer cloudRenderer = new();
    public ClimateCondition clientClimateCond;
    public WeatherDataSnapshot BlendedWeatherData = new();
    public WeatherDataReaderPreLoad WeatherDataAtPlayer;
    public WeatherSimulationLightning simLightning = new();
    /// <summary>The cloud layer's height as a share of the world's height.</summary>
    public float CloudLevelRel { get; set; } = 0.95f;
}

/// <summary>Lightning: the live flashes and the sky's flash.</summary>
public partial class WeatherSimulationLightning
{
    public List<LightningFlash> lightningFlashes = new();
    public float lightningTime, lightningIntensity;
}

/// <summary>A light at a point of a flash.</summary>
public partial class LightningPointLight { public Vec3f Color = new(); public Vec3d Pos = new(); }

public partial class LightningFlash
{
    public bool Alive = true;
    public float secondsAlive;
    public Vec3d origin = new();
    public List<Vec3d> points = new();
    public LightningPointLight[] pointLights = [new()];
}

/// <summary>Draws the cloud tiles around the player; its state moves with the wind.</summary>
public partial class CloudRenderer
{
    CloudTile[] Tiles = [];
    CloudTilesState committedState = new(), offThreadState = new();
    int CloudTileLength = 50;
    int CloudTileSize { get; set; } = 50;
    double windOffsetX, windOffsetZ;
    float cloudSpeedX, cloudSpeedZ;
}

public partial class CloudTilesState
{
    public Vec3i CenterTilePos = new();
    public int WindTileOffsetX, WindTileOffsetZ;
}

/// <summary>One cloud tile's values, each a short.</summary>
public partial struct CloudTile
{
    public short GridXOffset, GridZOffset, SelfThickness, CloudOpaqueness, ThinCloudMode, UndulatingCloudMode, Brightness, TargetThickness, TargetCloudOpaquenes;
}
