/*
 * Stand-in for the terrain sampler mod that the far terrain reads through reflection
 * (TerrainSamplerShim): the server's static instance, SampleColumn and GetBlockColumnHeight. It
 * answers from the world it runs in, as the sampler does from the world's generator, without
 * loading chunks: the height by the game stand-in's generator (rock below half the map's height),
 * the climate from the world's own world-generation climate at that column.
 */
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace AlgernonsTerrainSampler;

/// <summary>One column's sample: its surface height and its climate.</summary>
public class ColumnSample
{
    public int Height { get; set; }
    /// <summary>The climate map's colour: temperature in bits 16–23, rainfall in bits 8–15.</summary>
    public int ClimateColor { get; set; }
    public float Rainfall { get; set; }
    public float Temperature { get; set; }
    public float ForestDensity { get; set; }
    public float ShrubDensity { get; set; }
}

/// <summary>The server's sampler: columns of the world as its generator makes them.</summary>
public class TerrainSamplerMod : ModSystem
{
    /// <summary>The running server's sampler, null until it starts.</summary>
    public static TerrainSamplerMod Instance { get; private set; }
    ICoreServerAPI sapi;

    public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Server;

    public override void StartServerSide(ICoreServerAPI api) => (sapi, Instance) = (api, this);

    /// <summary>The topmost rock the generator puts in a column.</summary>
    public int GetBlockColumnHeight(int x, int z) => sapi.WorldManager.MapSizeY / 2 - 1;

    public ColumnSample SampleColumn(int x, int z)
    {
        int height = GetBlockColumnHeight(x, z);
        ClimateCondition climate = sapi.World.BlockAccessor.GetClimateAt(new BlockPos(x, height, z, 0), EnumGetClimateMode.WorldGenValues);
        // The climate map holds temperature as 0–255 over -20–40 °C, as Climate.DescaleTemperature reads it.
        int temperature = Math.Clamp((int) ((climate.WorldGenTemperature + 20) / 60 * 255), 0, 255);
        int rain = Math.Clamp((int) (climate.WorldgenRainfall * 255), 0, 255);
        return new ColumnSample
        {
            Height = height, ClimateColor = temperature << 16 | rain << 8, Rainfall = rain / 255f, Temperature = temperature / 255f,
            ForestDensity = climate.ForestDensity, ShrubDensity = climate.ShrubDensity,
        };
    }

    public override void Dispose() => Instance = null;
}
