/*
 * Builds a lighting test room around each player who joins the server and, on the client, turns
 * the view toward its torch a few seconds after the level is ready. Both halves load only when the
 * showcase environment variable asks for slabs. The server half writes blocks straight through the
 * world's block accessor, relative to the player's block position, so the room replaces whatever
 * stood there. A separate helper binds at runtime to the slab-placement mod's public offset method
 * by reflection, caches that binding for the process, and hands out wrappers that read the
 * vertical offset at a block.
 */
using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using System.Reflection;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace VsRtx.Scene;

/// <summary>
/// A test scene inside a closed shell of granite stone bricks: an extinct torch on a slab in front of the player and, further
/// along, four alcoves holding an oil lamp on a slab, an oil lamp on a block, a lantern on a slab and a lantern on a block.
/// The camera is turned to the torch once the level is drawn. Only when <c>VS_RTX_SHOWCASE=slabs</c>.
/// </summary>
#pragma warning disable CA1861 // a row built to be read, not to be fast

public sealed class ShowcaseSlabs : ModSystem
{
    private const string LogPrefix = "[vspt] ";

    /// <summary>
    /// Both offsets count along +Z from the player's block. LookAtTorch also reads TorchZ, so its
    /// aim follows any change here, but its x and y still assume the torch stands at dx 0 on a slab
    /// at dy 0.
    /// </summary>
    private const int TorchZ = 3;
    private const int AlcoveZ = 8;

    /// <summary>
    /// Centres of the four alcoves, each midway between two of the pillars at -8, -4, 0, 4 and 8
    /// that Build places.
    /// </summary>
    private static readonly int[] AlcoveX = [-6, -2, 2, 6];

    /// <inheritdoc/>
    public override bool ShouldLoad(EnumAppSide forSide) => Environment.GetEnvironmentVariable("VS_RTX_SHOWCASE") == "slabs";

    /// <inheritdoc/>
    public override void StartServerSide(ICoreServerAPI api)
    {
        ArgumentNullException.ThrowIfNull(api);
        // Fires for every player who starts playing, so each join rebuilds the room around that
        // player.
        api.Event.PlayerNowPlaying += player => Build(api, player);
    }

    /// <inheritdoc/>
    public override void StartClientSide(ICoreClientAPI api)
    {
        ArgumentNullException.ThrowIfNull(api);
        // A one-shot callback waits 8000 ms after the level is finalized before it aims the
        // camera.
        api.Event.LevelFinalize += () => api.Event.RegisterCallback(_ => LookAtTorch(api), 8000);
    }

