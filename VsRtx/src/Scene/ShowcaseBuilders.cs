/*
 * When the environment switch asks for the showcase, the first joining player sets off a build.
 * The chunk columns under the planned site are loaded first. Once every column reports loaded, or
 * a timeout passes, blocks and decors are written through one bulk accessor and the touched chunks
 * are rebroadcast. The bay camera spots are then persisted as tab-separated text in the save data.
 * On every save load those spots are read back into the shared spots list and the chat command is
 * registered if any exist. The command teleports the player and sends the view angles in the chat
 * message data, which the client-side handler applies.
 */
using System.Globalization;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace VsRtx.Scene;

// The Builders Pack, for look: when VS_RTX_SHOWCASE=builders starts a world, this builds the pack's
// creative blocks at spawn, in the bays the layout groups them into, stores a camera spot for each
// bay in the save game, and /showcase takes a player to a bay's spot.
//
// The spawn chunk columns are loaded, and kept loaded, before anything is placed; after the commit
// the touched chunks are sent to the clients whole (BroadcastChunk).

/// <summary>Build the Builders Pack's blocks in a test world and tour the grouping.</summary>
public sealed class ShowcaseBuilders : ModSystem
{
    private const string LogPrefix = "[vspt] "; // keep: diagnostic log text, not player UI
    /// <summary>
    /// Domain of the pack's blocks: it filters the creative list, and any step code without a colon
    /// is resolved in this domain.
    /// </summary>
    private const string Ours = "vsptbuilders";

    // The save game key under which the camera spots are stored.
    private const string SpotsKey = "vsptbuilders-showcase-spots";
    // Prefix of the chat data that carries a spot's angles from the server to the client.
    private const string LookTag = "vsptbuilders-showcase-look:";
    /// <summary>
    /// Both the save-load handler and Build can call MakeCommand, so this flag keeps the command
    /// registered once per instance.
    /// </summary>
    private bool commandMade;

    // The last spot each player went to, for next/prev.
    private readonly Dictionary<string, int> lastSpot = new(StringComparer.Ordinal);
    /// <summary>
    /// Empty until the save data or a build fills it; empty means the world has no showcase, so
    /// LoadThenBuild proceeds. The list order fixes each spot's index for next/prev and for the
    /// listing.
    /// </summary>
    private List<Spot> spots = [];

    /// <summary>
    /// Both sides load: the client needs the angle handler, the server needs the build and the
    /// command.
    /// </summary>
    public override bool ShouldLoad(EnumAppSide forSide) => true;

    public override void StartClientSide(ICoreClientAPI api)
    {
        ArgumentNullException.ThrowIfNull(api);
        // Only messages whose data carries the look prefix are handled; the text after the prefix
        // is the angle pair.
        api.Event.ChatMessage += (_, _, _, data) =>
        {
            if (data is not null && data.StartsWith(LookTag, StringComparison.Ordinal))
            {
                Look(api, data[LookTag.Length..]);
            }
        };
    }

    public override void StartServerSide(ICoreServerAPI api)
    {
        ArgumentNullException.ThrowIfNull(api);

        // Only the exact value "builders" builds; without it, a save that already holds spots
        // still gets the command.
        if (Environment.GetEnvironmentVariable("VS_RTX_SHOWCASE") == "builders")
        {
            // Runs for every player that becomes playable; the spots check in LoadThenBuild is
            // what stops a rebuild once spots exist.
            api.Event.PlayerNowPlaying += (player) => LoadThenBuild(api, player);
        }

        // /showcase reads the spots the build stored in the save game, so a later session still has them.
        api.Event.SaveGameLoaded += () =>
        {
            // Read returns an empty list for absent data, so a fresh world has no spots and no
            // command.
            spots = Read(api.WorldManager.SaveGame.GetData(SpotsKey));

            if (spots.Count > 0)
            {
                MakeCommand(api);
            }
        };
    }

