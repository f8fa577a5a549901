/*
 * Once block textures have loaded, finds every block that has particle properties and a light of
 * its own, and sets ListedBit in the VertexFlags of those properties. MarkListed can also be
 * called directly on any property array.
 */
using System;
using System.Globalization;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace VsRtx.Scene;

/// <summary>
/// Marks the particles of blocks that list a light of their own, so the tracer lets them glow without
/// casting light.
/// </summary>
internal static class ParticleLight
{
    private const string LogPrefix = "[vspt] ";

    /// <summary>
    /// Bit 12, outside the low eight bits that ListsItsOwnLight reads.
    /// </summary>
    public const int ListedBit = 4096;

    public static void Start(ICoreClientAPI api)
    {
        ArgumentNullException.ThrowIfNull(api);
        // Marking waits for BlockTexturesLoaded. Each firing rescans every block, and setting the
        // bit a second time changes nothing.
        api.Event.BlockTexturesLoaded += () => MarkLamps(api);
    }

    public static void MarkListed(AdvancedParticleProperties[]? properties)
    {
        // A null array marks nothing.
        foreach (AdvancedParticleProperties property in properties ?? Array.Empty<AdvancedParticleProperties>())
        {
            property.VertexFlags |= ListedBit;
        }
    }

    private static void MarkLamps(ICoreClientAPI api)
    {
        int marked = 0;
        foreach (Block block in api.World.Blocks)
        {
            if (block?.Code is null)
            {
                continue;
            }

            AdvancedParticleProperties[] properties = block.ParticleProperties;
            if (properties is { Length: > 0 } && ListsItsOwnLight(api, block))
            {
                MarkListed(properties);
                marked++;
            }
        }

        api.Logger.Notification(LogPrefix + string.Format(CultureInfo.InvariantCulture,
            "Particle light: {0} blocks with a listed light of their own; their particles glow and cast nothing.", marked));
    }

    /// <summary>
    /// Liquids count when the third (V) component of LightHsv is above zero. Other blocks are
    /// tesselated, and they count when any vertex has a non-zero value in the low eight bits of its
    /// flags.
    /// </summary>
    private static bool ListsItsOwnLight(ICoreClientAPI api, Block block)
    {
        if (block.IsLiquid())
        {
            return block.LightHsv[2] > 0;
        }

        api.Tesselator.TesselateBlock(block, out MeshData mesh);
        int[]? flags = mesh?.Flags;
        if (flags is null)
        {
            return false;
        }

        for (int i = 0; i < mesh!.VerticesCount; i++)
        {
            if ((flags[i] & 255) != 0)
            {
                return true;
            }
        }

        return false;
    }
}
