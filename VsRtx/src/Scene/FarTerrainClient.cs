/*
 * Keeps a client-side copy of the coarse terrain regions the server streams, meshes each one on a
 * worker, and stages and commits the result to the live tracer in a dimension of its own. Chunk
 * mesh and chunk removal events keep a per-column count of loaded game chunks. A change in that
 * count marks nearby regions dirty, and a 100 ms tick re-cuts a few of them at a time so that
 * cells covered by loaded chunks drop out of the far mesh. A one-second tick tells the server the
 * player's region whenever it changes and withdraws regions that are now beyond the radius. Colour
 * comes either from a baked per-region tile in the far atlas or from single texels picked out of
 * the block atlas, and a change in the settings or the season marks every region for baking again.
 */
using System.Buffers;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Game = Vintagestory.API.Common.Entities;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using VsRtx.Capture;
using VsRtx.Engine;
using VsRtx.Settings;

namespace VsRtx.Scene;

/// <summary>
/// The client's half of far terrain: counts the columns the world's own chunks cover, turns the regions the
/// server sends into meshes, and stages them on the path ray tracer's far-terrain layer.
///
/// Each loaded chunk meshed on the client takes its column off the plan, and the regions around it are
/// meshed again without those columns. So the far pass occupies the columns vanilla has not meshed yet.
///
/// The regions carry heights, climate and the codes of the blocks on their surface. The colour comes from
/// the blocks' own textures, climate maps and season maps, read here on the client that owns the textures,
/// which is why the far textures are baked again when the season moves.
/// </summary>
public sealed class FarTerrainClient
{
    const string LogPrefix = "[vspt] ";

    /// <summary>The dimension far regions are staged on, apart from the game's own chunks.</summary>
    public const int FarDimension = 31264;

    /// <summary>
    /// Environment switch names. Streaming is off only when the first is exactly "0". The second
    /// overrides the radius in regions, clamped to 1..RadiusMax. The third, when it parses as a
    /// non-negative integer, schedules automatic probes that use it as the comparison radius.
    /// </summary>
    const string StreamSwitch = "VS_RTX_FAR_TERRAIN";
    const string RadiusSwitch = "VS_RTX_FAR_TERRAIN_RADIUS";
    const string ProbeSwitch = "VS_RTX_FAR_TERRAIN_PROBE";

    /// <summary>
    /// Upper bound on the radius in regions, for the environment override and for the value derived
    /// from the distance setting alike. At 16 the watched square is 33 by 33 regions.
    /// </summary>
    const int RadiusMax = 16;
    /// <summary>
    /// Edge of a game chunk in blocks. Chunk keys and column keys are taken from block coordinates
    /// with it, and Covered divides the region into chunk columns of this size.
    /// </summary>
    const int ChunkSize = 32;

    /// <summary>
    /// Caps on how many dirty regions one RecutHoles tick takes. Urgent and unhurried regions are
    /// counted separately, so a burst of one kind still leaves room for the other in the same tick.
    /// </summary>
    const int MaxUnhurriedRecutsPerTick = 4;
    const int MaxUrgentRecutsPerTick = 8;

    // How long a region's mesh is left alone before a re-cut that is not urgent is allowed.
    static readonly long UnhurriedRecutWait = Stopwatch.Frequency * 2;

    // Chunk columns each way that have to be loaded around a cell before the far mesh leaves it to the game.
    const int HoleMargin = 4;

    /// <summary>
    /// Tried in this order, and the first code that yields a texel becomes the far sea's surface.
    /// If none yields one, water stays null.
    /// </summary>
    static readonly string[] WaterBlocks = ["game:water-still-7", "game:water-still-6", "game:water-still-1", "game:water-flowing-7"];

    /// <summary>
    /// Put among the preferred face names to let TryTexel fall back to the first baked texture of
    /// any face when none of the named faces has one.
    /// </summary>
    const string AnyFace = "*";

    /// <summary>The lightness percentile at which a texture's texel is picked: the median.</summary>
    const float Typical = 0.5f;

    /// <summary>The lightness percentile at which a leaves texture's texel is picked: the lower quartile.</summary>
    const float Shaded = 0.25f;

    readonly ICoreClientAPI capi;
    readonly IClientNetworkChannel channel;
    readonly long watchListener;
    readonly long rebuildListener;
    /// <summary>
    /// Returns the live tracer's native handle, where zero means there is no tracer. Staging and
    /// committing each read it again, and Commit compares the two reads so that work staged against
    /// a tracer that has since changed is not committed.
    /// </summary>
    readonly Func<nint> live;

    /// <summary>Whether far terrain is streamed at all; read once, from the environment.</summary>
    readonly bool streaming;
    /// <summary>
    /// Radius as a ring count around the watched region, taken from the override or from
    /// radiusBlocks and regionSize. OnHello recomputes it once the server's region size is known.
    /// </summary>
    int radiusRegions;

    /// <summary>What the environment asked for, if anything.</summary>
    readonly int radiusOverride;

    /// <summary>The far layer's sea; null if no water block has a texel.</summary>
    FarWater? water;
    /// <summary>
    /// Set once Palette has filled the seven fallback surfaces. Until then Mesh returns early on
    /// every call.
    /// </summary>
    bool paletteReady;
    /// <summary>
    /// Indexed by FarMaterial: grass, sand, rock, snow, gravel, canopy, needles.
    /// </summary>
    FarSurface[] palette = [];

    /// <summary>
    /// Largest number of regions taken in one recut tick, and the running count of re-cuts that
    /// actually meshed; both are reported by Describe.
    /// </summary>
    int mostRecutAtOnce;
    int holesRecut;

    /// <summary>
    /// Created lazily in FollowAtlas once the server offers far terrain and the block atlas has a
    /// size.
    /// </summary>
    FarAtlas? farAtlas;
    /// <summary>
    /// The shape the settings last asked for. Off stops meshing, staging and committing, and Blocks
    /// selects the voxel mesh with wall swatches.
    /// </summary>
    FarTerrainShape shape;
    /// <summary>
    /// The settings snapshot last followed. It stays null until SettingsModSystem has a current
    /// value, and until then FollowAtlas does nothing.
    /// </summary>
    RtxSettings? followed;
    SettingsModSystem? settingsSystem;

    /// <summary>
    /// Counters reported by Describe. The bake and crown counters are updated from mesh workers
    /// with Interlocked, and the rest only on the main thread.
    /// </summary>
    int regionsBaked;
    long crownsBuilt;
    long totalBakeMillis;
    int regionsMeshed;
    long trianglesMeshed;
    long verticesMeshed;
    int lastMeshMillis;
    long totalMeshMillis;

    /// <summary>Whether the server offers far terrain.</summary>
    bool available;
    /// <summary>
    /// Shown by Describe while far terrain is unavailable; it is replaced by the server's reason in
    /// OnHello.
    /// </summary>
    string reason = "waiting for the server";

    /// <summary>What the server says it samples the far terrain with.</summary>
    string samplerTag = "";

    /// <summary>
    /// Defaults used until OnHello brings the server's values; region size is in blocks and grid
    /// size is in cells per side.
    /// </summary>
    int regionSize = 512;
    int gridSize = FarTerrainGrid.DefaultGridSize;
    int seaLevel;
    long bytesReceived;
    int packetsReceived;

    /// <summary>
    /// Every region packet gets the next number, and regionLatest keeps the newest number for each
    /// region key. A decode that finishes for an older packet is then dropped, and the entry is
    /// removed once the newest one lands.
    /// </summary>
    long regionSequence;
    readonly Dictionary<long, FarRegionColumns> regions = [];
    readonly Dictionary<long, long> regionLatest = [];

    /// <summary>The far terrain distance the settings last asked for, in blocks.</summary>
    int radiusBlocks = SettingsRules.DefaultFarTerrainDistance;

    /// <summary>Regions held that are beyond the radius around the watched region.</summary>
    readonly HashSet<long> outOfReach = [];

    /// <summary>
    /// Chunk coordinates, in dimension 0 only, that have been meshed and not removed. A duplicate
    /// mesh event for a chunk already in the set is ignored.
    /// </summary>
    readonly HashSet<(int, int, int)> meshedChunks = [];
    /// <summary>
    /// Per chunk column key, how many of its chunks are in meshedChunks. A column counts as loaded
    /// while it has an entry, and the entry is removed when the count would reach zero.
    /// </summary>
    readonly Dictionary<long, int> loadedColumns = [];

    /// <summary>Regions held whose mesh has to be re-cut, and whether urgently. Only a few are re-cut per
    /// tick, so a connect is not a hitch.</summary>
    readonly Dictionary<long, bool> dirtyRegions = [];

    /// <summary>When each region was last meshed. A re-cut that is not urgent waits until the mesh is
    /// <see cref="UnhurriedRecutWait"/> old.</summary>
    readonly Dictionary<long, long> lastMeshed = [];

    /// <summary>
    /// Regions whose atlas tile holds a bake made with the current textures, season and faces. Mesh
    /// bakes only those not in this set, and clearing it forces every region to bake again.
    /// </summary>
    readonly HashSet<long> bakedRegions = [];
    /// <summary>
    /// Regions whose tile last had baked normals uploaded. A later bake without normals has to
    /// overwrite them with flat ones.
    /// </summary>
    readonly HashSet<long> litTiles = [];

    /// <summary>
    /// Caches filled on the first request for a block code, failures included, so a code with no
    /// readable texture is not looked up twice.
    /// </summary>
    readonly Dictionary<string, (FarLook Look, ColorMap? Climate, ColorMap? Season)> looksByCode = new(StringComparer.Ordinal);
    readonly Dictionary<string, FarSurface> surfacesByCode = new(StringComparer.Ordinal);

    /// <summary>
    /// How side faces are shaded in bakes and wall swatches. Changed by the settings or by the
    /// Faces command, and both rebake.
    /// </summary>
    FarFaces faces = FarFaces.Vanilla;
    /// <summary>
    /// Season at the last bake. It is -1 until BakeInputs first records one, so FollowSettings does
    /// not compare seasons before any bake has happened.
    /// </summary>
    float bakedSeasonRel = -1f;

    /// <summary>
    /// int.MinValue means no region is watched. Resetting both makes SendWatchIfMoved send on its
    /// next tick, and meanwhile Ring puts every region in ring 0, so none counts as out of reach.
    /// </summary>
    int watchedRegionX = int.MinValue;
    int watchedRegionZ = int.MinValue;

    /// <summary>
    /// Stopwatch ticks spent in the five main-thread steps of Mesh: surfaces, covered, tile, bake
    /// inputs and swatches. They build up across calls and are cleared at the end of every recut
    /// tick.
    /// </summary>
    readonly long[] meshStepTicks = new long[5];

