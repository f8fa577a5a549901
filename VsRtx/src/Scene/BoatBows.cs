/*
 * Spray at the bows of boats on the sea. Only the native core knows where its ocean's waves meet a
 * hull, so each frame it is asked for every boat's bow state (where the bow is, its heading and
 * speed, how deep it digs into the wave and how fast that grows), and this class throws the game's
 * own water particles from there: more the harder the bow digs in, thrown ahead and up with the
 * boat's speed, and spread over the hull's beam.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace VsRtx.Scene;

/// <summary>Spawns bow spray where the native ocean says a boat cuts into it.</summary>
internal sealed class BoatBows(ICoreClientAPI api)
{
    const int MaxBoats = 16;
    /// <summary>Droplets a second at full dig and one block a second; a frame spawns its share.</summary>
    const float DropletsPerSecond = 240f;

    readonly LiveNative.SeaSpray[] boats = new LiveNative.SeaSpray[MaxBoats];
    readonly SimpleParticleProperties spray = new(1, 1, ColorUtil.ToRgba(150, 230, 240, 255), new Vec3d(), new Vec3d(),
        new Vec3f(), new Vec3f(), 0.7f, 1f, 0.15f, 0.4f, EnumParticleModel.Quad);
    bool missing;

    /// <summary>How many boats threw spray this frame.</summary>
    public int Count { get; private set; }

    public unsafe void Frame(nint live, float deltaTime)
    {
        Count = 0;
        if (live == 0 || missing || deltaTime <= 0) return;
        int read;
        try
        {
            fixed (LiveNative.SeaSpray* first = boats) read = LiveNative.SeaSprayRead(live, first, MaxBoats);
        }
        catch (EntryPointNotFoundException)
        {
            missing = true;
            return;
        }
        for (var i = 0; i < Math.Min(read, MaxBoats); i++)
        {
            ref var b = ref boats[i];
            var amount = DropletsPerSecond * deltaTime * Math.Clamp(b.Dig, 0f, 1f) * Math.Max(0f, b.Speed) + b.Deepening;
            if (amount < 1f && Random.Shared.NextSingle() >= amount) continue;
            Count++;
            // Across the beam: the heading turned a quarter.
            float sideX = -b.AheadZ * b.HalfBeam, sideZ = b.AheadX * b.HalfBeam;
            spray.MinQuantity = MathF.Max(1f, amount);
            spray.MinPos.Set(b.BowX - sideX, b.BowY, b.BowZ - sideZ);
            spray.AddPos.Set(2 * sideX, 0.2, 2 * sideZ);
            spray.MinVelocity.Set(b.AheadX * b.Speed * 0.4f - 0.5f, 1f + b.Dig * 2f, b.AheadZ * b.Speed * 0.4f - 0.5f);
            spray.AddVelocity.Set(1f, 1.5f, 1f);
            api.World.SpawnParticles(spray);
        }
    }
}