    private static void Build(ICoreServerAPI api, IServerPlayer player)
    {
        var origin = player.Entity.Pos.AsBlockPos;
        var world = api.World;
        var blocks = world.BlockAccessor;
        var missing = new List<string>();
        // Looks the block up in the game domain and records any absent code, so one warning can
        // list them all. Callers then fall back to id 0, which places air.
        Block? Get(string code)
        {
            var block = world.GetBlock(new AssetLocation("game", code));
            if (block is null) missing.Add(code);
            return block;
        }
        // Offsets are relative to the player's block and keep its dimension.
        BlockPos At(int dx, int dy, int dz) => new(origin.X + dx, origin.Y + dy, origin.Z + dz, origin.dimension);

        var stoneBricks = Get("stonebricks-granite")?.BlockId ?? 0;
        var granite = Get("cobblestone-granite")?.BlockId ?? 0;
        var slab = Get("cobblestoneslab-granite-down-free")?.BlockId ?? 0;
        var storage = Get("groundstorage")?.BlockId ?? 0;
        var lantern = Get("lantern-large-up")?.BlockId ?? 0;
        // The lamp stays a Block rather than an id because it goes into ground storage as an item
        // stack instead of being set in the world.
        var lamp = Get("oillamp-brown-up");

        // An oil lamp put into ground storage on top of the alcove's base block.
        void PlaceLamp(int dx)
        {
            // Without a lamp or a ground storage block, the alcove keeps only its base.
            if (lamp is null || storage == 0) return;
            blocks.SetBlock(storage, At(dx, 1, AlcoveZ));
            // The block entity exists only once the storage block is set, so it is fetched after
            // SetBlock. If it is not ground storage, nothing more happens.
            if (blocks.GetBlockEntity(At(dx, 1, AlcoveZ)) is BlockEntityGroundStorage ground)
            {
                ground.Inventory[0].Itemstack = new ItemStack(lamp, 1);
                ground.Inventory[0].MarkDirty();
                // The slot contents are set first, then the storage layout is recomputed from
                // them, and finally the entity is marked dirty.
                ground.DetermineStorageProperties(null);
                ground.MarkDirty(true);
            }
        }

        // The shell: stone bricks on its outer faces, air inside.
        for (var x = -9; x <= 9; x++)
            for (var z = -3; z <= 10; z++)
                for (var y = -1; y <= 4; y++)
                    blocks.SetBlock(x is -9 or 9 || z is -3 or 10 || y is -1 or 4 ? stoneBricks : 0, At(x, y, z));

        // Pillars between the alcoves.
        foreach (var x in new[] { -8, -4, 0, 4, 8 })
            for (var z = 6; z <= 9; z++)
                for (var y = 0; y <= 3; y++)
                    blocks.SetBlock(stoneBricks, At(x, y, z));

        // The slab at dy 0 with the torch directly above it matches the point LookAtTorch aims at,
        // 0.8 above the player's block floor and TorchZ + 0.5 ahead.
        blocks.SetBlock(slab, At(0, 0, TorchZ));
        blocks.SetBlock(Get("torch-basic-extinct-up")?.BlockId ?? 0, At(0, 1, TorchZ));

        // The alcoves alternate slab and full cobblestone bases, lamps first and lanterns second,
        // so each light stands on both kinds of base. Lanterns are set as blocks directly above
        // their base.
        blocks.SetBlock(slab, At(AlcoveX[0], 0, AlcoveZ));
        PlaceLamp(AlcoveX[0]);
        blocks.SetBlock(granite, At(AlcoveX[1], 0, AlcoveZ));
        PlaceLamp(AlcoveX[1]);
        blocks.SetBlock(slab, At(AlcoveX[2], 0, AlcoveZ));
        blocks.SetBlock(lantern, At(AlcoveX[2], 1, AlcoveZ));
        blocks.SetBlock(granite, At(AlcoveX[3], 0, AlcoveZ));
        blocks.SetBlock(lantern, At(AlcoveX[3], 1, AlcoveZ));

        if (missing.Count > 0)
            api.Logger.Warning($"{LogPrefix}Showcase slabs: no such block: {string.Join(", ", missing)}");
        // Invariant formatting keeps the logged coordinates independent of the culture.
        api.Logger.Notification(FormattableString.Invariant($"{LogPrefix}Showcase slabs at {origin}, looking along +Z: torch on a slab at z+{TorchZ}; from x+6 to x-6 at z+{AlcoveZ}, oil lamp on a slab, oil lamp on a block, lantern on a slab, lantern on a block."));
    }

    /// <summary>
    /// Turns the camera from the player's eye to the top of the torch's slab.
    /// </summary>
    private static void LookAtTorch(ICoreClientAPI api)
    {
        // Returns without aiming while the client has no player entity.
        var entity = api.World.Player?.Entity;
        if (entity is null) return;
        var position = entity.Pos.AsBlockPos;
        var origin = entity.Pos.XYZ.Add(entity.LocalEyePos);
        // Direction from the eye to the aim point, normalized below. For an eye at the block
        // centre, 1.6 above the floor, this gives (0, -0.8, 3); the length is about 3.105, and the
        // unit vector is about (0, -0.258, 0.966).
        var (dx, dy, dz) = (position.X + 0.5 - origin.X, position.Y + 0.8 - origin.Y, position.Z + TorchZ + 0.5 - origin.Z);
        var length = Math.Sqrt((dx * dx) + (dy * dy) + (dz * dz));
        var (x, y, z) = (dx / length, dy / length, dz / length);
        // Asin of the unit y gives the elevation; the clamp keeps rounding just past ±1 from
        // producing NaN.
        var towardPitch = (float)Math.Asin(Math.Clamp(y, -1d, 1d));
        var towardYaw = (float)Math.Atan2(-x, -z);

        // Two ways to read the pitch and two yaws for each: keep the one whose view vector points closest to the torch.
        var (yaw, pitch) = (0f, MathF.PI);
        // The starting pair is only a placeholder: any real dot product beats negative infinity,
        // so the first variant always replaces it.
        var best = double.NegativeInfinity;
        for (var variant = 0; variant < 4; variant++)
        {
            // Bit 0 picks whether the pitch is π plus or minus the elevation, and bit 1 whether
            // the yaw is turned by π. Each candidate is scored by the dot product of
            // EntityPos.GetViewVector with the target direction, and ties keep the earlier
            // variant.
            var candidatePitch = (variant & 1) == 0 ? MathF.PI + towardPitch : MathF.PI - towardPitch;
            var candidateYaw = (variant & 2) == 0 ? towardYaw : towardYaw + MathF.PI;
            var view = EntityPos.GetViewVector(candidatePitch, candidateYaw);
            var score = (view.X * x) + (view.Y * y) + (view.Z * z);
            if (score <= best) continue;
            (best, yaw, pitch) = (score, candidateYaw, candidatePitch);
        }

        // The yaw is wrapped into [0, 2π) and the pitch held within fixed bounds before both are
        // written to the mouse input.
        api.Input.MouseYaw = GameMath.Mod(yaw, GameMath.TWOPI);
        api.Input.MousePitch = GameMath.Clamp(pitch, 1.5857964f, 4.697389f);
        api.Logger.Notification(FormattableString.Invariant($"{LogPrefix}Showcase slabs: looking at the torch from {position}, yaw {api.Input.MouseYaw:0.000}, pitch {api.Input.MousePitch:0.000}."));
    }
}

