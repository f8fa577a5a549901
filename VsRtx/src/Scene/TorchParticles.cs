/*
 * Goes once over every loaded block and rewrites the particle list of the game's torch and
 * torch-holder blocks. The first glowing quad particle becomes the template for new sparks, core
 * and body particles, and the first non-glowing quad particle is kept as smoke. All other particle
 * entries of those blocks are dropped. A block whose glow entry is already a TorchParticle is
 * skipped, so a second call changes nothing.
 */
using System;
using System.Globalization;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace VsRtx.Scene;

/// <summary>
/// Replaces the flame particles of the game's torches and torch holders.
/// </summary>
internal static class TorchParticles
{
    /// <summary>
    /// Swaps each torch block's glowing quad particle for the sparks, core and body particles, keeping its smoke.
    /// Returns the number of blocks changed.
    /// </summary>
    public static int Replace(ICoreClientAPI api)
    {
        ArgumentNullException.ThrowIfNull(api);
        int count = 0;
        foreach (Block? block in api.World.Blocks)
        {
            AssetLocation? code = block?.Code;
            // Only blocks in the "game" domain are considered; blocks from other domains keep
            // their particles.
            if (code is null || code.Domain != "game")
            {
                continue;
            }


            var props = block!.ParticleProperties;
            if (props is null || props.Length == 0)
            {
                continue;
            }

            var isTorch = code.Path.StartsWith("torch-", StringComparison.Ordinal);
            var isTorchHolder = code.Path.StartsWith("torchholder-", StringComparison.Ordinal);
            if (!isTorch && !isTorchHolder)
            {
                continue;
            }

            // The low byte of VertexFlags is the glow level: above 32 counts as the flame, and
            // exactly 0 counts as smoke.
            AdvancedParticleProperties? glow = Array.Find(props, static p => p is not null && p.ParticleModel == EnumParticleModel.Quad && (p.VertexFlags & 0xff) > 32);
            AdvancedParticleProperties? smoke = Array.Find(props, static p => p is not null && p.ParticleModel == EnumParticleModel.Quad && (p.VertexFlags & 0xff) == 0);
            // This check is what makes a repeated call skip blocks that were already replaced.
            if (glow is null || glow is TorchParticle)
            {
                continue;
            }

            TorchParticle core = TorchParticle.Core(glow);
            TorchParticle body = TorchParticle.Body(glow);
            TorchParticle sparks = TorchParticle.Sparks(glow);

            // The new list keeps the order sparks, smoke, core, body, and it is rebuilt without
            // smoke when the block had none.
            block.ParticleProperties = smoke is null
                ? new AdvancedParticleProperties[] { sparks, core, body }
                : new AdvancedParticleProperties[] { sparks, smoke, core, body };
            count++;
        }

        api.Logger.Notification(string.Create(CultureInfo.InvariantCulture, $"[vspt] Torch particles: {count} torch blocks."));
        return count;
    }
}
