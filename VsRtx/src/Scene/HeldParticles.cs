/*
 * Spawns the particles of held items at each hand of the agents within 32 blocks of the camera. A
 * game tick listener, registered in the constructor and removed by Dispose, runs at most one spawn
 * step per 33 ms of accumulated time. Each step takes an entity's model matrix from its shape
 * renderer, or rebuilt first-person matrices for the local player. It places the hand's item with
 * the hand's attachment pose and finds a reference point on it. Cached, thinned copies of the
 * item's particle properties are moved there, given the entity's wind and the hand's measured
 * velocity, and spawned.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace VsRtx.Scene;

/// <summary>
/// Spawns the particles of held items, such as a torch's flame, at the hands of the entities
/// near the camera.
/// </summary>
internal sealed class HeldParticles : IDisposable
{
    private const string LogPrefix = "[vspt] ";
    /// <summary>
    /// Seconds of game time per spawn step.
    /// </summary>
    private const float Step = 0.033f;
    /// <summary>
    /// At most one step runs per tick; extra time is dropped rather than caught up.
    /// </summary>
    private const int MaxSteps = 1;
    /// <summary>Share of an item's particle quantity that is spawned while it is held.</summary>
    private const float HeldQuantity = 0.3f;
    /// <summary>The largest speed a particle takes over from the moving hand.</summary>
    private const float MaxCarry = 12;
    /// <summary>
    /// A previous point older than this is too stale to give the hand's velocity, which is then
    /// zero.
    /// </summary>
    private const long CarryWithinMs = 250;
    /// <summary>
    /// Entities farther than this many blocks from the camera get no held particles.
    /// </summary>
    private const double Reach = 32;
    /// <summary>
    /// Each entity's wind is resampled no more often than this.
    /// </summary>
    private const long WindEveryMs = 2_000;

    private readonly ICoreClientAPI api;
    /// <summary>
    /// Looked up lazily in OnTick; it stays null until it is found.
    /// </summary>
    private SettingsModSystem? settingsSystem;
    /// <summary>
    /// Thinned particle copies per item key from PropertiesFor; an empty array marks an item
    /// without particles.
    /// </summary>
    private readonly Dictionary<long, AdvancedParticleProperties[]> properties = new();
    /// <summary>
    /// Last wind sample and its time, per entity id.
    /// </summary>
    private readonly Dictionary<long, (long When, float Value)> winds = new();
    /// <summary>
    /// Last hand position and its time, per entity and hand, for CarriedVelocity.
    /// </summary>
    private readonly Dictionary<long, (Vec3d Point, long Ms)> lastPoints = new();
    /// <summary>
    /// Scratch output of the matrix-vector multiply in SpawnForHand.
    /// </summary>
    private readonly Vec3f point = new();
    /// <summary>
    /// Reused matrix buffers; the array FirstPersonModel returns is overwritten by its next call.
    /// </summary>
    private readonly float[] firstPersonModel = new float[16];
    private readonly float[] levelModel = new float[16];
    /// <summary>
    /// Listener id, set to 0 once unregistered so that a second Dispose does nothing.
    /// </summary>
    private long listener;
    private float accumulated;
    /// <summary>
    /// Only the first failure is logged.
    /// </summary>
    private bool loggedFailure;

    public HeldParticles(ICoreClientAPI api)
    {
        this.api = api;
        this.listener = api.Event.RegisterGameTickListener(OnTick, 20);
    }

    public void Dispose()
    {
        if (listener != 0)
        {
            api.Event.UnregisterGameTickListener(listener);
            listener = 0;
        }
    }

    private void OnTick(float deltaTime)
    {
        accumulated += deltaTime;
        // A paused game, or no player entity, resets the accumulator so that no steps pile up.
        if (api.IsGamePaused || api.World.Player?.Entity is not { } player)
        {
            accumulated = 0;
            return;
        }
        // Wired at tick time rather than startup: settings load after managed mods construct, so
        // a constructor-time lookup is null forever and every check below would pass vacuously.
        settingsSystem ??= api.ModLoader.GetModSystem<SettingsModSystem>(true);
        // Only an explicit false stops spawning; if no settings system is found, particles run.
        if (settingsSystem?.Current.HeldItemParticles == false)
        {
            accumulated = 0;
            // Forgetting the last points keeps hands from being given a velocity across the time
            // spent off.
            lastPoints.Clear();
            return;
        }
        // With 0.02 s ticks, the first leaves 0.02 and runs no step; the second reaches 0.04, runs
        // one step and keeps 0.007. A 0.1 s tick runs one step and then, with 0.067 left, drops
        // the rest.
        var steps = 0;
        while (accumulated >= Step && steps < MaxSteps)
        {
            accumulated -= Step;
            steps++;
        }
        if (accumulated > Step) accumulated = 0;
        if (steps == 0) return;

        // When CameraPos is null, the entity's own position is used.
        var camera = player.CameraPos ?? player.Pos.XYZ;
        var dimension = player.Pos.Dimension;
        var now = api.ElapsedMilliseconds;
        var firstPerson = api.World.Player.CameraMode == EnumCameraMode.FirstPerson;
        // Immersive first person means the setting is on, the camera is not stuck, and the
        // tiredness attributes do not mark the player as asleep.
        var immersive = firstPerson
            && api.Settings.Bool["immersiveFpMode"]
            && !api.Render.CameraStuck
            && (player.WatchedAttributes.GetTreeAttribute("tiredness") is not { } tiredness
                || tiredness.GetInt("isSleeping", 0) != 1);
        // hideFpHands is the vanilla option, followed rather than assumed: somebody who has hidden
        // their hands should not have them floating in their screen now.
        var firstPersonArms = firstPerson && !immersive && !api.Settings.Bool["hideFpHands"];
        try
        {
            foreach (var entity in api.World.LoadedEntities.Values)
            {
                // Only agents have hand slots.
                if (entity is not EntityAgent agent || !WithinReach(entity, camera, dimension)) continue;

                if (entity.Properties?.Client?.Renderer is not EntityShapeRenderer renderer) continue;
                var model = renderer.ModelMat;
                if (model == null || model.Length != 16) continue;

                // For the local player in non-immersive first person, the renderer's matrix is
                // swapped for a rebuilt one; other entities use theirs as is.
                if (firstPerson && !immersive && entity == player)
                {
                    if (renderer is EntityPlayerShapeRenderer playerRenderer)
                        model = FirstPersonModel(playerRenderer, entity, firstPersonArms);
                }
                // One wind value serves both hands.
                var wind = WindAt(entity, now);
                SpawnForHand(agent, model, camera, wind, deltaTime, steps, now, true);
                SpawnForHand(agent, model, camera, wind, deltaTime, steps, now, false);
            }
        }
        catch (Exception error) when (error is NullReferenceException or InvalidOperationException or ArgumentException)
        {
            if (loggedFailure) return;
            loggedFailure = true;
            api.Logger.Warning(LogPrefix + "A held item threw while its particles were spawned;" +
                               " it and others like it have none. " + error.Message);
        }
    }

    private float[] FirstPersonModel(EntityPlayerShapeRenderer renderer, Entity self, bool arms)
    {
        // The matrix is rebuilt twice, with the last argument true and then false. Each result is
        // copied out because the second call overwrites ModelMat, which is left holding the false
        // build.
        renderer.loadModelMatrixForPlayer(self, true, 0, true);
        Array.Copy(renderer.ModelMat, levelModel, 16);
        renderer.loadModelMatrixForPlayer(self, true, 0, false);
        Array.Copy(renderer.ModelMat, firstPersonModel, 16);
        // The false build serves when first-person arms are shown.
        return arms ? firstPersonModel : levelModel;
    }

    private static bool WithinReach(Entity entity, Vec3d camera, int dimension)
    {
        if (entity.Pos.Dimension != dimension) return false;
        var dx = entity.Pos.X - camera.X;
        var dy = entity.Pos.InternalY - camera.Y;
        var dz = entity.Pos.Z - camera.Z;
        // Compared squared: 32 blocks becomes 1024.
        return dx * dx + dy * dy + dz * dz <= Reach * Reach;
    }

    /// <summary>One hand: the item in it, where the animator puts that hand, and how it is spun.</summary>
    private void SpawnForHand(EntityAgent agent, float[] model, Vec3d camera, float wind, float deltaTime, int steps, long now, bool right)
    {
        var slot = right ? agent.RightHandItemSlot : agent.LeftHandItemSlot;
        var stack = slot?.Itemstack;
        // Skill slots are left out.
        if (slot == null || stack?.Collectible == null || slot is ItemSlotSkill) return;

        var particles = PropertiesFor(stack);
        if (particles == null) return;

        var hand = agent.AnimManager?.Animator?.GetAttachmentPointPose(right ? "RightHand" : "LeftHand");
        if (hand == null) return;

        // The right hand uses the third-person hand target and the left the off-hand one.
        var renderInfo = api.Render.GetItemStackRenderInfo(slot,
            right ? EnumItemRenderTarget.HandTp : EnumItemRenderTarget.HandTpOff, deltaTime);
        var held = ItemMeshes.HeldMatrix(model, hand, renderInfo);
        if (held == null) return;

        // Particles start at the top middle of a held block, or the middle of an item.
        var reference = (stack.Collectible as Block)?.TopMiddlePos ?? ItemMiddle;
        // The result is relative to the camera, so the camera position is added back to get world
        // coordinates.
        Mat4f.MulWithVec3_Position(held, reference.X, reference.Y, reference.Z, point);
        var x = camera.X + point.X;
        var y = camera.Y + point.Y;
        var z = camera.Z + point.Z;
        var carried = CarriedVelocity(agent.EntityId, right, x, y, z, now);

        foreach (var properties in particles)
        {
            // The cached copies are shared by every entity, so position, wind and velocity are set
            // anew before each spawn.
            properties.basePos.Set(x, y, z);
            properties.WindAffectednesAtPos = wind;
            properties.baseVelocity.Set(carried.X, carried.Y, carried.Z);
            for (var step = 0; step < steps; step++)
                api.World.SpawnParticles(properties, null);
        }
    }

    /// <summary>
    /// How fast the hand moves, from the difference to where it was at the previous call.
    /// </summary>
    private Vec3f CarriedVelocity(long entityId, bool right, double x, double y, double z, long now)
    {
        // The entity id is shifted left with the hand in the low bit: entity 5 gives 11 for the
        // right hand and 10 for the left.
        var key = (entityId << 1) | (right ? 1L : 0L);
        var velocity = new Vec3f();
        if (lastPoints.TryGetValue(key, out var last))
        {
            var elapsed = now - last.Ms;
            if (elapsed is > 0 and <= CarryWithinMs)
            {
                // Turns displacement per millisecond into blocks per second: 0.1 blocks over 50 ms
                // gives 2 blocks per second.
                var scale = 1000f / elapsed;
                velocity.Set(
                    (float)(x - last.Point.X) * scale,
                    (float)(y - last.Point.Y) * scale,
                    (float)(z - last.Point.Z) * scale);
                // A hand that just reappeared in another room must not hurl its flame.
                var speed = velocity.Length();
                // A speed of 24 is halved to 12, keeping its direction.
                if (speed > MaxCarry) velocity.Mul(MaxCarry / speed);
            }
        }
        // Clearing once more than 512 points are stored bounds the dictionary; the affected hands
        // get zero velocity once.
        if (lastPoints.Count > 512) lastPoints.Clear();
        // The point is stored on every call, even when no velocity came out of it.
        lastPoints[key] = (new Vec3d(x, y, z), now);
        return velocity;
    }

    private AdvancedParticleProperties[]? PropertiesFor(ItemStack stack)
    {
        // The block flag sits in bit 32 and the id in the low 32 bits, so block 7 and item 7 get
        // different keys.
        var key = ((long)(stack.Class == EnumItemClass.Block ? 1 : 0) << 32) | (uint)stack.Id;
        if (properties.TryGetValue(key, out var cached)) return cached.Length == 0 ? null : cached;

        // Items without particle properties get an empty array, which is cached so the lookup is
        // not repeated.
        var own = stack.Collectible.ParticleProperties ?? Array.Empty<AdvancedParticleProperties>();
        var copies = new AdvancedParticleProperties[own.Length];
        for (var i = 0; i < own.Length; i++)
        {
            copies[i] = own[i] is TorchParticle torch ? torch.Copy() : own[i].Clone();
            // Held particles are thinned out: those of a torch less than any other.
            var weaken = own[i] is TorchParticle ? 0.6f : HeldQuantity;
            // An average of 10 becomes 3 for most items and 6 for a torch, and the variance scales
            // alike.
            copies[i].Quantity.avg *= weaken;
            copies[i].Quantity.var *= weaken;
        }
        ParticleLight.MarkListed(copies);
        properties[key] = copies;
        return copies.Length == 0 ? null : copies;
    }

    /// <summary>
    /// How strongly the wind reaches a held flame, from how far the entity is from rainfall,
    /// sampled at most once every <see cref="WindEveryMs"/> per entity.
    /// </summary>
    private float WindAt(Entity entity, long now)
    {
        // A cached value is reused within WindEveryMs of its sample.
        if (winds.TryGetValue(entity.EntityId, out var cached) && now - cached.When < WindEveryMs) return cached.Value;

        // Clearing above 512 entities bounds the cache.
        if (winds.Count > 512) winds.Clear();
        // Distance to rainfall is scaled to 0..1: a distance of 0 gives 1, 2 gives 0.6, and 5 or
        // more gives 0.
        var sample = Math.Max(0, 1 - api.World.BlockAccessor.GetDistanceToRainFall(entity.Pos.AsBlockPos, 4, 1) / 5f);
        winds[entity.EntityId] = (now, sample);
        return sample;
    }

    /// <summary>
    /// Centre of a unit cube, the reference point for held items that are not blocks.
    /// </summary>
    private static readonly FastVec3f ItemMiddle = new(0.5f, 0.5f, 0.5f);
}