/// <summary>
/// Wraps the slab mod's static offset method, bound once per process by reflection, so callers can
/// ask how far whatever stands on a slab at a position is shifted.
/// </summary>
internal sealed class SlabOffset
{
    private const string LogPrefix = "[vspt] ";
    private const string ModId = "placeonslabs";
    private const string MainSystem = "PlaceOnSlabs.Source.Systems.MainSystem";
    private const string Helper = "PlaceOnSlabs.Source.Utils.SlabHelper";
    private static readonly object Gate = new();
    /// <summary>
    /// found and looked are shared by every instance and guarded by Gate. looked stays true even
    /// when binding fails, so a missing helper is searched for and reported only once.
    /// </summary>
    private static Func<IBlockAccessor, BlockPos, double>? found;
    private static bool looked;

    private readonly Func<IBlockAccessor, BlockPos, double> drop;

    private SlabOffset(Func<IBlockAccessor, BlockPos, double> drop) => this.drop = drop;

    /// <summary>
    /// The slab mod's placement offset, or <c>null</c> where that mod is not enabled, the offset is turned off, or its helper
    /// is not found. The helper is looked up once.
    /// </summary>
    public static SlabOffset? For(ICoreAPI api)
    {
        ArgumentNullException.ThrowIfNull(api);
        // Checked on every call, ahead of the cached binding, so a disabled mod or
        // VS_RTX_SLAB_OFFSET set to 0 returns null even after a successful bind.
        if (!api.ModLoader.IsModEnabled(ModId) || Environment.GetEnvironmentVariable("VS_RTX_SLAB_OFFSET") == "0") return null;

        lock (Gate)
        {
            if (!looked)
            {
                looked = true;
                found = Bind(api);
            }
        }

        // Each call yields a new wrapper around the same shared delegate.
        return found is null ? null : new(found);
    }

    public double At(IBlockAccessor accessor, BlockPos pos)
    {
        // A null reference or an index out of range inside the mod's method counts as an offset of
        // 0; any other exception propagates.
        try { return drop(accessor, pos); }
        catch (Exception exception) when (exception is NullReferenceException or IndexOutOfRangeException) { return 0; }
    }

    private static Func<IBlockAccessor, BlockPos, double>? Bind(ICoreAPI api)
    {
        var version = api.ModLoader.GetMod(ModId)?.Info?.Version ?? "?";
        // Reaches the mod's assembly through its main mod system's type, then the helper type,
        // then its public static method taking an accessor and a position. Any missing link yields
        // null.
        var drop = api.ModLoader.GetModSystem(MainSystem)?.GetType().Assembly.GetType(Helper)
            ?.GetMethod("GetPlacementYOffsetAtPos", BindingFlags.Public | BindingFlags.Static,
                [typeof(IBlockAccessor), typeof(BlockPos)]);
        // A null method also fails this test, so a missing helper and one with another return type
        // both log the warning and bind nothing.
        if (drop?.ReturnType != typeof(double))
        {
            api.Logger.Warning($"{LogPrefix}Place On Slabs {version} is loaded, but its SlabHelper is not where 1.1.3 keeps it, so the ray traced view outlines a block on a slab half a block too high and an oil lamp on one is dim.");
            return null;
        }
        api.Logger.Notification($"{LogPrefix}Place On Slabs {version}: the outline and oil lamps follow its slabs.");
        // The checked method becomes a typed delegate, so later calls skip reflection.
        return drop.CreateDelegate<Func<IBlockAccessor, BlockPos, double>>();
    }
}
