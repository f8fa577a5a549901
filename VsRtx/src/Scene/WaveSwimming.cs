/*
 * Lets the player swim on the ocean simulation's moving surface instead of the game's flat water
 * line. WaveSwimming finds the controlled physics behavior's module list on the player by
 * reflection and swaps the stock player liquid module for a WaveInLiquid. Every frame it writes
 * the native surface height under the player into that module. WaveInLiquid applies its own lift,
 * drag and strokes while the body is below that crest and the game does not count it as swimming;
 * otherwise the stock handling runs.
 */
using System.Reflection;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace VsRtx.Scene;

/// <summary>
/// Puts the game's wave surface under a swimmer and a wader. The game treats everything below its own wet line as
/// still water ending at a fixed face.
/// </summary>
/// <remarks>
/// The surface is read from the ocean simulation itself (<see cref="LiveNative.OceanSurface" />). The player's
/// stock liquid module is found by reflection in the controlled physics behavior's module list and replaced in
/// place by <see cref="WaveInLiquid" />, which is handed that surface every frame.
/// </remarks>
internal sealed class WaveSwimming
{
    private const string LogPrefix = "[vs-rtx] ";

    /// <summary>
    /// Evaluated once, when the class is first used; a null result leaves Install doing nothing for
    /// the rest of the session.
    /// </summary>
    private static readonly FieldInfo? ModulesField = FindModules();

    private readonly ICoreClientAPI api;
    private WaveInLiquid? module;
    private Entity? moduleOwner;
    private long lastCheckMs;
    private bool unsupported;

    public WaveSwimming(ICoreClientAPI api) => this.api = api;

    /// <summary>Install the module once, keep the surface fresh each frame.</summary>
    public unsafe void Frame(IntPtr live)
    {
        var player = api.World.Player?.Entity;
        if (unsupported || player is null || live == IntPtr.Zero)
        {
            return;
        }

        var now = api.ElapsedMilliseconds;
        // Install runs when there is no module, when the player entity has changed, or once a
        // second has passed. It either re-finds the WaveInLiquid or replaces a stock module that
        // has come back.
        if (module == null || moduleOwner != player || now - lastCheckMs > 1000)
        {
            lastCheckMs = now;
            Install(player);
        }

        if (module == null)
        {
            return;
        }

        try
        {
            double top = 0;
            // A non-zero return means the native call wrote a height into top; otherwise NaN marks
            // the surface as unknown, which keeps swimming flat.
            module.WaveTop = LiveNative.OceanSurface(live, player.Pos.X, player.Pos.Z, &top) != 0 ? top : double.NaN;
        }
        catch (EntryPointNotFoundException)
        {
            // The native library lacks the ocean export: swimming keeps to flat water from then on.
            unsupported = true;
            module.WaveTop = double.NaN;
            api.Logger.Notification(
                LogPrefix + "vspt_native.dll is older than this mod: swimming keeps to the game's flat water.");
        }
    }

    private void Install(EntityPlayer player)
    {
        if (ModulesField == null)
        {
            return;
        }

        var behaviors = player.SidedProperties?.Behaviors ?? [];
        foreach (var behavior in behaviors)
        {
            if (!ModulesField.DeclaringType!.IsInstanceOfType(behavior) ||
                ModulesField.GetValue(behavior) is not List<PModule> modules)
            {
                continue;
            }

            for (var i = 0; i < modules.Count; i++)
            {
                // Already installed on this player: it is adopted rather than wrapped a second
                // time.
                if (modules[i] is WaveInLiquid wave)
                {
                    module = wave;
                    moduleOwner = player;
                    return;
                }

                // An exact type match, so subclasses, WaveInLiquid among them, are never replaced.
                if (modules[i].GetType() == typeof(PModulePlayerInLiquid))
                {
                    // Swap the instance in place, carrying its current push over.
                    var replacement = new WaveInLiquid(player)
                    {
                        Push = ((PModuleInLiquid)modules[i]).Push
                    };
                    modules[i] = replacement;
                    module = replacement;
                    moduleOwner = player;
                    return;
                }
            }
        }
    }

    private static FieldInfo? FindModules()
    {
        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            var type = assembly.GetType("Vintagestory.GameContent.EntityBehaviorControlledPhysics", false);
            var field = type?.GetField("physicsModules", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
            if (field != null)
            {
                return field;
            }
        }

        return null;
    }
}