    private void LoadThenBuild(ICoreServerAPI api, IServerPlayer player)
    {
        // A world that already has its showcase is left alone.
        if (spots.Count > 0)
        {
            api.Logger.Notification(LogPrefix + "Showcase builders: this world has its showcase already; left alone.");
            return;
        }

        // Every layout coordinate is an offset from this default spawn block.
        BlockPos origin = api.World.DefaultSpawnPosition.AsBlockPos;

        // The pack's own blocks, the ones with a creative tab.
        List<string> creative = api.World.Blocks
            .Where(b => b?.Code?.Domain == Ours && b.CreativeInventoryTabs?.Length > 0)
            .Select(b => b.Code.Path)
            .ToList();
        // Only the code paths are passed to the layout; the domain is re-added in Resolve.
        ShowcaseBuildersLayout.Plan plan = ShowcaseBuildersLayout.Make(creative);

        // The chunk columns the site covers, loaded before the build.
        int baysMinX = (origin.X + plan.Steps.Min(s => s.X)) / GlobalConstants.ChunkSize;
        int baysMaxX = (origin.X + plan.Steps.Max(s => s.X2)) / GlobalConstants.ChunkSize;
        int baysMinZ = (origin.Z + plan.Steps.Min(s => s.Z)) / GlobalConstants.ChunkSize;
        int baysMaxZ = (origin.Z + plan.Steps.Max(s => s.Z2)) / GlobalConstants.ChunkSize;

        // One pending count per column in the inclusive rectangle; e.g. X 15999..16000 by Z
        // 15999..16001 gives 2 × 3 = 6.
        int pending = (baysMaxX - baysMinX + 1) * (baysMaxZ - baysMinZ + 1);
        bool built = false;
        // The built flag is shared by the last load callback and the timeout, so Build runs
        // exactly once whichever fires first.
        Action build = () => { if (!built) { built = true; Build(api, player, origin, plan, creative.Count); } };
        api.Logger.Notification(
            LogPrefix + string.Create(CultureInfo.InvariantCulture, $"Showcase builders: loading {pending} chunk columns for the site."));

        for (int cx = baysMinX; cx <= baysMaxX; cx++)
        {
            for (int cz = baysMinZ; cz <= baysMaxZ; cz++)
            {
                // KeepLoaded holds the columns so they are not unloaded between loading and the
                // build.
                api.WorldManager.LoadChunkColumnPriority(cx, cz, new ChunkLoadOptions
                {
                    KeepLoaded = true,
                    OnLoaded = () => { if (--pending == 0) { build(); } },
                });
            }
        }

        // If some columns never report loaded, the build goes ahead after a minute anyway.
        api.Event.RegisterCallback(
            (_) => { if (!built) { api.Logger.Warning(LogPrefix + string.Create(CultureInfo.InvariantCulture, $"Showcase builders: {pending} chunk columns still not loaded after a minute; building anyway.")); build(); } },
            60000);
    }