    /// <summary>
    /// Reads the switches, registers the channel and its three handlers, starts a one-second watch
    /// tick and a 100 ms recut tick, and subscribes to the chunk events. Stop undoes the
    /// subscriptions and the ticks.
    /// </summary>
    public FarTerrainClient(ICoreClientAPI capi, Func<nint> live)
    {
        ArgumentNullException.ThrowIfNull(capi);
        ArgumentNullException.ThrowIfNull(live);
        this.capi = capi;
        this.live = live;

        // An unset variable gives null, which is not "0", so streaming is on by default.
        streaming = Environment.GetEnvironmentVariable(StreamSwitch) != "0";
        FarMeshPool.Enabled = true;
        // For example, "40" clamps to 16, while "abc" or an unset variable fails to parse and
        // gives 0, meaning no override.
        radiusOverride = int.TryParse(Environment.GetEnvironmentVariable(RadiusSwitch), NumberStyles.Integer,
            CultureInfo.InvariantCulture, out var asked) ? Math.Clamp(asked, 1, RadiusMax) : 0;
        // With the default 2048 blocks and the provisional region size of 512, this is ceil(2048 /
        // 512) = 4 regions.
        radiusRegions = radiusOverride > 0 ? radiusOverride : RegionsFor(radiusBlocks);

        channel = capi.Network.RegisterChannel("vsrtxfar");
        foreach (var type in FarTerrainChannel.MessageTypes) { channel.RegisterMessageType(type); }
        channel
            .SetMessageHandler<FarTerrainHello>(OnHello)
            .SetMessageHandler<FarTerrainRegionPacket>(OnRegion)
            .SetMessageHandler<FarTerrainProbeReply>(OnProbeReply);

        // Every second, sends the player's region to the server if it has changed, then applies
        // the optional debug viewpoint.
        watchListener = capi.Event.RegisterGameTickListener(_ =>
        {
            SendWatchIfMoved();
            HoldViewpoint();
        }, 1000);

        // Both handlers drop everything outside dimension 0, so far regions staged in FarDimension
        // do not count themselves as loaded ground.
        RtxSeams.ChunkMeshes += OnChunkMeshes;
        RtxSeams.ChunkRemoved += OnChunkRemoved;

        // Recut tick. It also follows the settings and the atlas before looking at dirty regions.
        rebuildListener = capi.Event.RegisterGameTickListener(_ => RecutHoles(), 100);

        StartAutoProbe();
    }

    /// <summary>
    /// Schedules three probes at 45, 120 and 210 seconds, each logging the probe's status and the
    /// full description. A value of 0 probes only the player's column, with no comparison.
    /// </summary>
    void StartAutoProbe()
    {
        if (!int.TryParse(Environment.GetEnvironmentVariable(ProbeSwitch), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out var compareRadius) || compareRadius < 0)
        { return; }

        foreach (var seconds in new[] { 45, 120, 210 })
        {
            capi.Event.RegisterCallback(_ =>
            {
                var result = Probe(compareRadius);
                capi.Logger.Notification($"{LogPrefix}Far terrain auto probe: " + result.StatusMessage);
                capi.Logger.Notification(LogPrefix + Describe());
            }, seconds * 1000);
        }
    }

    public bool Available => available;

    public int RegionCount => regions.Count;

    /// <summary>
    /// Unsubscribes first, so no chunk event arrives while Forget is removing regions from the
    /// tracer and releasing their tiles.
    /// </summary>
    public void Stop()
    {
        RtxSeams.ChunkMeshes -= OnChunkMeshes;
        RtxSeams.ChunkRemoved -= OnChunkRemoved;
        capi.Event.UnregisterGameTickListener(watchListener);
        capi.Event.UnregisterGameTickListener(rebuildListener);
        Forget();
    }

    /// <summary>
    /// Only the first chunk that makes a column loaded (a count going from 0 to 1) marks regions.
    /// They are marked as not urgent, so a region meshed less than UnhurriedRecutWait ago waits
    /// before being cut again.
    /// </summary>
    void OnChunkMeshes(int originX, int originY, int originZ, int dimension, bool edge, ushort[] rainHeights,
        ReadOnlySpan<RtxChunkPart> parts)
    {
        // HashSet.Add returns false for a chunk already counted, so a remesh of the same chunk
        // does not raise the column count.
        if (dimension != 0 || !meshedChunks.Add(ChunkOf(originX, originY, originZ))) { return; }

        var column = ColumnOf(originX, originZ);
        loadedColumns.TryGetValue(column, out var count);
        loadedColumns[column] = count + 1;
        if (count == 0) { MarkDirtyAround(originX, originZ, false); }
    }

    /// <summary>
    /// Undoes OnChunkMeshes. The last chunk leaving a column marks nearby regions urgently, so they
    /// are re-cut without the wait and the gap in the far mesh is filled sooner.
    /// </summary>
    void OnChunkRemoved(int originX, int originY, int originZ, int dimension)
    {
        if (dimension != 0 || !meshedChunks.Remove(ChunkOf(originX, originY, originZ))) { return; }

        var column = ColumnOf(originX, originZ);
        if (!loadedColumns.TryGetValue(column, out var count)) { return; }

        // When the count is at one (or below), the column is removed outright rather than stored
        // at zero, because Covered treats any entry as loaded.
        if (count <= 1)
        {
            loadedColumns.Remove(column);
            MarkDirtyAround(originX, originZ, true);
            return;
        }
        loadedColumns[column] = count - 1;
    }

    /// <summary>
    /// Chunk coordinates for a block origin, taken with FarTerrainGrid.RegionOf at the chunk size.
    /// </summary>
    static (int, int, int) ChunkOf(int x, int y, int z) =>
        (FarTerrainGrid.RegionOf(x, ChunkSize), FarTerrainGrid.RegionOf(y, ChunkSize), FarTerrainGrid.RegionOf(z, ChunkSize));

    /// <summary>
    /// Key of the chunk column holding a block position, in the same key space Covered uses when it
    /// looks columns up.
    /// </summary>
    static long ColumnOf(int x, int z) =>
        FarTerrainGrid.Key(FarTerrainGrid.RegionOf(x, ChunkSize), FarTerrainGrid.RegionOf(z, ChunkSize));

    /// <summary>
    /// Marks every held region that a square reaching 128 blocks either way from the block
    /// overlaps. Because the square is far narrower than a region, it touches at most two regions
    /// on each axis.
    /// </summary>
    void MarkDirtyAround(int blockX, int blockZ, bool urgent)
    {
        // Reaches past the chunk itself into the margin around it, because Covered needs
        // HoleMargin columns loaded around a cell before cutting it.
        const int reach = 128;
        var firstX = FarTerrainGrid.RegionOf(blockX - reach, regionSize);
        var lastX = FarTerrainGrid.RegionOf(blockX + reach, regionSize);
        var firstZ = FarTerrainGrid.RegionOf(blockZ - reach, regionSize);
        var lastZ = FarTerrainGrid.RegionOf(blockZ + reach, regionSize);
        for (var z = firstZ; z <= lastZ; z++)
        {
            for (var x = firstX; x <= lastX; x++) { MarkDirty(x * regionSize, z * regionSize, urgent); }
        }
    }

    /// <summary>
    /// Regions not held are ignored. The urgent flag only ever rises: false then true gives true,
    /// and true then false stays true until the region is taken.
    /// </summary>
    void MarkDirty(int blockX, int blockZ, bool urgent)
    {
        var key = FarTerrainGrid.Key(FarTerrainGrid.RegionOf(blockX, regionSize), FarTerrainGrid.RegionOf(blockZ, regionSize));
        if (regions.ContainsKey(key)) { dirtyRegions[key] = urgent || dirtyRegions.GetValueOrDefault(key); }
    }

    /// <summary>
    /// Follows the atlas and settings, then picks at most MaxUrgentRecutsPerTick urgent and
    /// MaxUnhurriedRecutsPerTick settled dirty regions to mesh again. Regions beyond the radius are
    /// taken too, but only so they can be dropped from the queue.
    /// </summary>
    void RecutHoles()
    {
        var tickStart = Stopwatch.GetTimestamp();
        FollowAtlas();
        var atlasTicks = Stopwatch.GetTimestamp() - tickStart;

        // With nothing dirty or no tracer the queue is left as it is for a later tick, but the
        // step counters are still logged and cleared.
        if (dirtyRegions.Count == 0 || live() == 0)
        {
            LogSlowRecut(tickStart, atlasTicks, 0, 0);
            return;
        }

        var taken = new List<long>();
        var unhurried = 0;
        var urgent = 0;
        // A region meshed at or before this timestamp is old enough for an unhurried re-cut.
        var settled = tickStart - UnhurriedRecutWait;
        // Regions beyond the radius are always taken. Otherwise a region qualifies if it is
        // urgent, was never meshed, or was meshed at least two seconds ago. The per-kind counter
        // is compared before it is incremented, so exactly four unhurried (or eight urgent) are
        // taken, and the rest stay dirty.
        foreach (var (key, isUrgent) in dirtyRegions)
        {
            if (outOfReach.Contains(key) || Ring(key) > radiusRegions)
            {
                outOfReach.Add(key);
                taken.Add(key);
            }
            else if ((isUrgent || !lastMeshed.TryGetValue(key, out var meshedAt) || meshedAt <= settled)
                && (isUrgent ? urgent++ < MaxUrgentRecutsPerTick : unhurried++ < MaxUnhurriedRecutsPerTick))
            {
                taken.Add(key);
            }
        }

        // Includes out-of-reach regions dropped without meshing.
        mostRecutAtOnce = Math.Max(mostRecutAtOnce, taken.Count);

        long slowest = 0;
        foreach (var key in taken)
        {
            // Removed before meshing, so anything Mesh marks dirty again, such as a region whose
            // tile was evicted, stays queued for a later tick.
            dirtyRegions.Remove(key);
            // Keys that Forget has already discarded are no longer in regions and are simply
            // dropped here.
            if (!outOfReach.Contains(key) && regions.TryGetValue(key, out var columns))
            {
                var (x, z) = FarTerrainGrid.FromKey(key);
                holesRecut++;
                var meshStart = Stopwatch.GetTimestamp();
                Mesh(x, z, columns);
                slowest = Math.Max(slowest, Stopwatch.GetTimestamp() - meshStart);
            }
        }
        LogSlowRecut(tickStart, atlasTicks, taken.Count, slowest);
    }

