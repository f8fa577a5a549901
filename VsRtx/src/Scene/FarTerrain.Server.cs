/*
 * Samples distant terrain per region on background workers and streams the encoded result to
 * players, under a cache key built once the game runs. Start-up registers the network channel and
 * its handlers, and OnRunGame then creates the sampler, surface rules, cache key, cache folder and
 * worker semaphore; until then everything answers as unavailable. A watch message records a
 * player's area and queues each region the player lacks. BuildRegionAsync reads the disk cache or
 * samples under the semaphore, writes the cache, and hands the bytes to the game thread, where
 * Deliver sends them to every watcher still missing them. Probes compare sampled heights with the
 * loaded world on a worker and reply from the game thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;

namespace VsRtx.Scene;

/// <summary>
/// The server half of the far terrain. A terrain sampler mod
/// (<c>algernonsterrainsampler</c>) works out each region's column tiling. The tiling is
/// cached on disk per savegame and sent to every player whose watch covers the region,
/// nearest ring first, each region at most once per player.
/// </summary>
public sealed class FarTerrainServer : ModSystem
{
    /// <summary>
    /// One player's watched area and the regions already sent to that player.
    /// </summary>
    private sealed record Watch(int CentreX, int CentreZ, int RadiusRegions)
    {
        /// <summary>
        /// Starts empty on each new watch, and OnWatch copies the previous set into it, so moving a
        /// watch never resends a region.
        /// </summary>
        public HashSet<long> Sent { get; } = [];
    }

    private const string LogPrefix = "[vspt] ";
    private const string SamplerModId = "algernonsterrainsampler";
    private const string StreamSwitch = "VS_RTX_FAR_TERRAIN";

    private ICoreServerAPI sapi = null!;
    private IServerNetworkChannel channel = null!;
    /// <summary>
    /// Stays null until OnRunGame creates it, and Dispose sets it back to null; every handler
    /// checks it to decide whether far terrain is available.
    /// </summary>
    private TerrainSamplerShim? sampler;
    private FarSurfaceRules? rules;
    /// <summary>
    /// Really null until OnRunGame succeeds, despite the initialiser, which is why GridSize,
    /// RegionSize, the hello and the probe reply read it with ?.
    /// </summary>
    private FarTerrainCacheKey cacheKey = null!;
    private string cacheFolder = "";
    /// <summary>
    /// Filled by TerrainSamplerShim.TryCreate and passed on to joining players and probes while the
    /// sampler is null.
    /// </summary>
    private string unavailableReason = "";
    /// <summary>
    /// False until OnRunGame reads the switch; OnWatch ignores every watch while it is false,
    /// though probes still run.
    /// </summary>
    private bool streaming;

    /// <summary>
    /// Before the cache key exists these fall back to 128 and 512, so a hello sent while the far
    /// field is unavailable still carries sizes.
    /// </summary>
    private int GridSize { get => cacheKey?.GridSize ?? FarTerrainGrid.DefaultGridSize; }
    private int RegionSize { get => cacheKey?.RegionSize ?? 512; }

    /// <summary>
    /// Cancelled on Dispose; its token ends semaphore waits, queued tasks and sampling in progress.
    /// </summary>
    private readonly CancellationTokenSource cancel = new();

    /// <summary>
    /// Bounds how many regions are built at once.
    /// </summary>
    private SemaphoreSlim? workers;

    /// <summary>
    /// The regions queued or being built, by region key, so none is queued twice.
    /// </summary>
    private readonly ConcurrentDictionary<long, byte> inFlight = new();

    /// <summary>
    /// Keyed by player UID with ordinal comparison; OnWatch, OnPlayerDisconnect and Deliver touch
    /// it only under watchLock.
    /// </summary>
    private readonly Dictionary<string, Watch> watches = new(StringComparer.Ordinal);
    private readonly Lock watchLock = new();
    /// <summary>
    /// Queue and OnProbe check this, so no new work starts once Dispose has begun.
    /// </summary>
    private bool disposed;
    /// <summary>
    /// Workers update these counters with Interlocked and probe replies read them; regionsSampled
    /// counts fresh samples, regionsFromCache counts cache hits.
    /// </summary>
    private int regionsSampled;
    private int regionsFromCache;
    private int lastRegionMillis;
    private int lastRegionBytes;
    /// <summary>
    /// Total sampling time in milliseconds, divided by regionsSampled to give the probe's mean.
    /// </summary>
    private long totalRegionMillis;

    public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Server;

    public override double ExecuteOrder() => 0.2;

    public override void StartServerSide(ICoreServerAPI api)
    {
        ArgumentNullException.ThrowIfNull(api);
        sapi = api;

        // Every message type is registered on the channel before any handler is attached to it.
        channel = api.Network.RegisterChannel("vsrtxfar");
        foreach (Type type in FarTerrainChannel.MessageTypes)
        {
            channel.RegisterMessageType(type);
        }

        channel
            .SetMessageHandler<FarTerrainWatch>(OnWatch)
            .SetMessageHandler<FarTerrainProbeRequest>(OnProbe);

        // Set up once the game is running, when the world generator and the mods are ready.
        api.Event.ServerRunPhase(EnumServerRunPhase.RunGame, OnRunGame);

        // Joining players get a hello and leaving players lose their watch; Dispose unhooks both
        // handlers.
        api.Event.PlayerNowPlaying += OnPlayerNowPlaying;
        api.Event.PlayerDisconnect += OnPlayerDisconnect;
    }

    private void OnPlayerNowPlaying(IServerPlayer player)
    {
        // Sent even when the sampler is missing, so the client still learns the reason.
        channel.SendPacket(new FarTerrainHello
        {
            Available = sampler is not null,
            RegionSize = RegionSize,
            GridSize = GridSize,
            MapSizeY = sapi.WorldManager.MapSizeY,
            SeaLevel = sapi.World.SeaLevel,
            Reason = sampler is null ? unavailableReason : "",
            SamplerTag = cacheKey?.SamplerTag ?? "",
        }, player);
        // Runs after the hello, once for each player who starts playing.
        Viewpoint(player);
    }

    /// <summary>
    /// Optional viewpoint from VS_RTX_FAR_TERRAIN_VIEW: lifts the player to an altitude in
    /// creative free move and, given a third field, winds the clock to that hour.
    /// </summary>
    private void Viewpoint(IServerPlayer player)
    {
        // Only the first and third comma-separated fields are read; a missing, non-numeric or
        // non-positive altitude leaves the player untouched.
        string[] view = (Environment.GetEnvironmentVariable("VS_RTX_FAR_TERRAIN_VIEW") ?? "")
            .Split(',');
        if (view.Length == 0 || !int.TryParse(view[0], NumberStyles.Integer,
            CultureInfo.InvariantCulture, out int altitude) || altitude <= 0)
        {
            return;
        }
        var pos = player.Entity.Pos;
        player.WorldData.CurrentGameMode = EnumGameMode.Creative;
        player.WorldData.FreeMove = true;
        // The altitude is capped at MapSizeY - 2, so 1000 on a map 256 high puts the player at
        // 254; X and Z are kept.
        player.Entity.TeleportTo(new Vec3d(pos.X, Math.Min(altitude,
            sapi.WorldManager.MapSizeY - 2), pos.Z));

        string clock = "";
        if (view.Length > 2 && float.TryParse(view[2], NumberStyles.Float,
            CultureInfo.InvariantCulture, out float hour))
        {
            // The clock only winds forward: at hour 20, asking for 6 gives -14, so 10 hours are
            // added and the clock stops at 6 on the next day.
            float wound = hour - sapi.World.Calendar.HourOfDay;
            sapi.World.Calendar.Add(wound < 0 ? wound + 24 : wound);
            clock = string.Create(CultureInfo.InvariantCulture,
                $", clock wound to {hour:F1}");
        }
        sapi.Logger.Notification(string.Create(CultureInfo.InvariantCulture,
            $"{LogPrefix}Far terrain viewpoint: {player.PlayerName} lifted to {altitude}, free move on{clock}."));
    }

    private void OnRunGame()
    {
        ICoreServerAPI api = sapi;

        // VS_RTX_FAR_TERRAIN=0 turns streaming off.
        streaming = Environment.GetEnvironmentVariable(StreamSwitch) != "0";

        // On failure the reason is kept in unavailableReason and nothing else is built, so watches
        // are ignored and probes answer unavailable from then on.
        sampler = TerrainSamplerShim.TryCreate(out unavailableReason);
        if (sampler is null)
        {
            api.Logger.Notification($"[vspt] Far terrain unavailable: {unavailableReason}");
            return;
        }

        // An unset or unparsable value gives 3 taps a side; a configured 12 is clamped to 8, and 0
        // is raised to 1.
        int supersample = int.TryParse(
            Environment.GetEnvironmentVariable("VS_RTX_FAR_TERRAIN_SUPERSAMPLE"),
            NumberStyles.Integer,
            CultureInfo.InvariantCulture,
            out int configured)
            ? Math.Clamp(configured, 1, 8)
            : FarTerrainGrid.DefaultSupersample;

        // Surfaces from vanilla's block layers and tree species where they can be read;
        // otherwise the client guesses them from the climate.
        rules = FarSurfaceRules.TryCreate(api, out string unavailable);
        api.Logger.Notification(rules is not null
            ? string.Create(CultureInfo.InvariantCulture,
                $"{LogPrefix}Far terrain surfaces from vanilla's block layers and {rules.TreeSpecies} tree species.")
            : $"[vspt] Far terrain surfaces will be guessed from the climate: {unavailable}.");

        // The tag goes into the cache key, so a changed sampler or rule set starts a new cache.
        string tag = SamplerTag(api) + (rules is null ? "" : " +vanilla-surfaces 1");

        // Seed, sizes, sea level, tag and supersampling all go into the key; each cache file is
        // written with it and read back against it.
        cacheKey = new FarTerrainCacheKey(
            api.World.Seed,
            api.WorldManager.RegionSize,
            FarTerrainGrid.DefaultGridSize,
            api.WorldManager.MapSizeY,
            api.World.SeaLevel,
            tag,
            FarTerrainGrid.DefaultMargin,
            supersample);
        // One folder per savegame, chosen from its identifier under the vspt/farterrain data path,
        // so two saves never share region files.
        cacheFolder = Path.Combine(
            api.GetOrCreateDataPath(Path.Combine("vspt", "farterrain")),
            FarTerrainCache.FolderFor(api.World.SavegameIdentifier));
        Directory.CreateDirectory(cacheFolder);

        // Four cores are left to the server and the game; at least one worker, at most four.
        int sampling = Math.Clamp(Environment.ProcessorCount - 4, 1, 4);
        // Example: 6 processors give 2 workers, 16 give 4, and 4 or fewer give 1; the initial and
        // maximum counts are equal.
        workers = new SemaphoreSlim(sampling, sampling);

        api.Logger.Notification(string.Create(CultureInfo.InvariantCulture,
            $"{LogPrefix}Far terrain ready: {tag}, region {RegionSize}, grid {GridSize} ({FarTerrainGrid.Step(RegionSize, GridSize)} blocks a sample), {supersample}x{supersample} taps a point, margin {cacheKey.Margin}, {sampling} workers, cache {cacheFolder}. Streaming is {(streaming ? "on" : "off; unset VS_RTX_FAR_TERRAIN to turn it on")}."));
    }

    /// <summary>
    /// The sampler, named with its version. Changing either of them changes the tag, and
    /// the tag goes into every cache file: a region made by a different sampler is not one
    /// we can reuse, whatever its seed and sizes say.
    /// </summary>
    private static string SamplerTag(ICoreServerAPI api)
    {
        // The mod id must match exactly; a missing sampler mod, or one without info, is tagged
        // unknown instead of failing.
        ModInfo? info = api.ModLoader.Mods.FirstOrDefault(mod =>
            string.Equals(mod.Info?.ModID, SamplerModId, StringComparison.Ordinal))?.Info;
        return info is null ? $"{SamplerModId} unknown" : $"{info.ModID} {info.Version}";
    }

    private void OnPlayerDisconnect(IServerPlayer player)
    {
        lock (watchLock)
        {
            // The sent set goes with the watch, so a player who reconnects is sent every region
            // again.
            watches.Remove(player.PlayerUID);
        }
    }

    /// <summary>
    /// A player's watch moved: replace it with the new one, keeping what was already sent,
    /// and queue every region inside it the player does not have yet, nearest ring first.
    /// A radius of zero ends the watch.
    /// </summary>
    private void OnWatch(IServerPlayer player, FarTerrainWatch watch)
    {
        // While the far field is off or not set up, watches are dropped without being stored, so
        // no sent set builds up.
        if (sampler is null || cacheKey is null || !streaming)
        {
            return;
        }

        // The radius is clamped to 0..16 regions, so one watch queues at most 33 by 33 regions,
        // 1089 in all.
        int radius = Math.Clamp(watch.RadiusRegions, 0, 16);
        lock (watchLock)
        {
            if (radius == 0)
            {
                watches.Remove(player.PlayerUID);
                return;
            }

            var fresh = new Watch(watch.CentreX, watch.CentreZ, radius);
            if (watches.TryGetValue(player.PlayerUID, out Watch? existing))
            {
                // Carrying the sent set over means a moved watch only queues the regions the
                // player lacks.
                fresh.Sent.UnionWith(existing.Sent);
            }

            watches[player.PlayerUID] = fresh;
        }

        // The watch keeps its centre in blocks; region coordinates are derived from it here and
        // again in Wants.
        int centreX = FarTerrainGrid.RegionOf(watch.CentreX, RegionSize);
        int centreZ = FarTerrainGrid.RegionOf(watch.CentreZ, RegionSize);
        foreach ((int rx, int rz) in Rings(centreX, centreZ, radius))
        {
            long key = FarTerrainGrid.Key(rx, rz);
            bool sent;
            // The stored watch is looked up again for each region, under the lock, because Deliver
            // may add to its sent set between iterations.
            lock (watchLock)
            {
                sent = watches.TryGetValue(player.PlayerUID, out Watch? current) && current.Sent.Contains(key);
            }
            if (!sent)
            {
                // A region already in flight is not queued again, yet this player still receives
                // it, because Deliver checks every watch when the build finishes.
                Queue(rx, rz, RockFor(rx, rz, watch.CentreX, watch.CentreZ));
            }
        }
    }

    /// <summary>Regions around a centre, nearest ring first.</summary>
    private static IEnumerable<(int rx, int rz)> Rings(int centreX, int centreZ, int radius)
    {
        // Ring r holds the cells at Chebyshev distance r, scanned row by row: ring 0 is the centre
        // alone, ring 1 the 8 cells around it, ring 2 the next 16.
        for (int r = 0; r <= radius; r++)
            for (int dz = -r; dz <= r; dz++)
                for (int dx = -r; dx <= r; dx++)
                {
                    if (Math.Max(Math.Abs(dx), Math.Abs(dz)) == r)
                    {
                        yield return (centreX + dx, centreZ + dz);
                    }
                }
    }

    /// <summary>Queues one region, unless it is already queued or being built.</summary>
    private void Queue(int regionX, int regionZ, int rockId)
    {
        long key = FarTerrainGrid.Key(regionX, regionZ);
        // TryAdd both tests and claims the key, so two watches asking for the same region start
        // only one build.
        if (disposed || !inFlight.TryAdd(key, 0))
        {
            return;
        }

        // Fire and forget: once it runs, BuildRegionAsync clears the key from inFlight on each of
        // its handled exits, so the region can be queued again later.
        _ = Task.Run(() => BuildRegionAsync(regionX, regionZ, key, rockId), cancel.Token);
    }

    /// <summary>
    /// The rock handed to the sampler for a region: the commonest top rock of the map chunk
    /// at the region's centre, else of the player's map chunk, else the rules' fallback.
    /// Without surface rules, 0.
    /// </summary>
    private int RockFor(int regionX, int regionZ, int playerX, int playerZ)
    {
        if (rules is null)
        {
            return 0;
        }

        const int chunk = GlobalConstants.ChunkSize;

        // RegionOf is called with the chunk size here to find the map chunk holding a block; a
        // missing map chunk or rock map gives null.
        int? CommonestRock(int blockX, int blockZ)
        {
            int[]? rocks = sapi.WorldManager
                .GetMapChunk(FarTerrainGrid.RegionOf(blockX, chunk), FarTerrainGrid.RegionOf(blockZ, chunk))
                ?.TopRockIdMap;
            if (rocks is null)
            {
                return null;
            }
            var counts = new Dictionary<int, int>();
            foreach (int rock in rocks)
            {
                // Ids of zero or below are not counted, so a chunk with no positive id gives null
                // rather than rock 0.
                if (rock > 0)
                {
                    counts[rock] = counts.GetValueOrDefault(rock) + 1;
                }
            }

            // Ties go to the lower block id.
            KeyValuePair<int, int> best = default;
            foreach (KeyValuePair<int, int> kv in counts)
            {
                // Example: counts {12: 40, 7: 40, 30: 10} pick 7, the lower id of the pair tied at
                // 40; best starts at (0, 0), so any positive count replaces it.
                if (kv.Value > best.Value || (kv.Value == best.Value && kv.Key < best.Key))
                {
                    best = kv;
                }
            }
            return best.Value > 0 ? best.Key : null;
        }

        // The region's centre block: with a region size of 512, region 2 looks at block 1280.
        int centre = RegionSize / 2;
        return CommonestRock(
                regionX * RegionSize + centre,
                regionZ * RegionSize + centre)
            ?? CommonestRock(playerX, playerZ)
            ?? rules.FallbackRock;
    }

    /// <summary>
    /// Reads one region's column tiling from the disk cache, or samples and caches it, then
    /// delivers it on the game thread to everyone watching. The workers semaphore bounds
    /// how many of these run at once.
    /// </summary>
    private async Task BuildRegionAsync(int regionX, int regionZ, long key, int rockId)
    {
        // Taken into a local before awaiting, so this task keeps the semaphore it must release
        // even after Dispose clears the field.
        SemaphoreSlim throttle = workers!;
        CancellationToken stop = cancel.Token;
        try
        {
            // If the wait is cancelled or the semaphore is disposed, the task returns before the
            // try whose finally releases, so it never releases a slot it did not take.
            await throttle.WaitAsync(stop).ConfigureAwait(false);
        }
        catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException)
        {
            inFlight.TryRemove(key, out _);
            return;
        }

        try
        {
            // A cache hit skips sampling and leaves the timing counters alone.
            byte[]? finished = ReadCached(regionX, regionZ);
            if (finished is not null)
            {
                Interlocked.Increment(ref regionsFromCache);
            }
            else
            {
                var clock = Stopwatch.StartNew();
                // Sampling and encoding run on this worker thread, with the stop token passed in
                // so Dispose can cut a long region short.
                finished = FarTerrainCache.Encode(sampler!.SampleRegion(
                    regionX,
                    regionZ,
                    RegionSize,
                    GridSize,
                    cacheKey.Margin,
                    cacheKey.Supersample,
                    rules,
                    rockId,
                    stop));
                clock.Stop();
                // Only fresh samples change the timing figures; the last-region values are
                // overwritten each time, while the total keeps growing.
                Interlocked.Exchange(ref lastRegionMillis, (int)clock.ElapsedMilliseconds);
                Interlocked.Exchange(ref lastRegionBytes, finished.Length);
                Interlocked.Add(ref totalRegionMillis, clock.ElapsedMilliseconds);
                Interlocked.Increment(ref regionsSampled);
                // Written before delivery; if writing fails, WriteCached logs it and the region is
                // still sent.
                WriteCached(regionX, regionZ, finished);
            }

            byte[] body = finished;
            // The in-flight mark is cleared in the same game-thread task as Deliver, so a watch
            // that arrives while the bytes wait in the queue still finds the region in flight.
            sapi.Event.EnqueueMainThreadTask(() =>
            {
                inFlight.TryRemove(key, out _);
                Deliver(regionX, regionZ, body);
            }, "vsrtx-far-terrain");
        }
        catch (OperationCanceledException)
        {
            // Shutting down.
            inFlight.TryRemove(key, out _);
        }
        catch (Exception e) when (e is System.Reflection.TargetInvocationException
            or InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            // One region failing does not end the far field for anyone.
            inFlight.TryRemove(key, out _);
            // The in-flight mark is cleared first, so a later watch can queue the failed region
            // again.
            sapi.Logger.Warning(string.Create(CultureInfo.InvariantCulture,
                $"{LogPrefix}Far terrain: region {regionX},{regionZ} could not be sampled: {e.Message}"));
        }
        finally
        {
            try
            {
                // Runs on every path after a successful wait, so each slot taken is given back.
                throttle.Release();
            }
            catch (ObjectDisposedException)
            {
                // Shutting down: the pool is gone with it.
            }
        }
    }

    /// <summary>
    /// Sends a region to every online player whose watch covers it and who does not have
    /// it yet, and marks it sent for them.
    /// </summary>
    private void Deliver(int regionX, int regionZ, byte[] body)
    {
        if (channel is null || sapi is null)
        {
            // Not started: there is nothing to send with.
            return;
        }

        long key = FarTerrainGrid.Key(regionX, regionZ);
        var listeners = new List<IServerPlayer>();
        lock (watchLock)
        {
            foreach (IPlayer player in sapi.World.AllOnlinePlayers)
            {
                // Sent.Add returns false when the player already has the region, so no player
                // receives the same region twice.
                if (player is IServerPlayer server
                    && watches.TryGetValue(server.PlayerUID, out Watch? watch)
                    && Wants(watch, regionX, regionZ)
                    && watch.Sent.Add(key))
                {
                    listeners.Add(server);
                }
            }
        }

        // If nobody still watches the region, the bytes are not sent; a later watch finds them in
        // the cache if the write succeeded.
        if (listeners.Count > 0)
        {
            channel.SendPacket(
                new FarTerrainRegionPacket { RegionX = regionX, RegionZ = regionZ, Body = body },
                listeners.ToArray());
        }
    }

    private bool Wants(Watch watch, int regionX, int regionZ)
    {
        // Uses the same Chebyshev distance as Rings, so a queued region stays wanted unless the
        // watch has since moved away or shrunk.
        int dx = Math.Abs(regionX - FarTerrainGrid.RegionOf(watch.CentreX, RegionSize));
        int dz = Math.Abs(regionZ - FarTerrainGrid.RegionOf(watch.CentreZ, RegionSize));
        return Math.Max(dx, dz) <= watch.RadiusRegions;
    }

    private string CachePath(int regionX, int regionZ) =>
        Path.Combine(cacheFolder, FarTerrainCache.FileName(regionX, regionZ));

    private byte[]? ReadCached(int regionX, int regionZ)
    {
        string path = CachePath(regionX, regionZ);
        try
        {
            if (!File.Exists(path))
            {
                return null;
            }
            using FileStream file = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // A null body is handled like a missing file: BuildRegionAsync samples the region
            // afresh.
            return FarTerrainCache.TryReadBody(file, cacheKey);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Read errors count as a cache miss, not as a failed region.
            return null;
        }
    }

    /// <summary>
    /// Written to a sibling and renamed into place, so a reader never sees a half-written
    /// file and an interrupted write leaves the old file rather than a new one cut short.
    /// </summary>
    private void WriteCached(int regionX, int regionZ, byte[] body)
    {
        string path = CachePath(regionX, regionZ);
        // Putting the thread id in the temporary name keeps two threads that write the same region
        // from sharing one temporary file.
        string temp = path + ".tmp" + Environment.CurrentManagedThreadId.ToString(CultureInfo.InvariantCulture);
        try
        {
            using (FileStream file = new(temp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                FarTerrainCache.Write(file, cacheKey, body);
            }
            // overwrite: true replaces an older file for the region in a single rename.
            File.Move(temp, path, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // The region still goes out; it only will not be there tomorrow.
            sapi.Logger.Warning(string.Create(CultureInfo.InvariantCulture,
                $"{LogPrefix}Far terrain: region {regionX},{regionZ} could not be cached: {e.Message}"));
            // The temporary file is removed on failure, and an error while removing it is ignored.
            try
            {
                File.Delete(temp);
            }
            catch (Exception deleteError) when (deleteError is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>
    /// Answers a probe at one point: the streaming counters, the world's own height and
    /// climate there, the sampler's column, and, given a compare radius, how far the
    /// sampled heights around the point are from the world's. Sampling runs on a worker;
    /// the reply is sent from the game thread.
    /// </summary>
    private void OnProbe(IServerPlayer player, FarTerrainProbeRequest request)
    {
        // Counters are read on the calling thread as the reply is built. The mean divides the
        // total by the sample count, so 900 ms over 3 regions gives 300, and it is 0 while nothing
        // has been sampled.
        var reply = new FarTerrainProbeReply
        {
            X = request.X,
            Z = request.Z,
            GridSize = GridSize,
            RegionSize = RegionSize,
            SamplerTag = cacheKey?.SamplerTag ?? "",
            RegionsSampled = regionsSampled,
            RegionsFromCache = regionsFromCache,
            RegionsQueued = inFlight.Count,
            LastRegionMillis = lastRegionMillis,
            LastRegionBytes = lastRegionBytes,
            MeanRegionMillis = regionsSampled == 0
                ? 0
                : (float)totalRegionMillis / regionsSampled,
        };

        // While the far field is missing or the system is disposed, the reply goes out at once,
        // with the stored reason if there is one.
        if (sampler is null || disposed)
        {
            reply.Message = unavailableReason.Length > 0 ? unavailableReason : "The far field is not available.";
            channel.SendPacket(reply, player);
            return;
        }

        reply.Available = true;
        ICoreServerAPI api = sapi;

        // The columns this save actually generated. A column the world has not made yet is
        // answered 0 by GetTerrainMapheightAt, so 0 means the comparison could not be made.
        var looking = new BlockPos(request.X, 0, request.Z, 0);
        int realHeight = api.World.BlockAccessor.GetTerrainMapheightAt(looking);
        reply.WorldLoaded = realHeight > 0;
        reply.WorldHeight = realHeight;
        if (reply.WorldLoaded)
        {
            // Climate is read at the surface height, using world-generation values.
            looking.Y = realHeight;
            ClimateCondition real = api.World.BlockAccessor.GetClimateAt(
                looking,
                EnumGetClimateMode.WorldGenValues);
            reply.WorldTemperatureCelsius = real.WorldGenTemperature;
            reply.WorldRainfall = real.WorldgenRainfall;
            reply.WorldForestDensity = real.ForestDensity;
            reply.WorldShrubDensity = real.ShrubDensity;
        }

        // The world's heights on a grid around the point, one sample step apart.
        int compareRadius = Math.Clamp(request.CompareRadius, 0, 512);
        // Heights are read on a square grid one sample step apart: a radius of 8 with a step of 4
        // gives offsets -8, -4, 0, 4, 8 on each axis, 25 columns in all.
        int step = FarTerrainGrid.Step(RegionSize, GridSize);
        var xs = new List<int>();
        var zs = new List<int>();
        var realHeights = new List<int>();
        if (compareRadius > 0)
        {
            var q = new BlockPos(0, 0, 0, 0);
            for (int dz = -compareRadius; dz <= compareRadius; dz += step)
            {
                for (int dx = -compareRadius; dx <= compareRadius; dx += step)
                {
                    q.X = request.X + dx;
                    q.Z = request.Z + dz;
                    int h = api.World.BlockAccessor.GetTerrainMapheightAt(q);
                    // Columns answering 0 are skipped for all three lists together, so the lists
                    // stay the same length and hold only points that can be compared.
                    if (h <= 0)
                    {
                        continue;
                    }

                    xs.Add(q.X);
                    zs.Add(q.Z);
                    realHeights.Add(h);
                }
            }
        }

        int seaLevel = api.World.SeaLevel;
        // Copied to arrays before the worker starts, so the task works only on its own copies.
        int[] xsArray = xs.ToArray();
        int[] zsArray = zs.ToArray();
        int[] realArray = realHeights.ToArray();
        // The sampler is captured here, so Dispose setting the field to null does not affect a
        // task already running.
        TerrainSamplerShim capturedSampler = sampler;
        CancellationToken stop = cancel.Token;
        _ = Task.Run(() =>
        {
            try
            {
                FarColumn column = capturedSampler.Sample(request.X, request.Z);
                reply.SampledHeight = column.Height;
                reply.SampledClimateColour = column.ClimateColour;
                reply.SampledRainfall = column.Rainfall;
                reply.SampledTemperature = column.Temperature;
                // Passes bits 16 to 23 of the climate colour and the sampled height above sea
                // level to the game's temperature scaling, for comparison with
                // WorldTemperatureCelsius.
                reply.SampledTemperatureCelsius = Climate.GetScaledAdjustedTemperatureFloat(
                    (column.ClimateColour >> 16) & 0xFF,
                    column.Height - seaLevel);
                reply.SampledForestDensity = column.ForestDensity;
                reply.SampledShrubDensity = column.ShrubDensity;

                if (realArray.Length > 0)
                {
                    var clock = Stopwatch.StartNew();
                    int[] heights = new int[realArray.Length];
                    // The comparison below pairs heights[i] with realArray[i], the point at
                    // xsArray[i], zsArray[i].
                    capturedSampler.SampleInto(xsArray, zsArray, heights, stop);
                    clock.Stop();

                    long sum = 0;
                    long signedSum = 0;
                    int worst = 0;
                    int withinOne = 0;
                    int withinThree = 0;
                    for (int i = 0; i < heights.Length; i++)
                    {
                        // Example: 65 sampled against 63 real is an error of +2, which counts as
                        // within three but not within one; a positive mean signed error means the
                        // samples run high.
                        int error = heights[i] - realArray[i];
                        int magnitude = Math.Abs(error);
                        sum += magnitude;
                        signedSum += error;
                        worst = Math.Max(worst, magnitude);
                        if (magnitude <= 1)
                        {
                            withinOne++;
                        }
                        if (magnitude <= 3)
                        {
                            withinThree++;
                        }
                    }

                    reply.CompareCount = heights.Length;
                    reply.CompareMeanAbsError = (float)sum / heights.Length;
                    reply.CompareMeanSignedError = (float)signedSum / heights.Length;
                    reply.CompareMaxAbsError = worst;
                    reply.CompareWithinOne = (float)withinOne / heights.Length;
                    reply.CompareWithinThree = (float)withinThree / heights.Length;
                    reply.CompareMillis = (int)clock.ElapsedMilliseconds;
                }
            }
            catch (OperationCanceledException)
            {
                // When cancelled, the task ends without sending any reply.
                return;
            }
            catch (Exception e) when (e is System.Reflection.TargetInvocationException or InvalidOperationException)
            {
                // A sampler failure still sends a reply, marked unavailable, holding whatever
                // fields were filled before the throw.
                reply.Available = false;
                // a TargetInvocationException has no message of its own; the property read that raised it does
                reply.Message = "The sampler threw: " + (e.InnerException?.Message ?? e.Message);
            }

            api.Event.EnqueueMainThreadTask(() =>
            {
                // Sampling may finish after the player has left, so the reply goes only to a
                // player who is still playing.
                if (player.ConnectionState == EnumClientState.Playing)
                {
                    channel.SendPacket(reply, player);
                }
            }, "vsrtx-far-probe");
        }, stop);
    }

    public override void Dispose()
    {
        // Set first, so Queue and OnProbe stop starting work before the resources go away.
        disposed = true;

        if (sapi is not null)
        {
            sapi.Event.PlayerNowPlaying -= OnPlayerNowPlaying;
            sapi.Event.PlayerDisconnect -= OnPlayerDisconnect;
        }

        // Cancelling before disposing lets waiting and sampling workers end through
        // OperationCanceledException; a disposed semaphore shows up as ObjectDisposedException,
        // which BuildRegionAsync catches during the wait and on release.
        cancel.Cancel();
        cancel.Dispose();
        workers?.Dispose();
        workers = null;
        // With the sampler gone, later probes answer unavailable.
        sampler = null;
        base.Dispose();
    }
}