    private void Build(ICoreServerAPI api, IServerPlayer player, BlockPos origin, ShowcaseBuildersLayout.Plan plan, int creativeCount)
    {
        // The bulk accessor buffers every SetBlock and SetDecor until Commit.
        IBulkBlockAccessor accessor = api.World.GetBlockAccessorBulkUpdate(false, true, false);
        Dictionary<string, Block?> found = new(StringComparer.Ordinal);
        HashSet<string> missing = new(StringComparer.Ordinal);
        // Resolve caches lookups, including failed ones as null, so each code is looked up once;
        // the missing set keeps one entry per unresolved code.
        Block? Resolve(string code)
        {
            if (!found.TryGetValue(code, out Block? block))
            {
                block = api.World.GetBlock(code.Contains(':', StringComparison.Ordinal) ? new AssetLocation(code) : new AssetLocation(Ours, code));
                found[code] = block;
            }

            if (block is null)
            {
                missing.Add(code);
            }

            return block;
        }

        // Layout offset to world position, keeping the origin's dimension.
        BlockPos Pos(int x, int y, int z) => new(origin.X + x, origin.Y + y, origin.Z + z, origin.dimension);

        int placed = 0;
        int decors = 0;
        foreach (ShowcaseBuildersLayout.Step step in plan.Steps)
        {
            // A decor step uses only X, Y, Z and a face letter; a refused SetDecor is recorded in
            // missing with the face.
            if (step.Kind == ShowcaseBuildersLayout.Kind.Decor)
            {
                Block? block = Resolve(step.Code);
                if (block is not null)
                {
                    if (accessor.SetDecor(block, Pos(step.X, step.Y, step.Z), Facing(step.Face))) { decors++; }
                    else { missing.Add("decor " + step.Code + " on " + Facing(step.Face).Code); }
                }
            }
            else
            {
                // "air" places id 0 over the box and clears it. Any other code that fails to
                // resolve skips the whole step, and Resolve has already logged it as missing.
                Block? block = step.Code == "air" ? null : Resolve(step.Code);
                if (block is not null || step.Code == "air")
                {
                    int blockId = block?.BlockId ?? 0;
                    bool fluid = block?.ForFluidsLayer ?? false;
                    // The box is inclusive on all three axes; X 0..2, Y 0..0, Z 0..1 sets 3 × 1 ×
                    // 2 = 6 positions, each counted in placed, air included.
                    for (int x = step.X; x <= step.X2; x++)
                    {
                        for (int y = step.Y; y <= step.Y2; y++)
                        {
                            for (int z = step.Z; z <= step.Z2; z++)
                            {
                                BlockPos pos = Pos(x, y, z);

                                if (fluid)
                                {
                                    // A fluid goes into its own layer, so the position is
                                    // cleared first and the fluid set after.
                                    accessor.SetBlock(0, pos);
                                }

                                accessor.SetBlock(blockId, pos);
                                placed++;
                            }
                        }
                    }
                }
            }
        }

        // After the commit every chunk the site touches is sent to the clients whole.
        accessor.Commit();
        // Same chunk ranges as the load, extended along Y; chunksSent counts the chunks
        // broadcast, for the log.
        int chunksSent = 0;
        for (int cx = (origin.X + plan.Steps.Min(s => s.X)) / GlobalConstants.ChunkSize; cx <= (origin.X + plan.Steps.Max(s => s.X2)) / GlobalConstants.ChunkSize; cx++)
        {
            for (int cz = (origin.Z + plan.Steps.Min(s => s.Z)) / GlobalConstants.ChunkSize; cz <= (origin.Z + plan.Steps.Max(s => s.Z2)) / GlobalConstants.ChunkSize; cz++)
            {
                for (int cy = (origin.Y + plan.Steps.Min(s => s.Y)) / GlobalConstants.ChunkSize; cy <= (origin.Y + plan.Steps.Max(s => s.Y2)) / GlobalConstants.ChunkSize; cy++)
                {
                    api.WorldManager.BroadcastChunk(cx, cy, cz, true);
                    chunksSent++;
                }
            }
        }

        // Spot positions become world coordinates by adding the origin; yaw and pitch are copied
        // unchanged.
        spots = plan.Views.Select(v => new Spot(
            v.Key, v.Name, origin.X + v.X, origin.Y + v.Y, origin.Z + v.Z, v.Yaw, v.Pitch)).ToList();
        // Stored before the autosave below, so the saved world already carries its spots.
        api.WorldManager.SaveGame.StoreData(SpotsKey, Write(spots));
        MakeCommand(api);

        // The player is put at the spawn origin, the time set to late morning, and the world saved.
        player.Entity.TeleportToDouble(origin.X + 0.5, origin.Y + 0.1, origin.Z + 0.5);
        Run(api, player, "/time set latemorning");
        Run(api, player, "/autosavenow");
        // Bays are counted from spot keys: trailing b's are trimmed, then the part before the
        // first dot is kept; "7b", "7" and "7.2" all count as bay 7.
        int bays = spots.Select(s => s.Key.TrimEnd('b').Split('.')[0]).Distinct(StringComparer.Ordinal).Count();
        api.Logger.Notification(
            LogPrefix + string.Create(CultureInfo.InvariantCulture,
                $"Showcase builders built at {origin}: {creativeCount} creative blocks in {bays} bays, {spots.Count} camera spots; {placed} blocks and {decors} decors set, {chunksSent} chunks sent whole."));

        if (plan.Unplaced.Count > 0)
        {
            api.Logger.Warning(LogPrefix + "Showcase builders: in no bay yet (shown in the last): " + string.Join(", ", plan.Unplaced));
        }

        if (missing.Count > 0)
        {
            api.Logger.Warning(LogPrefix + "Showcase builders: not placed: " + string.Join(", ", missing));
        }
    }

