/*
 * Decides how one distant column of terrain should look, using only its height, its packed climate
 * bytes and its forest density: the ground block code (or snow), the leaves code of the dominant
 * tree, and the fraction of the cell the canopy covers. TryCreate gathers vanilla's block-layer
 * config and distort noise, the granite fallback, a snow block, the world's global forestation and
 * the land trees with their leaves. It returns null with a reason when layers or granite are
 * missing. After that, Evaluate is called per column; it picks the ground from the layers, then
 * asks DominantLeaves for the leaves code and the combined tree chance. All fields are read-only
 * after construction, and the caller supplies the random source.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.ServerMods;
using Vintagestory.ServerMods.NoObf;

namespace VsRtx.Scene;

/// <summary>
/// Vanilla's surface rules, decided from the cells around a colonised one
/// and nothing below the surface.
/// Reads only what worldgen already settles at that stage, the height and
/// the climate, and leaves rock layers, caves, water bodies and vegetation
/// to the machinery that decides them at colonisation.
/// </summary>
internal sealed class FarSurfaceRules
{
    /// <param name="globalForestation">
    /// Read once per grid; the value cannot change while a session runs.
    /// </param>
    /// <param name="mapSizeY">
    /// Read once per grid; the value cannot change while a session runs.
    /// </param>
    /// <param name="seaLevel">
    /// Read once per grid; the value cannot change while a session runs.
    /// </param>
    /// <param name="snowCode">
    /// Read once per grid; the block cannot change while a session runs.
    /// </param>
    private FarSurfaceRules(BlockLayerConfig config, SimplexNoise distortX,
        SimplexNoise distortZ, IList<Block> blocks,
        (TreeVariant, string)[] trees, float globalForestation, int mapSizeY,
        int seaLevel, string snowCode, int fallbackRock)
    {
        this.config = config;
        this.distortX = distortX;
        this.distortZ = distortZ;
        this.blocks = blocks;
        this.trees = trees;
        this.globalForestation = globalForestation;
        this.mapSizeY = mapSizeY;
        this.seaLevel = seaLevel;
        this.snowCode = snowCode;
        FallbackRock = fallbackRock;
    }

    public static FarSurfaceRules TryCreate(ICoreServerAPI api, out string reason)
    {
        ArgumentNullException.ThrowIfNull(api);

        // GetModSystem yields null when the system is absent, and the null-conditional chain turns
        // that into a null layer array. Evaluate samples the distort noise on every call, so
        // missing noise is refused just like missing layers.
        var gen = api.ModLoader.GetModSystem<GenBlockLayers>();
        var layers = gen?.blockLayerConfig?.Blocklayers;
        if (layers == null || layers.Length == 0 ||
            gen.distort2dx == null || gen.distort2dz == null)
        {
            reason = "vanilla's block layers are not loaded";
            return null;
        }

        // Block id 0 is air, so an id of 0 means granite did not really resolve, and granite is
        // needed as the last-resort rock.
        var granite = api.World.GetBlock(new AssetLocation("rock-granite"));
        if (granite == null || granite.BlockId == 0)
        {
            reason = "there is no granite to stand the layers on";
            return null;
        }

        // The one-layer snow cover is preferred, with the full snow block as a fallback. When
        // neither exists, snowCode becomes empty and Evaluate never answers with snow.
        var snow = api.World.GetBlock(new AssetLocation("snowlayer-1")) ??
            api.World.GetBlock(new AssetLocation("snowblock"));

        // The world setting is a string, parsed with the invariant culture so a comma locale
        // cannot misread it. A missing or unparsable value counts as 0.
        var global = float.TryParse(api.WorldManager.SaveGame.WorldConfiguration
            .GetString("globalForestation", "0"), NumberStyles.Float,
            CultureInfo.InvariantCulture, out var g) ? g : 0f;

        reason = "";
        return new FarSurfaceRules(gen.blockLayerConfig, gen.distort2dx,
            gen.distort2dz, api.World.Blocks, LoadTrees(api), global,
            api.WorldManager.MapSizeY, api.World.SeaLevel, snow?.Code?.ToString() ?? "",
            granite.BlockId);
    }

    /// <summary>
    /// The rock vanilla stands a layer on when none of them suits. The
    /// clearing pass asks for it too, so the two cannot disagree.
    /// </summary>
    public int FallbackRock { get; }

    /// <summary>
    /// Trees the canopy vote can answer with.
    /// </summary>
    public int TreeSpecies => trees.Length;

    /// <summary>
    /// Finds the trees that can grow here, each with the leaves it puts on.
    /// </summary>
    private static (TreeVariant, string)[] LoadTrees(ICoreServerAPI api)
    {
        var found = new List<(TreeVariant, string)>();

        // A missing asset or file leaves trees null, the loop runs over an empty list, and
        // TreeSpecies is then 0, so every canopy comes back empty.
        var props = api.Assets.TryGet(
            new AssetLocation("worldgen/treengenproperties.json"), loadAsset: true);
        var trees = props == null
            ? null
            : JsonUtil.FromBytes<TreeGenProperties>(props.Data);

        foreach (var tree in trees?.TreeGens ?? [])
        {
            // Underwater trees are skipped because only land canopies are wanted, and a tree
            // without a generator has no file to read its leaves from.
            if (tree.Habitat == EnumTreeHabitat.Underwater || tree.Generator == null)
            {
                continue;
            }

            // A generator with domain "game" and path "pine" resolves to
            // "game:worldgen/treegen/pine.json".
            var path = new AssetLocation(tree.Generator.Domain,
                "worldgen/treegen/" + tree.Generator.Path + ".json");
            var generator = api.Assets.TryGet(path, loadAsset: true);
            var blocks = generator == null
                ? null
                : JsonUtil.FromBytes<TreeGenFile>(generator.Data);

            var leaves = blocks?.TreeBlocks?.LeavesBlockCode;
            if (leaves == null)
            {
                continue;
            }

            var block = api.World.GetBlock(new AssetLocation(leaves));
            // Leaves that do not resolve, or that resolve to air, drop the tree. Several trees may
            // share one leaves code; their votes merge later under that code.
            if (block != null && block.BlockId > 0)
            {
                found.Add((tree, block.Code.ToString()));
            }
        }

        return [.. found];
    }

    /// <summary>
    /// CrownArea is one crown's footprint in blocks and ChunkArea is a 32 by 32 chunk, so their
    /// ratio is the share of a chunk one tree covers.
    /// </summary>
    private const float CrownArea = 25f;
    private const float ChunkArea = 1024f;
    private const float TreesPerChunk = 70f;

    private readonly BlockLayerConfig config;
    private readonly SimplexNoise distortX;
    private readonly SimplexNoise distortZ;
    private readonly IList<Block> blocks;
    private readonly (TreeVariant Variant, string Code)[] trees;
    private readonly float globalForestation;
    private readonly int mapSizeY;
    private readonly int seaLevel;
    private readonly string snowCode;

    /// <param name="rockId">
    /// The rock fallen cells wear, taken from the surface of the
    /// underground's own origin layer so a far slope weathers off the
    /// same stone the cells under it are stood on.
    /// </param>
    public void Evaluate(int x, int z, in FarColumn column, int rockId,
        LCGRandom random, out string ground, out string canopy, out float cover)
    {
        canopy = "";
        cover = 0f;

        var surface = column.Height;
        // The two climate bytes come out of the packed colour: bits 16 to 23 feed temperature and
        // bits 8 to 15 feed rainfall.
        var temperatureByte = column.ClimateColour >> 16 & 0xff;
        var rainfallByte = column.ClimateColour >> 8 & 0xff;
        // The offset is truncated toward zero, so noise values between -5 and 5 add nothing.
        var noise = (int)(distortX.Noise(x, z) / 5.0);

        // What feeds it, measured where vanilla measures it: at the
        // surface, here at the height of the distort noise it stands on.
        var temperature = Climate.GetScaledAdjustedTemperatureFloat(temperatureByte,
            surface - seaLevel + noise);

        var rainFall = Climate.GetRainFall(rainfallByte, surface + noise);
        var rf = rainFall / 255f;

        // Underwater columns take the lake bed layer's block and get no snow or canopy. With no
        // lake bed layer, or an id of 0, they fall back to the given rock.
        if (surface < seaLevel)
        {
            var s = config.LakeBedLayer?.GetSuitable(temperature, rf,
                surface / (float)mapSizeY, random, rockId) ?? 0;
            ground = Code(s != 0 ? s : rockId);
            return;
        }

        // The distort offset used for height and fertility is sampled at mirrored coordinates and
        // divided by 4, a different offset from the one that shifted the climate.
        var distorted = surface + (int)(distortX.Noise(-x, -z) / 4.0);
        var normalFertility = Climate.GetFertilityFromUnscaledTemp(
            (int)(rf * 255f), temperatureByte, (distorted - seaLevel) / (float)(mapSizeY - seaLevel)) / 255f;

        // The first layer in order whose climate band catches the cell, at
        // the block GetBlockId settles on when it has no rock underneath it.
        var rock = rockId;
        var layerPos = new BlockPos(x, surface - 1, z);

        foreach (var layer in config.Blocklayers)
        {
            // Only layers with no biome restriction (Biome -1) take part.
            if (layer.Biome != -1)
            {
                continue;
            }

            // A positive summed distance means the cell lies outside the layer's climate or height
            // band. A layer whose GetBlockId answers 0 is passed over too; if no layer answers,
            // rock stays rockId.
            if (layer.CalcTrfDistance(temperature, rf, normalFertility) +
                layer.CalcYDistance(distorted, mapSizeY) > 0f)
            {
                continue;
            }

            var id = layer.GetBlockId(0, temperature, rf, normalFertility, rockId,
                layerPos, mapSizeY);
            if (id != 0)
            {
                rock = id;
                break;
            }
        }

        // At -13 or colder it is always snow. Between -13 and -10 the threshold rises linearly
        // toward the cold end, so at -11.5 the Dither value must be below 0.5.
        var cold = snowCode.Length > 0 &&
            (temperature <= -13f ||
                (temperature < -10f && FarTerrainGrid.Dither(x, z, 1) < (-10f - temperature) / 3f));

        ground = cold ? snowCode : Code(rock);

        // Nothing grows at all where the stone will not support grass.
        if (cold || rock <= 0 || rock >= blocks.Count ||
            !(blocks[rock]?.Fertility > 0))
        {
            return;
        }

        // The canopy and the share of the cell it covers, both from what
        // the chunk's own trees were lifted out of.
        var tree = DominantLeaves(in column, surface);
        canopy = tree.Code;
        var treeChance = tree.Chance;
        // An empty code means no species voted, and cover stays 0.
        if (canopy.Length == 0)
        {
            return;
        }

        // The climate at the surface rather than the distorted one, which
        // vegetation never sees.
        var rainAtTree = Climate.GetRainFall(rainfallByte, surface) / 255f;
        // Forestry lies between 0.2 and 1. Rain 0.75 with temperature byte 128 gives 2·(-0.5)
        // clamped to 0, so forestry is 1. Rain 0.25 with temperature 0.8 of 255 gives 2·0.55 =
        // 1.1, clamped to 0.8, so forestry is 0.2.
        var forestry = 1f -
            Math.Clamp(2f * (1f - rainAtTree - 0.5f + 1.5f * Math.Max(temperatureByte / 255f - 0.6f, 0f)),
                0f, 0.8f);
        // Only rain above 0.75 boosts growth, up to 1.75 at full rain.
        var moist = 1f + 3f * Math.Max(0f, rainAtTree - 0.75f);

        // Forestation enters squared, and the chunk's own measured total
        // chance scales the expected number of trees.
        var forestation = column.ForestDensity + globalForestation;
        // The square is floored at 0.0025, the square of 0.05. With forestation 0.5, forestry 1,
        // moist 1 and chance 0.8, the mean is 70 × 0.25 × 0.8 = 14.
        var mean = TreesPerChunk * Math.Max(0.0025f, forestation * forestation) * forestry * moist *
            treeChance;
        // This is the share of the cell outside every crown when crowns fall independently. A mean
        // of 14 gives 1 − exp(−14 × 25 / 1024) ≈ 0.29.
        cover = 1f - MathF.Exp(-mean * CrownArea / ChunkArea);
    }

    /// <summary>
    /// The species the cell's trees vote for and the share it does not, each
    /// a separate quantity: the share sums over every species while the vote
    /// takes the maximum, so the tie-break must run where the key is formed.
    /// </summary>
    private (string Code, float Chance) DominantLeaves(in FarColumn column, int y)
    {
        // Reject is 0 while |z| stays below about 0.913 and rises quadratically beyond that; z =
        // 1.5 gives 1.7, which the caller caps at 1.
        static float Reject(float z) => Math.Max(0f, 1.2f * z * z - 1f);

        var rain = Climate.GetRainFall(column.ClimateColour >> 8 & 0xff, y);
        var temperature = Climate.GetScaledAdjustedTemperature(column.ClimateColour >> 16 & 0xff, y - seaLevel);
        var fertility = Climate.GetFertility(rain, temperature,
            (y - seaLevel) / (float)(mapSizeY - seaLevel));
        // Forest density is scaled to the 0 to 255 range in which the compared ForestMid is given.
        var forest = (int)(column.ForestDensity * 255f);
        var height = y / (float)mapSizeY;

        var votes = new Dictionary<string, float>(StringComparer.Ordinal);
        var chance = 1f;

        foreach (var (tree, leaves) in trees)
        {
            // Each distance is measured in units of the species' own range, so 1 means the edge of
            // that range.
            var fert = Math.Abs(fertility - tree.FertMid) / tree.FertRange;
            var r = Math.Abs(rain - tree.RainMid) / tree.RainRange;
            var t = Math.Abs(temperature - tree.TempMid) / tree.TempRange;
            var f = Math.Abs(forest - tree.ForestMid) / tree.ForestRange;
            var h = Math.Abs(height - tree.HeightMid) / tree.HeightRange;

            var accept = Math.Min(1f, Reject(fert) + Reject(r) + Reject(t) +
                Reject(f) + Reject(h));
            // The returned share is 1 minus this product. One species with accept 0 makes it 1,
            // and it is 0 only when every species has accept 1.
            chance *= accept;

            // Fit is the mean of the five distances taken from 1, clamped, then scaled by
            // Weight/100. Distances summing to 2.5 at weight 100 give a fit of 0.5.
            var fit = Math.Clamp(1f - (fert + r + t + f + h) / 5f, 0f, 1f) * tree.Weight / 100f;
            if (accept < 1f && fit > 0f)
            {
                votes[leaves] = votes.GetValueOrDefault(leaves) + (1f - accept) * fit;
            }
        }

        // Sorted tie-break so the winner does not depend on table order jumps.
        var winner = "";
        var most = 0f;
        foreach (var (code, weight) in votes)
        {
            // Every stored weight is positive, so the first entry always beats the empty start. On
            // equal weight the ordinally smaller code wins, which keeps the winner independent of
            // the dictionary's order.
            if (weight > most || (weight == most && string.CompareOrdinal(code, winner) < 0))
            {
                winner = code;
                most = weight;
            }
        }
        return (winner, 1f - chance);
    }

    /// <summary>
    /// Out-of-range ids, air and blocks without a code all give the fixed granite code.
    /// </summary>
    private string Code(int blockId)
    {
        if (blockId > 0 && blockId < blocks.Count &&
            blocks[blockId]?.Code is { } code)
        {
            return code.ToString();
        }

        return "game:rock-granite";
    }

    /// <summary>
    /// These classes hold just enough shape for JSON deserialisation to reach the leaves code;
    /// every other field in the file is ignored.
    /// </summary>
    private sealed class TreeGenFile
    {
        public TreeBlocksPart TreeBlocks { get; set; }
    }

    private sealed class TreeBlocksPart
    {
        public string LeavesBlockCode { get; set; }
    }
}