/// <summary>
/// The player's liquid module with a placed, moving crest instead of a flat one, for one tick at a time.
/// </summary>
/// <remarks>
/// <c>DoApply</c> takes its own path only while the body is below the crest over sea water and the game does not
/// already count it as swimming; otherwise the game's own handling runs. Both paths write <c>pos.Motion</c> only.
/// </remarks>
internal sealed class WaveInLiquid : PModulePlayerInLiquid
{
    /// <summary>NaN until the ocean is known. An unknown surface stays flat.</summary>
    public double WaveTop { get; set; } = double.NaN;

    private readonly EntityPlayer owner;
    private readonly BlockPos below = new(0);
    private long lastPush;

    public WaveInLiquid(EntityPlayer player) : base(player) => owner = player;

    public override bool Applicable(Entity entity, EntityPos pos, EntityControls controls)
    {
        if (entity is EntityAgent { MountedOn: not null })
        {
            return false;
        }

        // Applies wherever the stock module would, and also wherever InCrest holds.
        return base.Applicable(entity, pos, controls) || InCrest(entity, pos);
    }

    public override void DoApply(float dt, Entity entity, EntityPos pos, EntityControls controls)
    {
        if (entity.Swimming || !InCrest(entity, pos))
        {
            base.DoApply(dt, entity, pos, controls);
            return;
        }

        if (entity.Alive)
        {
            HandleSwimming(dt, entity, pos, controls);
        }

        // Lift toward the surface, then water drag.
        pos.Motion.Y += (GlobalConstants.GravityPerSecond + Math.Max(0, -0.015 * pos.Motion.Y)) * dt;
        pos.Motion.Scale((float)Math.Pow(GlobalConstants.WaterDrag / GlobalConstants.AirDragAlways, dt * 33));
    }

    public override void HandleSwimming(float dt, Entity entity, EntityPos pos, EntityControls controls)
    {
        if (!OnSea(entity, pos))
        {
            // Off the sea: the game's own swimming.
            base.HandleSwimming(dt, entity, pos, controls);
            return;
        }

        // A stroke comes at most every 2 s: Push jumps to 6 and the swim sound plays.
        if ((controls.TriesToMove || controls.Jump) && entity.World.ElapsedMilliseconds - lastPush > 2000)
        {
            Push = 6;
            lastPush = entity.World.ElapsedMilliseconds;
            entity.PlayEntitySound("swim", entity.World.PlayerByUid(owner.PlayerUID));
        }
        else
        {
            // Between strokes Push falls by 0.1 per 1/60 s, down to 1; from 6 that takes 50 such
            // steps, about 0.83 s.
            Push = Math.Max(1, Push - 0.1f * dt * 60);
        }

        // How deep the feet are below the crest, up to one block.
        var scale = GameMath.Clamp((float)(WaveTop - pos.Y - entity.SwimmingOffsetY), 0f, 1f);
        // Example: a crest at 64.4 with feet at 64.0 gives 0.4, raised to 0.475. The 0.075 floor
        // keeps the vertical force above zero at the very top of the crest.
        scale = Math.Min(1f, scale + 0.075f);

        var force = 0.0;
        if (controls.Jump)
        {
            // Jumping lifts only when scale exceeds 0.1 or the player is not moving; the lift is
            // 0.005 × scale per 1/60 s.
            if (scale > 0.1f || !controls.TriesToMove)
            {
                force = 0.005f * scale * dt * 60;
            }
        }
        else
        {
            force = controls.FlyVector.Y * (1 + Push) * 0.03 * scale;
        }

        // The horizontal push ignores depth: with Push at 6, each axis gets 7 × 0.03 = 0.21 times
        // the fly vector.
        pos.Motion.Add(controls.FlyVector.X * (1 + Push) * 0.03, force, controls.FlyVector.Z * (1 + Push) * 0.03);
    }

    private bool OnSea(Entity entity, EntityPos pos)
    {
        if (double.IsNaN(WaveTop))
        {
            return false;
        }

        // Liquid in the feet's block or in one of the two below it.
        var feet = (int)Math.Floor(pos.Y + entity.SwimmingOffsetY);
        // Any liquid counts, not only salt water. The shared BlockPos is reset and given the
        // entity's dimension on every probe, so nothing is allocated per call.
        for (var dy = 0; dy <= 2; dy++)
        {
            below.Set((int)Math.Floor(pos.X), feet - dy, (int)Math.Floor(pos.Z));
            below.SetDimension(pos.Dimension);
            if (entity.World.BlockAccessor.GetBlock(below, BlockLayersAccess.Fluid).IsLiquid())
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A known surface and a living entity are checked first, so OnSea's block reads are skipped
    /// when either fails.
    /// </summary>
    private bool InCrest(Entity entity, EntityPos pos) =>
        !double.IsNaN(WaveTop) && entity.Alive && pos.Y + entity.SwimmingOffsetY < WaveTop && OnSea(entity, pos);
}