    /// <summary>
    /// Logs only when a tick took 8 ms or more. The step counters also include regions that arrived
    /// and were meshed since the last tick.
    /// </summary>
    void LogSlowRecut(long tickStart, long atlasTicks, int meshed, long slowestMeshTicks)
    {
        var total = Stopwatch.GetElapsedTime(tickStart).TotalMilliseconds;
        var toMillis = 1000d / Stopwatch.Frequency;
        // The threshold is on the whole tick, atlas following included, not on any single region.
        if (total >= 8)
        {
            capi.Logger.Notification(string.Create(CultureInfo.InvariantCulture,
                $"{LogPrefix}Far terrain: the recut tick took {total:0.0} ms on the main thread: following the atlas {atlasTicks * toMillis:0.0}, {meshed} regions asked for, the slowest {slowestMeshTicks * toMillis:0.0}; over the tick: surfaces {meshStepTicks[0] * toMillis:0.0}, covered {meshStepTicks[1] * toMillis:0.0}, tile {meshStepTicks[2] * toMillis:0.0}, bake inputs {meshStepTicks[3] * toMillis:0.0}, swatches {meshStepTicks[4] * toMillis:0.0}"));
        }
        // Cleared on every tick, logged or not, so each report covers only the time since the
        // previous tick.
        Array.Clear(meshStepTicks);
    }

    /// <summary>
    /// Which cells of a region lie where the game's own chunks are loaded: a cell counts only when every
    /// chunk column within <see cref="HoleMargin"/> of its own is loaded, so the far mesh is cut away only
    /// well inside the loaded world.
    /// </summary>
    bool[] Covered(int regionX, int regionZ, int gridSize)
    {
        // Step is blocks per grid cell, and stride is cells per chunk. For example, with 512-block
        // regions and a step of 4, there are 16 chunks per side and 8 cells per chunk.
        var step = FarTerrainGrid.Step(regionSize, gridSize);
        var chunksPerSide = regionSize / ChunkSize;
        var stride = ChunkSize / step;
        // The window starts HoleMargin columns before the region on each axis. With 16 chunks per
        // side it is 16 + 8 = 24 columns wide.
        var covering = chunksPerSide + 2 * HoleMargin;
        var firstColumn = regionX * chunksPerSide - HoleMargin;
        var firstRow = regionZ * chunksPerSide - HoleMargin;

        // Looks each column up in the dictionary once, so the 9-by-9 tests below read a flat
        // array.
        var loaded = new bool[covering * covering];
        for (var row = 0; row < covering; row++)
        {
            for (var column = 0; column < covering; column++)
                { loaded[row * covering + column] = loadedColumns.ContainsKey(FarTerrainGrid.Key(firstColumn + column, firstRow + row)); }
        }

        // A chunk column of the region is covered only when all 81 columns from four before it to
        // four after it, on both axes, are loaded. The first column that is not loaded ends the
        // test early.
        var chunkCovered = new bool[chunksPerSide * chunksPerSide];
        for (var z = 0; z < chunksPerSide; z++)
        {
            for (var x = 0; x < chunksPerSide; x++)
            {
                var whole = true;
                for (var dz = 0; dz <= 2 * HoleMargin && whole; dz++)
                {
                    for (var dx = 0; dx <= 2 * HoleMargin && whole; dx++)
                        { whole = loaded[(z + dz) * covering + x + dx]; }
                }
                chunkCovered[z * chunksPerSide + x] = whole;
            }
        }

        // Each grid cell takes its chunk's flag. With a stride of 8, cell 17 falls in chunk 2.
        var result = new bool[gridSize * gridSize];
        for (var gz = 0; gz < gridSize; gz++)
        {
            var z = gz / stride;
            for (var gx = 0; gx < gridSize; gx++)
                { result[gz * gridSize + gx] = chunkCovered[z * chunksPerSide + gx / stride]; }
        }
        return result;
    }

    /// <summary>
    /// Removes every held region from the tracer when there is one, then drops the region data and
    /// releases their atlas tiles. Dirty keys that are left over are skipped later, because
    /// RecutHoles and Commit look them up in regions.
    /// </summary>
    void Forget()
    {
        var handle = live();
        if (handle != 0)
        {
            // Each region is removed at its block origin, so the origin must match the one Stage
            // used.
            foreach (var key in regions.Keys)
            {
                var (x, z) = FarTerrainGrid.FromKey(key);
                LiveNative.RemoveChunk(handle, x * regionSize, 0, z * regionSize, FarDimension);
            }
        }
        // lastMeshed and dirtyRegions are not cleared here. Their keys are harmless without region
        // data, because every use looks the region up first.
        regions.Clear();
        outOfReach.Clear();
        // Their atlas tiles go with them.
        foreach (var key in bakedRegions) { farAtlas?.Release(key); }
        bakedRegions.Clear();
    }

    /// <summary>
    /// Takes the server's parameters, recomputes the radius for the new region size unless it is
    /// overridden, then forgets everything held.
    /// </summary>
    void OnHello(FarTerrainHello hello)
    {
        available = hello.Available;
        reason = hello.Reason;
        samplerTag = hello.SamplerTag;
        regionSize = hello.RegionSize;
        gridSize = hello.GridSize;
        seaLevel = hello.SeaLevel;

        // An overridden radius is given in regions and does not depend on the region size.
        if (radiusOverride == 0) { radiusRegions = RegionsFor(radiusBlocks); }

        capi.Logger.Notification(available
            ? string.Create(CultureInfo.InvariantCulture, $"{LogPrefix}Far terrain available from the server: {samplerTag}, region {regionSize}, grid {gridSize}.")
            : $"{LogPrefix}Far terrain unavailable: {reason}");

        // A new connection means a server with nothing in it, whatever the last one had.
        Forget();
        // Forces the next watch tick to send the centre, since this server has not been told one
        // yet.
        watchedRegionX = int.MinValue;
        watchedRegionZ = int.MinValue;
    }

    /// <summary>
    /// Builds the seven fallback surfaces once. Granite is required: without its texel this returns
    /// false and is tried again on the next Mesh call. The other surfaces fall back to rock.
    /// </summary>
    bool Palette()
    {
        if (paletteReady) { return true; }

        // Granite is tried on its up face, then all, then north.
        if (!TryTexel("game:rock-granite", out var rock, Typical, "up", "all", "north")) { return false; }

        // Debug switch. Every material becomes untinted granite, and water is never looked up
        // here.
        if (Environment.GetEnvironmentVariable("VS_RTX_FAR_TERRAIN_BARE") == "1")
        {
            palette = [rock, rock, rock, rock, rock, rock, rock];
            paletteReady = true;
            capi.Logger.Notification($"{LogPrefix}Far terrain surfaces: bare rock everywhere, no tint.");
            return true;
        }

        // Grass is the medium soil's top texel carrying that block's tint template. If the soil
        // has no texel, grass is untinted rock.
        var grass = rock;
        if (TryTexel("game:soil-medium-normal", out var soil, Typical, "particletop", "specialSecondTexture"))
        {
            grass = soil;
            grass.TintTemplate = TintTemplate("game:soil-medium-normal");
        }

        // Sandstone sand first, then granite sand, then rock.
        var sand = TryTexel("game:sand-sandstone", out var found, Typical, "all")
            || TryTexel("game:sand-granite", out found, Typical, "all") ? found : rock;
        var snow = TryTexel("game:snowblock", out var snowTexel, Typical, "up", "all") ? snowTexel : rock;
        var gravel = TryTexel("game:gravel-granite", out var gravelTexel, Typical, "up", "all") ? gravelTexel : rock;
        // The order must match the FarMaterial values, because Materials stores those values as
        // palette indices. Both leaves fall back to the grass surface.
        palette = [grass, sand, rock, snow, gravel, Leaves("game:leaves-grown-oak", grass), Leaves("game:leaves-grown-pine", grass)];

        water = null;
        // Only the first water block with a texel is used, and the loop stops there.
        foreach (var code in WaterBlocks)
        {
            if (TryTexel(code, out var waterTexel, Typical, "up", "all", "north"))
            {
                var surface = waterTexel;
                // Set on a local copy before it is wrapped, so the texel found is not otherwise
                // changed.
                surface.RenderPass = 4;
                water = new FarWater(surface, seaLevel, SeaSurfaceY());
                break;
            }
        }

        // Marked ready even with no water found, so a missing sea is not searched for again on
        // every mesh.
        paletteReady = true;

        var sea = water is { } farWater
            ? $"page {farWater.Surface.AtlasPage} at level {farWater.SeaLevel}"
            : "NOT FOUND; oceans will be dry basins";
        capi.Logger.Notification(string.Create(CultureInfo.InvariantCulture,
            $"{LogPrefix}Far terrain surfaces: grass page {palette[0].AtlasPage} tint 0x{palette[0].TintTemplate:X4}, sand {palette[1].AtlasPage}, rock {palette[2].AtlasPage}, snow {palette[3].AtlasPage}, gravel {palette[4].AtlasPage}, canopy tint 0x{palette[5].TintTemplate:X4}, needles tint 0x{palette[6].TintTemplate:X4}, sea {sea}."));
        return true;
    }

    /// <summary>
    /// Places the sea surface 0.875 of the way up the block just below sea level. For example, sea
    /// level 110 gives 109.875.
    /// </summary>
    float SeaSurfaceY()
    {
        var surface = seaLevel - 1 + 0.875f;
        capi.Logger.Notification(string.Create(CultureInfo.InvariantCulture,
            $"{LogPrefix}Far terrain sea surface y {surface:F3}, from sea level {seaLevel}."));
        return surface;
    }

    /// <summary>
    /// Gives the season and climate map indices plus one, so that zero means none, packs them with
    /// the frostable flag into ColorMapData and keeps the low 16 bits. An unknown code, or a block
    /// with neither map, gets 0.
    /// </summary>
    int TintTemplate(string blockCode)
    {
        var block = capi.World.GetBlock(new AssetLocation(blockCode));
        if (block is null) { return 0; }

        // The index is shifted up by one so that index 0 is not read as no map.
        var season = block.SeasonColorMapResolved is { } seasonMap ? seasonMap.RectIndex + 1 : 0;
        var climate = block.ClimateColorMapResolved is { } climateMap ? climateMap.RectIndex + 1 : 0;
        if (season == 0 && climate == 0) { return 0; }

        // Only the low 16 bits are kept in the surface's template.
        return new ColorMapData(season, climate, 0, 0, block.Frostable).Value & 0xFFFF;
    }

    /// <summary>
    /// Per grid point (grid + 1 on each side, since both loops include grid), derives temperature
    /// and rainfall from the column's climate colour and height, and packs them into one int for
    /// the untiled mesh path.
    /// </summary>
    int[] TintPerPoint(FarRegionColumns columns)
    {
        var grid = columns.GridSize;
        var side = FarTerrainGrid.PointsPerSide(grid);
        var tints = new int[side * side];
        for (var z = 0; z <= grid; z++)
        {
            for (var x = 0; x <= grid; x++)
            {
                var index = columns.At(x, z);
                var climate = columns.ClimateColours[index];
                var height = columns.Heights[index];
                // Temperature comes from bits 16–23 of the climate colour, adjusted for height
                // above sea level; rainfall comes from bits 8–15, adjusted for height.
                var temperature = Climate.GetAdjustedTemperature(climate >> 16 & 255, height - seaLevel);
                var rainfall = Climate.GetRainFall(climate >> 8 & 255, height);
                // Temperature goes in bits 16–23 and rainfall in bits 24–31; the low 16 bits stay
                // zero.
                tints[z * side + x] = (temperature & 255) << 16 | (rainfall & 255) << 24;
            }
        }
        return tints;
    }

