/*
 * Chandeliers draw their candle flames as particles over a mesh with no glowing vertex, so
 * ParticleLight, which looks for glowing vertices, passes them by; yet the block lists a light of
 * its own (LightHsv), which the tracer already casts from the block. Marking their flame particles
 * as listed lets them glow without casting that light a second time. Runs whenever block textures
 * load, like ParticleLight; marking twice changes nothing.
 */
using System.Globalization;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace VsRtx.Scene;

/// <summary>Marks the chandeliers' flame particles as lights the block already lists.</summary>
internal static class ChandelierFlames
{
    public static void Start(ICoreClientAPI api)
    {
        ArgumentNullException.ThrowIfNull(api);
        api.Event.BlockTexturesLoaded += () => Mark(api);
    }

    static void Mark(ICoreClientAPI api)
    {
        var marked = 0;
        foreach (Block? block in api.World.Blocks)
        {
            if (block?.Code is not { } code || !code.Path.StartsWith("chandelier", StringComparison.Ordinal)
                || block.LightHsv is not { Length: > 2 } light || light[2] == 0 || block.ParticleProperties is not { Length: > 0 } properties) continue;
            // Only glowing particles are flames; smoke keeps casting nothing anyway.
            ParticleLight.MarkListed(Array.FindAll(properties, p => p is not null && (p.VertexFlags & 0xff) > 0));
            marked++;
        }
        api.Logger.Notification(string.Create(CultureInfo.InvariantCulture, $"[vspt] Chandelier flames: {marked} chandeliers' flames glow and cast nothing more."));
    }
}