    /// <summary>
    /// Any letter other than n, e, s, w or u maps to DOWN.
    /// </summary>
    private static BlockFacing Facing(char face) => face switch
    {
        'n' => BlockFacing.NORTH,
        'e' => BlockFacing.EAST,
        's' => BlockFacing.SOUTH,
        'w' => BlockFacing.WEST,
        'u' => BlockFacing.UP,
        _ => BlockFacing.DOWN,
    };

    /// <summary>
    /// Runs a command as the player but with server-control privilege on the caller; the outcome is
    /// only logged, through the callback.
    /// </summary>
    private static void Run(ICoreServerAPI api, IServerPlayer player, string command)
    {
        api.ChatCommands.ExecuteUnparsed(command, new TextCommandCallingArgs
        {
            Caller = new Caller
            {
                Player = player,
                CallerPrivileges = [Privilege.controlserver],
                Pos = player.Entity.Pos.XYZ,
            },
        }, (result) => api.Logger.Notification(LogPrefix + "Showcase builders: " + command + ": " + result.Status + " " + result.StatusMessage));
    }

    private void MakeCommand(ICoreServerAPI api)
    {
        // The command is registered only once.
        if (commandMade)
        {
            return;
        }

        commandMade = true;
        // The bay word is optional, so args[0] is null when it is omitted and GoTo then lists.
        api.ChatCommands.Create("showcase")
            .WithDescription("The Builders Pack showcase: list the bays, or go to one's camera spot (a number, 7b for the far side, next, prev)")
            .RequiresPrivilege(Privilege.tp)
            .RequiresPlayer()
            .WithArgs(api.ChatCommands.Parsers.OptionalWord("bay"))
            .HandleWith((args) => GoTo(api, (IServerPlayer)args.Caller.Player, args[0] as string));
    }