    /// <summary>Follows the settings and the game's block atlas: creates the far atlas once the server offers
    /// far terrain, and re-cuts every region whenever the atlas has to be followed again.</summary>
    void FollowAtlas()
    {
        // Settings are followed first, so a shape or faces change on this tick is already in
        // effect for the atlas steps below.
        FollowSettings();

        // Nothing is created or followed while the settings are unread or the shape is Off.
        if (followed is null || shape == FarTerrainShape.Off) { return; }

        if (farAtlas is null)
        {
            if (!available) { return; }

            // The atlas waits until the game's block atlas reports a page width greater than zero.
            var pageSize = capi.BlockTextureAtlas?.Size.Width;
            if (pageSize is not > 0) { return; }

            // One slot for each region in the (2r + 1) square plus 27 more. For example, r = 4
            // gives 81 + 27 = 108 slots.
            var regionsAcross = 2 * radiusRegions + 1;
            farAtlas = new FarAtlas(capi, regionsAcross * regionsAcross + 27);
        }

        // When Follow returns false the tick ends here. Otherwise the swatches are sent again, and
        // every held region is re-cut below.
        if (!farAtlas.Follow(live(), live, out var textures)) { return; }

        SendSwatches();

        // Re-keyed textures must be rebaked, or the atlas keeps tiles cut from the old textures.
        if (textures) { bakedRegions.Clear(); litTiles.Clear(); }

        // Marked urgent, so every region is re-cut at up to eight a tick, whatever the age of its
        // mesh.
        foreach (var key in regions.Keys) { dirtyRegions[key] = true; }
    }

    /// <summary>Texels per side of a region's tile: the full count for the regions around the player's,
    /// half of it for the rest.</summary>
    int TexelsFor(long key)
    {
        // Until a watch has been sent, no region counts as nearby, and every tile gets the reduced
        // size.
        var (x, z) = FarTerrainGrid.FromKey(key);
        // Nearby means within one ring of the watched region, the 3 by 3 square around it.
        var nearby = watchedRegionX != int.MinValue
            && Math.Max(Math.Abs(x - watchedRegionX), Math.Abs(z - watchedRegionZ)) <= 1;
        // A divisor of 1 gives the full texel count and 2 gives half, as computed by
        // FarTerrainTexture.TexelsPerSide.
        return FarTerrainTexture.TexelsPerSide(regionSize, nearby ? 1 : 2);
    }

    /// <summary>Reads the far terrain shape off the client's settings, or waits until they are readable, and
    /// bakes again when the season has moved.</summary>
    void FollowSettings()
    {
        // Once a bake has recorded a season, a move of more than 0.01 in SeasonRel rebakes every
        // region and records the new value; smaller drifts are ignored.
        if (bakedSeasonRel >= 0 && MathF.Abs(capi.Render.ShaderUniforms.SeasonRel - bakedSeasonRel) > 0.01f)
            { bakedSeasonRel = capi.Render.ShaderUniforms.SeasonRel; BakeAgain(); }

        // Looked up again on each call until it is found, because ??= only assigns while the field
        // is null.
        settingsSystem ??= capi.ModLoader.GetModSystem<SettingsModSystem>(true);
        var current = settingsSystem?.Current;
        if (current is null) { return; }

        // Follows the distance on its own, even when shape and faces are unchanged.
        if (followed?.FarTerrainDistance != current.FarTerrainDistance)
        { FollowDistance(current.FarTerrainDistance); }

        // With shape and faces unchanged, only the snapshot is replaced, and nothing is rebaked.
        if (followed is not null
            && followed.FarTerrainShape == current.FarTerrainShape
            && followed.FarTerrainFaces == current.FarTerrainFaces)
        { followed = current; return; }

        followed = current;

        // Read before the shape is overwritten, so the code below can tell a switch from Off apart
        // from a change between other shapes.
        var wasOff = shape == FarTerrainShape.Off;
        shape = current.FarTerrainShape;

        if (shape == FarTerrainShape.Off)
        {
            // Repeated on every setting save, so only the first time has anything to withdraw.
            if (!wasOff) { Hide(); }
            return;
        }

        // Coming back on needs the server to be told the centre again, or it streams nothing.
        if (wasOff) { watchedRegionX = int.MinValue; watchedRegionZ = int.MinValue; }

        // Maps the settings' faces to FarFaces. Any value not listed falls back to Vanilla.
        faces = current.FarTerrainFaces switch
        {
            FarTerrainFaces.Lit => FarFaces.Lit,
            FarTerrainFaces.Plain => FarFaces.Plain,
            _ => FarFaces.Vanilla,
        };

        // A new shape or face mode needs every tile and mesh rebuilt.
        BakeAgain();
    }

    /// <summary>The radius a setting value stands for, in whole regions, at least 1.</summary>
    int RegionsFor(int blocks) =>
        Math.Clamp((blocks + regionSize - 1) / Math.Max(regionSize, 1), 1, RadiusMax);

    /// <summary>Follows a move of the far-terrain distance slider, asking the server again when the radius in
    /// regions changes.</summary>
    void FollowDistance(int blocks)
    {
        // Stored even when overridden, so OnHello can recompute from it if the override is absent.
        radiusBlocks = blocks;
        var wanted = radiusOverride > 0 ? radiusOverride : RegionsFor(blocks);
        // RegionsFor rounds up. With 512-block regions, 2048 blocks gives 4, 2049 gives 5, and 0
        // is clamped to 1. An unchanged ring count changes nothing here.
        if (wanted == radiusRegions) { return; }

        radiusRegions = wanted;
        // Resetting the watch makes the next tick send the new radius and run FollowRadius against
        // it.
        watchedRegionX = int.MinValue;
        watchedRegionZ = int.MinValue;
        capi.Logger.Notification(string.Create(CultureInfo.InvariantCulture,
            $"{LogPrefix}Far terrain: out to {blocks} blocks, {radiusRegions} regions of {regionSize} each way from the player's."));
    }

    /// <summary>Withdraws the regions now beyond the radius and takes back those within it again.</summary>
    void FollowRadius()
    {
        // Withdraws regions that have moved beyond the radius and queues those that have come
        // back. The region data is kept either way, so a region coming back into range needs no
        // new packet.
        var handle = live();
        foreach (var key in regions.Keys)
        {
            var inReach = Ring(key) <= radiusRegions;
            // HashSet.Add is true only the first time, so a region already withdrawn is not
            // removed from the tracer again.
            if (!inReach && outOfReach.Add(key))
            {
                dirtyRegions.Remove(key);
                if (handle != 0)
                {
                    var (x, z) = FarTerrainGrid.FromKey(key);
                    LiveNative.RemoveChunk(handle, x * regionSize, 0, z * regionSize, FarDimension);
                }
            }
            else if (inReach && outOfReach.Remove(key))
            {
                // TryAdd keeps an urgent flag already queued for the region and adds a non-urgent
                // one otherwise.
                dirtyRegions.TryAdd(key, false);
            }
        }
    }

    void Hide()
    {
        // Clears everything pending but keeps the region data, so BakeAgain can queue every region
        // again when the shape comes back on.
        dirtyRegions.Clear();
        lastMeshed.Clear();
        outOfReach.Clear();

        var handle = live();
        if (handle != 0)
        {
            foreach (var key in regions.Keys)
            {
                var (x, z) = FarTerrainGrid.FromKey(key);
                LiveNative.RemoveChunk(handle, x * regionSize, 0, z * regionSize, FarDimension);
            }
        }

        // Asks for radius 0, which the log below reports as the server stopping its stream.
        // Nothing is sent without a connection or an offer.
        if (channel.Connected && available)
        { channel.SendPacket(new FarTerrainWatch { CentreX = 0, CentreZ = 0, RadiusRegions = 0 }); }

        // Reset so that a later switch back on sends the centre again.
        watchedRegionX = int.MinValue;
        watchedRegionZ = int.MinValue;
        capi.Logger.Notification($"{LogPrefix}Far terrain off: its regions are out of the tracer and the server has stopped streaming.");
    }

    void BakeAgain()
    {
        // Every region bakes on its next mesh, and each is queued without changing any urgent flag
        // already set.
        bakedRegions.Clear();
        foreach (var key in regions.Keys) { dirtyRegions.TryAdd(key, false); }
        SendSwatches();
    }

    void SendSwatches()
    {
        if (farAtlas is null) { return; }

        // Wall colours: the mean top colour of plain soil and of granite, each shaded per side for
        // the current face mode.
        var soil = LookFor("game:soil-medium-none").Look.Top;
        var rock = LookFor("game:rock-granite").Look.Top;
        // Slots 0–3 hold soil and 4–7 hold rock, one for each entry in FarWalls.Sides. Mesh reads
        // them back in that order for the walls.
        var swatches = new FarRgb[8];
        for (var side = 0; side < 4; side++)
        {
            var (dx, dz) = FarWalls.Sides[side];
            var shade = FarTerrainTexture.SideShade(faces, dx, dz);
            swatches[side] = soil * shade;
            swatches[4 + side] = rock * shade;
        }
        // Sent whenever the face mode, the season or the atlas changes.
        farAtlas.SetSwatches(live(), swatches);
    }

    FarTile? TileFor(long key, int texels)
    {
        // No tile until the atlas is ready. Such regions then take the untiled path in Mesh.
        var atlas = farAtlas;
        if (atlas is null || !atlas.Ready) { return null; }

        // A region whose tile has a different resolution from the one now wanted must bake again.
        if (atlas.TexelsOf(key) != texels) { bakedRegions.Remove(key); }

        var evicted = new List<long>();
        // Regions within the radius pass RegionRank to the atlas, and those beyond pass null.
        var tile = atlas.Tile(key, texels, Ring(key) <= radiusRegions ? new Func<long, double>(RegionRank) : null, evicted);
        // Regions whose tiles were taken back lose their bake and are queued urgently, so they get
        // a new tile soon.
        foreach (var lost in evicted)
        {
            bakedRegions.Remove(lost);
            dirtyRegions[lost] = true;
        }
        return tile;
    }

