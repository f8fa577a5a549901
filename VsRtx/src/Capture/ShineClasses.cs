/*
 * Maps block material names to shine classes by exact, case-sensitive match, and builds a subId
 * lookup from a block catalogue in which each block's class applies to all of its nonzero subIds.
 */
using System.Collections.Generic;

namespace VsRtx.Capture;

/// <summary>Shine classes for block materials, and per-subId lookups built from them.</summary>
public static class ShineClasses
{
    public const int FlagShift = 8;

    /// <summary>The shine class for a block material name; unknown materials are <see cref="ShineClass.Other"/>.</summary>
    public static ShineClass Of(string blockMaterial) => blockMaterial switch
    {
        "Soil" or "Sand" or "Snow" or "Gravel" => ShineClass.Ground,
        "Leaves" or "Plant" => ShineClass.Plants,
        "Wood" => ShineClass.Wood,
        "Mantle" or "Stone" or "Brick" or "Ceramic" or "Ore" => ShineClass.Stone,
        _ => ShineClass.Other,
    };

    /// <summary>subId -> class for one catalogue. subId 0 is skipped, and on a collision the first block wins.</summary>
    public static Dictionary<int, ShineClass> BySubId(IEnumerable<BlockTextures> blocks)
    {
        ArgumentNullException.ThrowIfNull(blocks);
        var classes = new Dictionary<int, ShineClass>();
        foreach (var block in blocks)
        {
            var shineClass = Of(block.Material);
            foreach (var subId in block.SubIds)
                if (subId != 0) classes.TryAdd(subId, shineClass);
        }

        return classes;
    }
}