    private TextCommandResult GoTo(ICoreServerAPI api, IServerPlayer player, string? which)
    {
        // One line per spot, key then name, in list order.
        if (string.IsNullOrEmpty(which) || which == "list")
        {
            StringBuilder bays = new();
            foreach (Spot spot in spots)
            {
                bays.Append(spot.Key).Append("  ").Append(spot.Name).Append('\n');
            }

            return TextCommandResult.Success(bays.ToString().TrimEnd());
        }

        // Adding Count−1 steps back by one while keeping the sum non-negative; with 5 spots, prev
        // from 0 gives (0+4)%5 = 4, and next from 4 wraps to 0. With no previous spot, next starts
        // at (−1+1)%5 = 0. Keys match case-insensitively, so "7B" finds "7b".
        int index = which is "next" or "prev"
            ? (lastSpot.GetValueOrDefault(player.PlayerUID, -1) + (which == "next" ? 1 : spots.Count - 1)) % spots.Count
            : spots.FindIndex(s => string.Equals(s.Key, which, StringComparison.OrdinalIgnoreCase));
        if (index < 0)
        {
            return TextCommandResult.Error("No bay " + which + "; /showcase lists them.");
        }

        // Kept in memory by player UID only, so next/prev starts over after a restart.
        lastSpot[player.PlayerUID] = index;
        Spot target = spots[index];

        // A creative player is switched to fly mode so they stay at the spot; the spot is the eye
        // position, so the feet go an eye height below it.
        if (player.WorldData.CurrentGameMode == EnumGameMode.Creative && !player.WorldData.FreeMove)
        {
            player.WorldData.FreeMove = true;
            player.BroadcastPlayerData(false);
        }

        // Falls back to the entity property when the local eye height is not positive; a spot at Y
        // 120.0 with eye 1.7 puts the feet at 118.3.
        double eye = player.Entity.LocalEyePos.Y > 0 ? player.Entity.LocalEyePos.Y : player.Entity.Properties.EyeHeight;
        player.Entity.TeleportToDouble(target.X, target.Y - eye, target.Z);
        // "R" formatting round-trips the doubles, and the semicolon matches the split in Look.
        player.SendMessage(GlobalConstants.GeneralChatGroup, "Bay " + target.Key + ": " + target.Name, EnumChatType.Notification,
            LookTag + target.Yaw.ToString("R", CultureInfo.InvariantCulture) + ";" + target.Pitch.ToString("R", CultureInfo.InvariantCulture));
        api.Logger.Notification(LogPrefix + "Showcase builders: " + player.PlayerName + " to bay " + target.Key + ".");
        return TextCommandResult.Success();
    }

    // The client half of /showcase: the server sends the spot's angles in the chat message's data,
    // and this sets them as the player's view angles and body yaw and pitch.
    private static void Look(ICoreClientAPI api, string angles)
    {
        // Anything other than two parseable invariant numbers is ignored without effect.
        string[] parts = angles.Split(';');
        if (parts.Length != 2
            || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double yaw)
            || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double pitch))
        {
            return;
        }

        // Setting both the mouse angles and the entity angles makes the view and the body face the
        // same way.
        api.Input.MouseYaw = (float)yaw;
        api.Input.MousePitch = (float)pitch;
        api.World.Player.Entity.Pos.Yaw = (float)yaw;
        api.World.Player.Entity.Pos.Pitch = (float)pitch;
    }

    /// <summary>
    /// Each spot becomes one line of seven tab-separated fields, with invariant round-trip numbers
    /// so Read restores the exact values.
    /// </summary>
    private static byte[] Write(List<Spot> list)
    {
        StringBuilder text = new();
        foreach (Spot spot in list)
        {
            text.Append(string.Create(CultureInfo.InvariantCulture,
                $"{spot.Key}\t{spot.Name}\t{spot.X:R}\t{spot.Y:R}\t{spot.Z:R}\t{spot.Yaw:R}\t{spot.Pitch:R}\n"));
        }

        return Encoding.UTF8.GetBytes(text.ToString());
    }

    /// <summary>
    /// Rows without exactly seven fields are skipped; a field that is not a number makes Number
    /// throw.
    /// </summary>
    private static List<Spot> Read(byte[]? data)
    {
        List<Spot> list = [];
        if (data is null)
        {
            return list;
        }

        foreach (string row in Encoding.UTF8.GetString(data).Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            string[] parts = row.Split('\t');
            if (parts.Length == 7)
            {
                list.Add(new Spot(parts[0], parts[1], Number(parts[2]), Number(parts[3]), Number(parts[4]), Number(parts[5]), Number(parts[6])));
            }
        }

        return list;
    }

    private static double Number(string text) => double.Parse(text, CultureInfo.InvariantCulture);

    /// <summary>
    /// X, Y, Z are the eye position in world coordinates; Yaw and Pitch are the view angles sent to
    /// the client.
    /// </summary>
    private sealed record Spot(string Key, string Name, double X, double Y, double Z, double Yaw, double Pitch);
}