    int Ring(long key)
    {
        // Chebyshev distance in regions from the watched region. For example, watched (3, −2) and
        // region (5, 1) give max(2, 3) = 3.
        var (x, z) = FarTerrainGrid.FromKey(key);
        // Before any watch, every region is in ring 0.
        return watchedRegionX != int.MinValue
            ? Math.Max(Math.Abs(x - watchedRegionX), Math.Abs(z - watchedRegionZ))
            : 0;
    }

    double RegionRank(long key)
    {
        // Ranks by ring and by squared horizontal distance from the player to the region's centre.
        // Without a player entity the distance is 0.
        var (x, z) = FarTerrainGrid.FromKey(key);
        var position = capi.World.Player?.Entity?.Pos;
        if (position is null) { return FarSlots.RegionRank(Ring(key), 0); }

        // The centre is half a region in from the origin. With 512-block regions, region 1 is
        // centred at 768.
        var dx = (x + 0.5) * regionSize - position.X;
        var dz = (z + 0.5) * regionSize - position.Z;
        return FarSlots.RegionRank(Ring(key), dx * dx + dz * dz);
    }

    FarBakeInputs BakeInputs(FarRegionColumns columns, int regionX, int regionZ)
    {
        // One look for each code in the region's palette, in palette order, so the look indices in
        // the tint closure line up with the codes.
        var looks = columns.Palette.ConvertAll(code => LookFor(code));
        var grid = columns.GridSize;
        var side = FarTerrainGrid.PointsPerSide(grid);
        // The season is read on the main thread and captured, so the worker's bake uses the value
        // recorded in bakedSeasonRel.
        var seasonRel = capi.Render.ShaderUniforms.SeasonRel;
        var level = seaLevel;
        float sea = level;
        bakedSeasonRel = seasonRel;

        // Climate per point is computed on the first tint call, which comes from the bake on the
        // worker. The captured sea level copy is used there rather than the field.
        var pointClimate = new Lazy<(int[], int[])>(() => PointClimate(columns, side, level));
        var climates = looks.Select(look => Map(look.Climate)).ToArray();
        var seasons = looks.Select(look => Map(look.Season)).ToArray();
        // Leaves flags per palette entry. An empty code counts as not leaves.
        var leaves = columns.Palette
            .Select(code => code.Length > 0 && new AssetLocation(code).Path.StartsWith("leaves", StringComparison.Ordinal))
            .ToArray();
        // Converts a point index back to block coordinates. For example, with side = grid + 1 =
        // 129, point 260 is x = 2, z = 2, and with a step of 4 that is 8 blocks in from the origin
        // on each axis.
        var step = FarTerrainGrid.Step(regionSize, grid);
        var originX = regionX * regionSize;
        var originZ = regionZ * regionSize;

        var farLooks = looks.ConvertAll(look => look.Look);
        Func<int, int, FarRgb> tint = (look, point) =>
        {
            var x = point % side;
            var z = point / side;
            var blockX = originX + x * step;
            var blockZ = originZ + z * step;
            float height = columns.Heights[columns.At(x, z)];
            var (temperatures, rainfalls) = pointClimate.Value;
            // Leaves get a variant from 1 upward, chosen from a dither on the block position.
            // Every other look gets 0.
            var variant = leaves[look] ? 1 + (int)(FarTerrainGrid.Dither(blockX, blockZ, 10) * 7f) : 0;
            return FarTint.At(climates[look], seasons[look], leaves[look], temperatures[point], rainfalls[point],
                blockX, height, blockZ, seasonRel, sea, variant);
        };

        // The same soil and rock colours SendSwatches shades for the walls.
        var soil = LookFor("game:soil-medium-none").Look.Top;
        var rock = LookFor("game:rock-granite").Look.Top;
        return new FarBakeInputs(farLooks, tint, soil, rock, faces, shape == FarTerrainShape.Smooth);
    }

    static (int[], int[]) PointClimate(FarRegionColumns columns, int side, int seaLevel)
    {
        // Unpacked form of TintPerPoint. It is static, and sea level is passed in, so the worker
        // never reads instance fields.
        var grid = columns.GridSize;
        var temperatures = new int[side * side];
        var rainfalls = new int[side * side];
        for (var z = 0; z <= grid; z++)
        {
            for (var x = 0; x <= grid; x++)
            {
                var index = columns.At(x, z);
                var climate = columns.ClimateColours[index];
                var height = columns.Heights[index];
                // Temperature comes from bits 16–23 and rainfall from bits 8–15, in the same way
                // as TintPerPoint.
                temperatures[z * side + x] = Climate.GetAdjustedTemperature(climate >> 16 & 255, height - seaLevel);
                rainfalls[z * side + x] = Climate.GetRainFall(climate >> 8 & 255, height);
            }
        }
        return (temperatures, rainfalls);
    }

    /// <summary>
    /// The mean opaque colour of a block's texture, whether the game tints it, whether it is soil, and a few
    /// samples of its pixels; with the climate and season maps that tint it. A block without a readable
    /// texture gets a plain green.
    /// </summary>
    (FarLook Look, ColorMap? Climate, ColorMap? Season) LookFor(string code)
    {
        // Cached, the green fallback included, so each code is looked up in the game once.
        if (looksByCode.TryGetValue(code, out var known)) { return known; }

        (FarLook Look, ColorMap? Climate, ColorMap? Season) look =
            (new FarLook(new FarRgb(0.2f, 0.25f, 0.12f), false, false, null), null, null);

        // An empty code, an unknown code or a block without textures keeps the dark green
        // fallback.
        var block = code.Length == 0 ? null : capi.World.GetBlock(new AssetLocation(code));
        if (block?.Textures is { Count: > 0 } textures)
        {
            var path = block.Code.Path;
            // Soil counts only when the path starts with "soil-" and does not end with "-none".
            var soil = path.StartsWith("soil-", StringComparison.Ordinal) && !path.EndsWith("-none", StringComparison.Ordinal);
            // Leaves prefer their leaf faces, and normal soil prefers its grass top texture. Other
            // soils try the secondary texture first, and everything else tries its upward faces.
            var preferred = path.StartsWith("leaves", StringComparison.Ordinal)
                ? new[] { "largeleaves", "smallleaves", "all" }
                : soil
                    ? path.EndsWith("-normal", StringComparison.Ordinal)
                        ? new[] { "particletop", "specialSecondTexture" }
                        : new[] { "specialSecondTexture", "particletop" }
                    : new[] { "up", "top", "all", "north" };

            CompositeTexture? chosen = null;
            foreach (var name in preferred)
            {
                if (textures.TryGetValue(name, out var texture) && texture.Baked is not null) { chosen = texture; break; }
            }
            // Unlike TryTexel, this always falls back to any baked face.
            chosen ??= textures.Values.FirstOrDefault(texture => texture.Baked is not null);

            // The texture must read from the assets and contain at least one fully opaque pixel.
            // Otherwise the green fallback stays.
            if (chosen?.Baked is { } baked && ReadTexture(baked.BakedName) is { } image && MeanOpaque(image) is { } mean)
            {
                var climate = block.ClimateColorMapResolved;
                var season = block.SeasonColorMapResolved;
                look = (new FarLook(mean, climate is not null || season is not null, soil, SamplesOf(image)), climate, season);
            }
        }

        // Stored under the code that was asked for, whatever texture was finally used.
        looksByCode[code] = look;
        return look;
    }

    static FarRgb[] SamplesOf(RgbaImage image)
    {
        // Byte offsets of pixels whose alpha is exactly 255. Partly transparent pixels are
        // skipped.
        var opaque = new List<int>();
        for (var at = 0; at < image.Width * image.Height * 4; at += 4)
        {
            if (image.Pixels[at + 3] == 255) { opaque.Add(at); }
        }

        // Up to 16 samples spread evenly through the opaque pixels. For example, with 100 opaque
        // pixels, sample 0 takes pixel 3 and sample 15 takes pixel 96. With no opaque pixel the
        // array is empty.
        var count = Math.Min(16, opaque.Count);
        var samples = new FarRgb[count];
        for (var i = 0; i < count; i++)
        {
            var at = opaque[(int)((i + 0.5f) * opaque.Count / count)];
            samples[i] = new FarRgb(FarRgb.FromSrgb(image.Pixels[at]), FarRgb.FromSrgb(image.Pixels[at + 1]), FarRgb.FromSrgb(image.Pixels[at + 2]));
        }
        return samples;
    }

    static FarColourMap? Map(ColorMap? map)
    {
        var pixels = map?.Pixels;
        // Null when the map has no pixels or no width. The map is non-null whenever its pixel
        // array is.
        if (pixels is not { Length: > 0 } || map!.OuterSize.Width <= 0) { return null; }
        return new FarColourMap(pixels, map.OuterSize.Width, map.OuterSize.Height, map.Padding);
    }

    static FarRgb? MeanOpaque(RgbaImage image)
    {
        // Averages only pixels with alpha exactly 255, after converting each channel with
        // FarRgb.FromSrgb. Returns null when no pixel is fully opaque.
        double red = 0, green = 0, blue = 0;
        var count = 0;
        var pixels = image.Pixels;
        for (var at = 0; at < image.Width * image.Height * 4; at += 4)
        {
            if (pixels[at + 3] == 255)
            {
                red += FarRgb.FromSrgb(pixels[at]);
                green += FarRgb.FromSrgb(pixels[at + 1]);
                blue += FarRgb.FromSrgb(pixels[at + 2]);
                count++;
            }
        }
        // Sums are kept in double so that large textures do not lose precision before the
        // division.
        return count == 0 ? null : new FarRgb((float)(red / count), (float)(green / count), (float)(blue / count));
    }

    static byte[] VanillaCells(FarRegionColumns columns, int regionX, int regionZ, int regionSize)
    {
        // Picks a palette index for each cell of a region that carries surface codes: its canopy
        // block where a dither falls under the canopy cover, its ground block otherwise.
        var grid = columns.GridSize;
        var cells = new byte[grid * grid];
        for (var z = 0; z < grid; z++)
        {
            var worldZ = FarTerrainGrid.SampleWorld(regionZ, regionSize, grid, z);
            for (var x = 0; x < grid; x++)
            {
                var index = columns.At(x, z);
                var worldX = FarTerrainGrid.SampleWorld(regionX, regionSize, grid, x);
                // A canopy index of 0 means no canopy, so such a cell is always ground.
                var canopy = columns.Canopy[index];
                // Cover is unquantised before the comparison, and the dither is taken at world
                // sample coordinates, so neighbouring regions agree at their shared border.
                var wooded = canopy != 0
                    && FarTerrainGrid.Dither(worldX, worldZ, 2) < FarTerrainGrid.Unquantise(columns.CanopyCover[index]);
                cells[z * grid + x] = wooded ? canopy : columns.Ground[index];
            }
        }
        return cells;
    }

