/* Stand-in for the game's world generation content (Vintagestory.ServerMods, .ServerMods.NoObf):
 * the block layers and their climate bands, the lake beds, the distortion noise and the tree
 * variants, which the far terrain reads to guess a column's surface. The rules are the plain
 * distance-to-band checks their names say; the values come from the world generation assets. */
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.ServerMods
{
    /// <summary>One layer of blocks laid under the surface where its climate and height bands hold.</summary>
    public partial class BlockLayer
    {
        public int Biome = -1;
        public int[] BlockIds = [];
        public float MinTemp = -30, MaxTemp = 40, MinRain, MaxRain = 1, MinFertility, MaxFertility = 1, MinY, MaxY = 1;
        static float Outside(float value, float min, float max) => value < min ? min - value : value > max ? value - max : 0;
        /// <summary>How far temperature, rain and fertility are outside the layer's bands; 0 inside.</summary>
        public float CalcTrfDistance(float temperature, float rainRel, float fertilityRel)
            => Outside(temperature, MinTemp, MaxTemp) / 10 + Outside(rainRel, MinRain, MaxRain) + Outside(fertilityRel, MinFertility, MaxFertility);
        /// <summary>How far a height is outside the layer's band of world heights; 0 inside.</summary>
        public float CalcYDistance(int posY, int mapheight) => Outside(posY / (float)mapheight, MinY, MaxY);
        /// <summary>The layer's block at a position, or the rock for a layer of rock.</summary>
        public int GetBlockId(double posRand, float temperature, float rainRel, float fertilityRel, int firstBlockId, BlockPos pos, int mapheight)
            => BlockIds.Length == 0 ? firstBlockId : BlockIds[Math.Abs(pos.X * 31 + pos.Z) % BlockIds.Length];
    }

    /// <summary>The blocks that line lake beds, by climate.</summary>
    public partial class LakeBedLayerProperties
    {
        public BlockLayer[] BlockCodeByMin = [];
        public int GetSuitable(float temp, float rainRel, float yRel, LCGRandom rand, int firstBlockId)
        {
            foreach (BlockLayer layer in BlockCodeByMin)
                if (layer.CalcTrfDistance(temp, rainRel, 0.5f) <= 0) return layer.BlockIds.Length == 0 ? firstBlockId : layer.BlockIds[rand.NextInt(layer.BlockIds.Length)];
            return 0;
        }
    }

    public partial class BlockLayerConfig
    {
        public BlockLayer[] Blocklayers = [];
        public LakeBedLayerProperties LakeBedLayer;
    }

    /// <summary>Lays the block layers; keeps the config and the noise that distorts the bands.</summary>
    public partial class GenBlockLayers : ModSystem
    {
        public BlockLayerConfig blockLayerConfig;
        public SimplexNoise distort2dx, distort2dz;
    }
}

namespace Vintagestory.ServerMods.NoObf
{
    public enum EnumTreeHabitat { Land, Water, Underwater }

    /// <summary>A tree kind and the climate it grows in: each value's middle and range.</summary>
    public partial class TreeVariant
    {
        public AssetLocation Generator;
        public EnumTreeHabitat Habitat;
        public float Weight = 100;
        public float TempMid = 0.5f, TempRange = 1, RainMid = 0.5f, RainRange = 1, FertMid = 0.5f, FertRange = 1,
            ForestMid = 0.5f, ForestRange = 1, HeightMid = 0.5f, HeightRange = 1;
    }

    public partial class TreeGenProperties
    {
        public TreeVariant[] TreeGens = [];
    }
}