    FarSurface SurfaceFor(string code)
    {
        if (surfacesByCode.TryGetValue(code, out var known)) { return known; }

        // Resolves a block code to a single atlas texel, cached by code. Empty codes take the
        // grass surface, leaves use Leaves, soils use their top texture, and anything else falls
        // back to rock.
        var grass = palette[0];
        // An empty code is mapped to air only so that the AssetLocation has something to parse;
        // the branch below gives it grass.
        var path = new AssetLocation(code.Length == 0 ? "game:air" : code).Path;
        FarSurface surface;
        if (code.Length == 0)
        {
            surface = grass;
        }
        else if (path.StartsWith("leaves", StringComparison.Ordinal))
        {
            surface = Leaves(code, grass);
        }
        else if (path.StartsWith("soil-", StringComparison.Ordinal) && !path.EndsWith("-none", StringComparison.Ordinal))
        {
            // The same face order LookFor uses for soil, so the texel and the mean colour come
            // from the same texture.
            var preferred = path.EndsWith("-normal", StringComparison.Ordinal)
                ? new[] { "particletop", "specialSecondTexture" }
                : new[] { "specialSecondTexture", "particletop" };
            surface = grass;
            if (TryTexel(code, out var soil, Typical, preferred))
            {
                surface = soil;
                surface.TintTemplate = TintTemplate(code);
            }
        }
        else
        {
            // Other blocks may use any face, through AnyFace, before falling back to the rock
            // surface.
            surface = palette[2];
            if (TryTexel(code, out var found, Typical, "up", "top", "all", "north", AnyFace))
            {
                surface = found;
                surface.TintTemplate = TintTemplate(code);
            }
        }

        surfacesByCode[code] = surface;
        return surface;
    }

    byte[] Materials(FarRegionColumns columns)
    {
        // Chooses a FarMaterial for each cell from column climate and slope, for regions that
        // carry no surface codes. The byte values index the fallback palette.
        var grid = columns.GridSize;
        var materials = new byte[grid * grid];
        // Slope per cell, from FarTerrainMesh.Gradients at this region size, read through
        // FarTerrainGrid.Index.
        var gradients = FarTerrainMesh.Gradients(columns, regionSize);
        for (var z = 0; z < grid; z++)
        {
            for (var x = 0; x < grid; x++)
            {
                var column = columns.Get(columns.At(x, z));
                materials[z * grid + x] = (byte)Choose(in column, gradients[FarTerrainGrid.Index(grid, x, z)]);
            }
        }
        return materials;
    }

    FarMaterial Choose(in FarColumn column, float gradient)
    {
        // The order of the tests matters. For example, a column at sea level + 1 with forest 0.6
        // is wooded but too low for a canopy, skips the bare-ground tests, and is not above sea
        // level + 2, so it ends as Sand.
        if (column.Height < seaLevel) { return column.Rainfall < 0.4f ? FarMaterial.Sand : FarMaterial.Gravel; }

        // At forest density above 0.35, the rock, snow and dry-sand tests below are skipped.
        var wooded = column.ForestDensity > 0.35f;
        // Dense forest above sea level + 1 gets needles when it is cold and broad canopy
        // otherwise.
        if (column.ForestDensity > 0.5f && column.Height > seaLevel + 1)
        { return column.Temperature < 0.35f ? FarMaterial.Needles : FarMaterial.Canopy; }

        // Steep open ground shows rock. For example, a bare column with gradient 1.5 is Rock
        // whatever its climate.
        if (!wooded && gradient > 1.4f) { return FarMaterial.Rock; }
        if (!wooded && column.Temperature < 0.2f && column.Height > seaLevel + 70) { return FarMaterial.Snow; }
        if (!wooded && column.Rainfall < 0.15f) { return FarMaterial.Sand; }

        // Low ground within two blocks of sea level is beach sand.
        return column.Height > seaLevel + 2 ? FarMaterial.Grass : FarMaterial.Sand;
    }

    FarSurface Leaves(string blockCode, FarSurface fallback)
    {
        // Picks a darker texel than other blocks do, at the lower quartile of lightness, and falls
        // back to the given surface when no face has one.
        if (!TryTexel(blockCode, out var found, Shaded, "largeleaves", "smallleaves", "all", AnyFace)) { return fallback; }

        var surface = found;
        surface.TintTemplate = TintTemplate(blockCode);
        return surface;
    }

    bool TryTexel(string blockCode, out FarSurface surface, float percentile, params string[] preferred)
    {
        // Preferred faces are tried in order. AnyFace widens the search to any baked face only
        // when it is in the list.
        surface = default;
        var textures = capi.World.GetBlock(new AssetLocation(blockCode))?.Textures;
        if (textures is not { Count: > 0 }) { return false; }

        CompositeTexture? chosen = null;
        foreach (var name in preferred)
        {
            if (textures.TryGetValue(name, out var texture) && texture.Baked is not null) { chosen = texture; break; }
        }
        // Without AnyFace, a block whose named faces are all missing fails.
        if (chosen?.Baked is null && Array.IndexOf(preferred, AnyFace) >= 0)
        {
            foreach (var texture in textures.Values)
            {
                if (texture.Baked is not null) { chosen = texture; break; }
            }
        }
        // A texture baked under the name "unknown" is treated as having no texel.
        if (chosen?.Baked is not { } baked || baked.BakedName?.Path == "unknown") { return false; }

        var positions = capi.BlockTextureAtlas.Positions;
        var subId = baked.TextureSubId;
        // The texture's sub-id must index a known atlas position.
        if (subId < 0 || subId >= positions.Length || positions[subId] is not { } position) { return false; }

        // Default UV is the centre of the texture's atlas rectangle, used when the PNG cannot be
        // read or FarTexel.Pick finds no texel.
        var u = (position.x1 + position.x2) * 0.5f;
        var v = (position.y1 + position.y2) * 0.5f;
        var where = "the middle";
        // Maps the picked pixel into the atlas rectangle, so the surface samples that texel rather
        // than the centre.
        if (ReadTexture(baked.BakedName) is { } image && FarTexel.Pick(image, percentile) is { } picked)
        {
            (u, v) = FarTexel.Uv(position.x1, position.y1, position.x2, position.y2, image.Width, image.Height, picked.Item1, picked.Item2);
            where = string.Create(CultureInfo.InvariantCulture, $"pixel {picked.Item1},{picked.Item2} of {image.Width}x{image.Height}");
        }

        capi.Logger.Notification(string.Create(CultureInfo.InvariantCulture,
            $"{LogPrefix}Far terrain texel for {blockCode}: {baked.BakedName}, {where}."));
        // Only the atlas page and UV are set. The remaining fields start at zero, and callers set
        // the tint template afterwards.
        surface = new FarSurface(position.atlasNumber, u, v, 0, 0, 0);
        return true;
    }

    /// <summary>Reads a block texture's PNG from the assets, or null when it cannot be read.</summary>
    RgbaImage? ReadTexture(AssetLocation? baked)
    {
        // A baked name with overlays or a rotation is not one file.
        if (baked is null || baked.Path.Contains('+', StringComparison.Ordinal)
            || baked.Path.Contains('@', StringComparison.Ordinal))
        { return null; }

        // For example, domain "game" and path "block/stone/granite" becomes
        // textures/block/stone/granite.png in the game domain.
        var name = new AssetLocation(baked.Domain,
            $"textures/{baked.Path}{(baked.Path.EndsWith(".png", StringComparison.Ordinal) ? "" : ".png")}");
        // A missing asset, or one with no bytes, gives null.
        var file = capi.Assets.TryGet(name, true)?.Data;
        if (file is not { Length: > 0 }) { return null; }

        // Only these exception types are caught. Any other failure in the reader propagates to the
        // caller.
        try
        { using var stream = new MemoryStream(file); return PngReader.Read(stream); }
        catch (Exception thrown) when (thrown is InvalidDataException or EndOfStreamException or NotSupportedException or ArgumentException)
        // A texture that will not read has no colour; that is not a failure of the region.
        { return null; }
    }

    void OnRegion(FarTerrainRegionPacket packet)
    {
        // The sequence number is taken before decoding, so the order of the packets, not the order
        // in which decoding finishes, decides which one wins.
        var key = FarTerrainGrid.Key(packet.RegionX, packet.RegionZ);
        var sequence = ++regionSequence;
        regionLatest[key] = sequence;

        var regionX = packet.RegionX;
        var regionZ = packet.RegionZ;
        var body = packet.Body;
        // Decodes on a worker, then hands the result back through the main-thread queue, where all
        // region state is changed.
        Task.Run(() =>
        {
            var started = Stopwatch.GetTimestamp();
            var columns = FarTerrainCache.Decode(body);
            var decodeMs = Stopwatch.GetElapsedTime(started).TotalMilliseconds;
            capi.Event.EnqueueMainThreadTask(
                () => RegionArrived(regionX, regionZ, key, sequence, body.Length, columns, decodeMs),
                "vsrtx-far-region");
        });
    }

    void RegionArrived(int regionX, int regionZ, long key, long sequence, int bytes, FarRegionColumns? columns, double decodeMs)
    {
        // A later packet for the same region has overtaken this one.
        if (regionLatest.GetValueOrDefault(key) != sequence) { return; }
        // The entry is removed once used, so regionLatest holds only regions with a decode in
        // flight.
        regionLatest.Remove(key);

        // An unreadable packet leaves any earlier data for the region as it was.
        if (columns is null)
        {
            capi.Logger.Warning(string.Create(CultureInfo.InvariantCulture,
                $"{LogPrefix}Far terrain: region {regionX},{regionZ} arrived unreadable ({bytes} bytes)."));
            return;
        }

        var started = Stopwatch.GetTimestamp();
        // Snapshot of the step counters, so the log below shows only this region's share.
        var stepsBefore = (long[])meshStepTicks.Clone();
        // Replaces any earlier data for the region.
        regions[key] = columns;
        packetsReceived++;
        bytesReceived += bytes;
        // Meshes at once instead of going through the dirty queue, so a newly arrived region is
        // not held back by the per-tick caps.
        Mesh(regionX, regionZ, columns);

        var meshMs = Stopwatch.GetElapsedTime(started).TotalMilliseconds;
        // Logged only when meshing took more than 8 ms on the main thread.
        if (meshMs > 8)
        {
            var perTick = 1000d / Stopwatch.Frequency;
            double Step(int n) => (meshStepTicks[n] - stepsBefore[n]) * perTick;

            capi.Logger.Notification(string.Create(CultureInfo.InvariantCulture,
                $"{LogPrefix}Far terrain: region {regionX},{regionZ} arrived: decoded in {decodeMs:0.0} ms on a worker, {meshMs:0.0} ms on the main thread to mesh: surfaces {Step(0):0.0}, covered {Step(1):0.0}, tile {Step(2):0.0}, bake inputs {Step(3):0.0}, swatches {Step(4):0.0}"));
        }
    }

    void Mesh(int regionX, int regionZ, FarRegionColumns columns)
    {
        // Nothing is meshed while far terrain is off, without a tracer, or before the fallback
        // palette exists. The region stays held for a later re-cut.
        if (shape == FarTerrainShape.Off || live() == 0 || !Palette()) { return; }

        var started = Stopwatch.GetTimestamp();
        // Regions without surface codes use the seven fallback surfaces.
        var surfaces = columns.HasSurfaces ? columns.Palette.ConvertAll(code => SurfaceFor(code)).ToArray() : palette;
        var sea = water;
        var size = regionSize;
        meshStepTicks[0] += Stopwatch.GetTimestamp() - started;

        started = Stopwatch.GetTimestamp();
        // Recorded when the mesh starts, not when it commits, so the two-second wait counts from
        // the start of the mesh.
        lastMeshed[FarTerrainGrid.Key(regionX, regionZ)] = Stopwatch.GetTimestamp();
        // The covered mask is taken now, on the main thread, because loadedColumns is only changed
        // there.
        var covered = Covered(regionX, regionZ, columns.GridSize);
        meshStepTicks[1] += Stopwatch.GetTimestamp() - started;

        started = Stopwatch.GetTimestamp();
        var key = FarTerrainGrid.Key(regionX, regionZ);
        var texels = TexelsFor(key);
        // Only regions that carry surface codes get an atlas tile; the others take the per-point
        // tint path below.
        FarTile? tile = columns.HasSurfaces ? TileFor(key, texels) : null;
        meshStepTicks[2] += Stopwatch.GetTimestamp() - started;

        started = Stopwatch.GetTimestamp();
        // Bake inputs are built only when the tile holds no bake of the current textures, season
        // and faces.
        var bakeInputs = tile.HasValue && !bakedRegions.Contains(key) ? BakeInputs(columns, regionX, regionZ) : null;
        meshStepTicks[3] += Stopwatch.GetTimestamp() - started;

        started = Stopwatch.GetTimestamp();
        FarWalls? walls = null;
        // Walls are built only for the Blocks shape, and only when there is a tile. Swatch slots
        // 0–3 are soil and 4–7 are rock, in the order SendSwatches wrote them.
        if (tile is { } wallsTile && shape == FarTerrainShape.Blocks && farAtlas is { } atlas)
        {
            walls = new FarWalls(
                [.. Enumerable.Range(0, 4).Select(side => atlas.Swatch(wallsTile, side))],
                [.. Enumerable.Range(4, 4).Select(side => atlas.Swatch(wallsTile, side))],
                columns.Palette.ConvertAll(code => LookFor(code).Look.Soil));
        }
        meshStepTicks[4] += Stopwatch.GetTimestamp() - started;

        // From here on the work runs on a worker. It builds the mesh, stages it with the tracer,
        // and queues the atlas upload and the commit back on the main thread.
        Task.Run(() =>
        {
            try
            {
                // The bake runs at size / texels blocks a texel. For example, 256 texels over a
                // 512-block region is 2 blocks a texel.
                var meshStarted = capi.ElapsedMilliseconds;
                byte[]? baked = null;
                byte[]? bakedNormals = null;
                IReadOnlyList<FarRegionMesh> meshes;
                if (tile is { } farTile)
                {
                    if (bakeInputs is not null)
                    {
                        var bakeStarted = capi.ElapsedMilliseconds;
                        (baked, bakedNormals) = FarTerrainTexture.BakeTile(columns, regionX, regionZ, size, bakeInputs, size / texels);
                        Interlocked.Add(ref totalBakeMillis, capi.ElapsedMilliseconds - bakeStarted);
                        Interlocked.Increment(ref regionsBaked);
                    }

                    // Crown sites are found only for full-resolution tiles, which have one texel
                    // for each block.
                    var crowns = texels == size ? FarTerrainTexture.CrownSites(columns, regionX, regionZ, size, covered) : null;
                    // Voxel meshes use a step of 4 for full-resolution tiles and 8 otherwise. The
                    // smooth shape uses the regular builder with the tile and no per-cell tints.
                    meshes = walls is not null
                        ? FarTerrainMesh.BuildVoxels(columns, size, texels == size ? 4 : 8, covered, farTile, walls, sea, crowns, FarTerrainMesh.DefaultSkirtDepth)
                        : FarTerrainMesh.Build(columns, size, surfaces, default, covered, default, sea, FarTerrainMesh.DefaultSkirtDepth, farTile, crowns);
                    if (crowns is not null) { Interlocked.Add(ref crownsBuilt, crowns.Count); }
                }
                else
                {
                    // Untiled regions get per-cell palette indices, from surface codes or from the
                    // climate rules, and per-point climate tints.
                    var cells = columns.HasSurfaces ? VanillaCells(columns, regionX, regionZ, size) : Materials(columns);
                    var tints = TintPerPoint(columns);
                    meshes = FarTerrainMesh.Build(columns, size, surfaces, cells, covered, tints, sea, FarTerrainMesh.DefaultSkirtDepth, null, null);
                }

                var millis = (int)(capi.ElapsedMilliseconds - meshStarted);
                // Staged on the worker. The handle it was staged to comes back with the ticket, so
                // Commit can tell whether the tracer is still the same one.
                var (stagedTo, ticket) = Stage(regionX, regionZ, meshes);
                foreach (var mesh in meshes) { mesh.Release(); }

                // The atlas upload and the commit both run on the main thread, where farAtlas and
                // the region state are owned.
                capi.Event.EnqueueMainThreadTask(() =>
                {
                    var at = Stopwatch.GetTimestamp();
                    // Tile bytes are uploaded only when this mesh baked, and only while the atlas
                    // still exists.
                    if (baked is not null && farAtlas is not null)
                    {
                        farAtlas.Upload(live(), key, baked);
                        // A lit bake brings normals and marks the tile lit. A bake without normals
                        // over a tile that was lit gets flat normals in their place.
                        if (bakedNormals is not null)
                        {
                            farAtlas.UploadNormals(live(), key, bakedNormals);
                            litTiles.Add(key);
                        }
                        else if (litTiles.Remove(key))
                        {
                            farAtlas.UploadNormals(live(), key, FlatNormals(baked.Length));
                        }
                        // Marked baked only after the upload, so a mesh that fails before this
                        // point leaves the region to bake again.
                        bakedRegions.Add(key);
                    }

                    var atlasMillis = Stopwatch.GetElapsedTime(at).TotalMilliseconds;
                    // The commit follows the upload, so the committed mesh samples the new tile.
                    Commit(regionX, regionZ, meshes, stagedTo, ticket, millis);
                    var totalMillis = Stopwatch.GetElapsedTime(at).TotalMilliseconds;
                    if (totalMillis > 8)
                    {
                        capi.Logger.Notification(string.Create(CultureInfo.InvariantCulture,
                            $"{LogPrefix}Far terrain: region {regionX},{regionZ} took {totalMillis:0.0} ms on the main thread ({atlasMillis:0.0} its atlas tile, the rest its commit)"));
                    }
                }, "vsrtx-far-mesh");
            }
            catch (Exception failed) when (failed is ArgumentException or IndexOutOfRangeException or InvalidOperationException)
            {
                capi.Logger.Error(string.Create(CultureInfo.InvariantCulture,
                    $"{LogPrefix}Far terrain: region {regionX},{regionZ} could not be meshed: {failed}"));
            }
        });
    }

    unsafe (nint, long) Stage(int regionX, int regionZ, IReadOnlyList<FarRegionMesh> meshes)
    {
        // No meshes means nothing to stage, and Commit then removes the region from the tracer.
        if (meshes.Count == 0) { return (0, 0); }

        // Every pinned array is recorded so the finally block can free it.
        var pins = new List<GCHandle>();

        T* Pin<T>(T[] array) where T : unmanaged
        {
            // Empty arrays are passed as null pointers.
            if (array.Length == 0) { return null; }
            var pinned = GCHandle.Alloc(array, GCHandleType.Pinned);
            pins.Add(pinned);
            return (T*)pinned.AddrOfPinnedObject();
        }

        var natives = new LiveNative.Mesh[meshes.Count];
        // The handle and every native call are read under LiveLink.NativeGate's read lock, which
        // is released along with the pins in the finally block.
        LiveLink.NativeGate.EnterReadLock();
        try
        {
            var handle = live();
            // No tracer means nothing is staged; the (0, 0) result makes Commit treat the region
            // as having no ticket.
            if (handle == 0) { return (0, 0); }

            for (var i = 0; i < meshes.Count; i++)
            {
                var mesh = meshes[i];
                natives[i] = new LiveNative.Mesh
                {
                    RenderPass = mesh.RenderPass,
                    Lod = 1,
                    AtlasPage = mesh.AtlasPage,
                    VertexCount = mesh.VertexCount,
                    IndexCount = mesh.IndexCount,
                    Xyz = Pin(mesh.Xyz),
                    Uv = Pin(mesh.Uv),
                    Flags = Pin(mesh.Flags),
                    CustomInts = Pin(mesh.CustomInts),
                    CustomIntCount = mesh.CustomIntCount,
                    CustomShorts = null,
                    CustomShortCount = 0,
                    Indices = Pin(mesh.Indices),
                };
            }

            // The region is staged at its block origin in FarDimension, the same origin Forget,
            // Hide and Commit use when they remove it.
            fixed (LiveNative.Mesh* staged = natives)
            {
                // The mode passed is 1 for the Blocks shape and 2 for any other shape.
                LiveNative.SetFarRegion(handle, regionSize, shape == FarTerrainShape.Blocks ? 1 : 2);
                var ticket = LiveNative.StageRegion(handle, regionX * regionSize, 0, regionZ * regionSize, FarDimension, 0, staged, natives.Length, 0);
                // A non-positive ticket from the tracer is reported as 0.
                return (handle, ticket > 0 ? ticket : 0);
            }
        }
        finally
        {
            LiveLink.NativeGate.ExitReadLock();
            // The pins are freed only after the native calls have returned.
            foreach (var pinned in pins) { pinned.Free(); }
        }
    }

    void Commit(int regionX, int regionZ, IReadOnlyList<FarRegionMesh> meshes, nint stagedTo, long ticket, int millis)
    {
        var handle = live();
        // When far terrain is off, the region is out of reach, or there is no tracer, a ticket
        // staged on this same tracer is dropped rather than committed.
        if (handle == 0 || shape == FarTerrainShape.Off || outOfReach.Contains(FarTerrainGrid.Key(regionX, regionZ)))
        {
            // A ticket is dropped only on the tracer that issued it.
            if (ticket > 0 && handle != 0 && handle == stagedTo) { LiveNative.DropRegion(handle, ticket); }
            return;
        }

        // An empty mesh removes whatever the region showed before.
        if (meshes.Count == 0)
        {
            LiveNative.RemoveChunk(handle, regionX * regionSize, 0, regionZ * regionSize, FarDimension);
            return;
        }

        // A ticket from a different handle, or no ticket at all, cannot be committed here.
        if (ticket <= 0 || handle != stagedTo)
        {
            // Staged against a tracer that has gone since: mesh it again.
            var key = FarTerrainGrid.Key(regionX, regionZ);
            // GetValueOrDefault keeps an urgent flag already queued and adds a non-urgent one
            // otherwise.
            if (regions.ContainsKey(key)) { dirtyRegions[key] = dirtyRegions.GetValueOrDefault(key); }
            return;
        }

        // Only committed regions count toward the mesh statistics.
        LiveNative.CommitRegion(handle, ticket);

        long triangles = 0;
        long vertices = 0;
        foreach (var mesh in meshes)
        {
            triangles += mesh.TriangleCount;
            vertices += mesh.VertexCount;
        }
        regionsMeshed++;
        trianglesMeshed += triangles;
        verticesMeshed += vertices;
        lastMeshMillis = millis;
        totalMeshMillis += millis;
    }

    void HoldViewpoint()
    {
        // An unset variable splits into one empty field and returns at once.
        var view = (Environment.GetEnvironmentVariable("VS_RTX_FAR_TERRAIN_VIEW") ?? "").Split(',');
        // The view is held only during the first 240 seconds of the client's elapsed time.
        if (view.Length == 0 || view[0].Length == 0 || capi.ElapsedMilliseconds > 240_000) { return; }

        // Sets the pitch every second, and the yaw from the second field in degrees. For example,
        // "1,90" gives a yaw of π/2.
        capi.Input.MousePitch = MathF.PI;
        if (view.Length > 1 && float.TryParse(view[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var yaw))
        { capi.Input.MouseYaw = yaw * MathF.PI / 180f; }
    }

    void SendWatchIfMoved()
    {
        // Nothing is sent while far terrain is off, while streaming is switched off, before the
        // server offers it, while disconnected, or before the player has an entity.
        if (shape == FarTerrainShape.Off || !streaming || !available || !channel.Connected
            || capi.World.Player?.Entity is null)
        { return; }

        // The cast truncates toward zero, so x = −0.7 becomes 0.
        var x = (int)capi.World.Player.Entity.Pos.X;
        var z = (int)capi.World.Player.Entity.Pos.Z;
        var regionX = FarTerrainGrid.RegionOf(x, regionSize);
        var regionZ = FarTerrainGrid.RegionOf(z, regionSize);
        // Sends only when the player crosses into another region, not on every move.
        if (regionX == watchedRegionX && regionZ == watchedRegionZ) { return; }

        watchedRegionX = regionX;
        watchedRegionZ = regionZ;
        // The centre is sent in blocks together with the radius in regions.
        channel.SendPacket(new FarTerrainWatch { CentreX = x, CentreZ = z, RadiusRegions = radiusRegions });
        // Withdraws or takes back regions against the new centre before anything is meshed again.
        FollowRadius();

        var atlas = farAtlas;
        if (atlas is not null && atlas.Ready)
        {
            foreach (var (key, columns) in regions)
            {
                // Regions that moved into or out of the 3 by 3 square around the player now want a
                // different tile resolution, so they are queued to mesh again.
                if (columns.HasSurfaces && Ring(key) <= radiusRegions && atlas.TexelsOf(key) != TexelsFor(key))
                { dirtyRegions.TryAdd(key, false); }
            }
        }
    }

    public TextCommandResult Probe(int compareRadius)
    {
        if (!channel.Connected)
        { return TextCommandResult.Error("The far terrain channel is not connected; the server may not have our mod."); }
        if (capi.World.Player?.Entity is null) { return TextCommandResult.Error("No player yet."); }

        var x = (int)capi.World.Player.Entity.Pos.X;
        var z = (int)capi.World.Player.Entity.Pos.Z;
        // The comparison radius is clamped to 0..512. The answer arrives later through
        // OnProbeReply.
        channel.SendPacket(new FarTerrainProbeRequest { X = x, Z = z, CompareRadius = Math.Clamp(compareRadius, 0, 512) });

        // For example, a radius of 10 is reported as 21 blocks.
        var comparison = compareRadius > 0 ? $" and a comparison over {2 * compareRadius + 1} blocks either way" : "";
        return TextCommandResult.Success(string.Create(CultureInfo.InvariantCulture,
            $"Asked the server for the column at {x}, {z}{comparison}."));
    }

    void OnProbeReply(FarTerrainProbeReply reply)
    {
        // The reply is shown in chat and written to the log.
        var text = Describe(reply);
        capi.ShowChatMessage(text);
        capi.Logger.Notification($"{LogPrefix}Far terrain probe:\n" + text);
    }

    public TextCommandResult Faces(string mode)
    {
        if (string.IsNullOrEmpty(mode))
        {
            return TextCommandResult.Success(
                "Far terrain faces: " + faces.ToString().ToLowerInvariant() + ". Use vanilla, lit or plain.");
        }

        // Parsing ignores case. A name that does not parse leaves the current mode as it was.
        if (!Enum.TryParse<FarFaces>(mode, true, out var parsed))
        {
            return TextCommandResult.Error(
                "Far terrain faces are vanilla (the game's shading per facing, baked), lit (each face's own normal, lit by the sun) or plain (every side alike).");
        }

        // The mode stays until the settings' shape or faces next change, when FollowSettings sets
        // it again.
        faces = parsed;
        BakeAgain();
        return TextCommandResult.Success(string.Create(CultureInfo.InvariantCulture,
            $"Far terrain faces: {parsed.ToString().ToLowerInvariant()}; baking {regions.Count} regions again."));
    }

    static byte[] FlatNormals(int length)
    {
        // Writes the same four bytes for every texel: 128, 128, 255, 128.
        var normals = new byte[length];
        for (var at = 0; at < length; at += 4)
        {
            normals[at] = 128;
            normals[at + 1] = 128;
            normals[at + 2] = 255;
            normals[at + 3] = 128;
        }
        return normals;
    }

    public string Describe()
    {
        if (!available) { return "Far terrain: unavailable (" + reason + ")."; }

        // The mean bake time is 0 when nothing has baked, so no division by zero occurs.
        var atlas = farAtlas is not null
            ? string.Create(CultureInfo.InvariantCulture,
                $"Far atlas {(farAtlas.Ready ? "joined" : "not joined")}, {farAtlas.InUse} tiles in {farAtlas.Capacity} slots, {regionsBaked} baked, {crownsBuilt:N0} crowns built, mean {(regionsBaked == 0 ? 0d : (double)totalBakeMillis / regionsBaked):F0} ms. ")
            : "No far atlas. ";

        return string.Create(CultureInfo.InvariantCulture,
            $"Far terrain: {samplerTag}, region {regionSize}, grid {gridSize} ({FarTerrainGrid.Step(regionSize, gridSize)} blocks a sample), sea level {seaLevel}. {regions.Count} regions held, {packetsReceived} received, {bytesReceived / 1024d:F0} KiB. {regionsMeshed} meshed: {trianglesMeshed:N0} triangles, {verticesMeshed:N0} vertices, {(regionsMeshed == 0 ? 0L : trianglesMeshed / regionsMeshed):N0} triangles a region, last {lastMeshMillis} ms, mean {(regionsMeshed == 0 ? 0d : (double)totalMeshMillis / regionsMeshed):F0} ms. {loadedColumns.Count} chunk columns loaded, {holesRecut} holes re-cut, {dirtyRegions.Count} waiting, {mostRecutAtOnce} the most in one tick. {atlas}Streaming is {(streaming ? $"on, radius {radiusRegions} regions" : "off; set VS_RTX_FAR_TERRAIN=1")}.");
    }

    static string Describe(FarTerrainProbeReply reply)
    {
        // When the server has no far terrain, its message is shown, or "unavailable." if the
        // message is empty.
        if (!reply.Available)
        { return "Far terrain: " + (reply.Message.Length > 0 ? reply.Message : "unavailable."); }

        var text = new StringBuilder();
        var invariant = CultureInfo.InvariantCulture;
        text.Append(invariant, $"Column {reply.X}, {reply.Z} — sampler against the world\n");
        text.Append(invariant, $"  sampler: height {reply.SampledHeight}, climate 0x{reply.SampledClimateColour:X8}, rainfall {reply.SampledRainfall:F3}, temperature {reply.SampledTemperatureCelsius:F1} C (raw {reply.SampledTemperature:F3}), forest {reply.SampledForestDensity:F3}, shrub {reply.SampledShrubDensity:F3}\n");
        // The world side and the height difference appear only when the server has generated that
        // column.
        if (reply.WorldLoaded)
        {
            text.Append(invariant, $"  world:   height {reply.WorldHeight}, rainfall {reply.WorldRainfall:F3}, temperature {reply.WorldTemperatureCelsius:F1} C, forest {reply.WorldForestDensity:F3}, shrub {reply.WorldShrubDensity:F3}\n");
            text.Append(invariant, $"  height differs by {reply.SampledHeight - reply.WorldHeight:+0;-0;0} blocks\n");
        }
        else
        {
            text.Append("  world:   this column is not generated, so there is nothing to compare with\n");
        }

        // The comparison lines appear only when the server compared at least one column.
        if (reply.CompareCount > 0)
        {
            text.Append(invariant, $"  over {reply.CompareCount} generated columns: mean |error| {reply.CompareMeanAbsError:F2} blocks, mean error {reply.CompareMeanSignedError:+0.00;-0.00;0.00}, worst {reply.CompareMaxAbsError}, within 1 block {reply.CompareWithinOne:P1}, within 3 {reply.CompareWithinThree:P1} ({reply.CompareMillis} ms)\n");
        }

        text.Append(invariant, $"  server: {reply.RegionsSampled} regions sampled, {reply.RegionsFromCache} from cache, {reply.RegionsQueued} in flight");
        if (reply.RegionsSampled > 0)
        {
            text.Append(invariant, $"; last {reply.LastRegionMillis} ms and {reply.LastRegionBytes / 1024d:F0} KiB, mean {reply.MeanRegionMillis:F0} ms");
        }
        return text.ToString();
    }

    /// <summary>
    /// Values index the seven fallback surfaces in the order Palette builds them, and Materials
    /// stores them as bytes.
    /// </summary>
    enum FarMaterial
    {
        Grass = 0,
        Sand = 1,
        Rock = 2,
        Snow = 3,
        Gravel = 4,
        Canopy = 5,
        Needles = 6,
    }
}
