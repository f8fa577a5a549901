/*
 * Runs the live link between the game client and the native path tracer. It creates or adopts the
 * native core, feeds it chunk meshes through the RtxSeams hooks, sends the block atlas with baked
 * materials, the colour-map tint and the sky images, and tears all of it down in Stop. Mesh
 * staging and the atlas handover run off the main thread under NativeGate's read side, and Stop
 * takes the write side before destroying the core. Settings go to the core as a snapshot, sent
 * only when it changes. Per-frame helpers pace frames, cap the view distance, hold the world while
 * shaders compile, and format exposure and statistics for the chat command.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.Client;
using Vintagestory.Client.NoObf;
using VsRtx.Capture;
using VsRtx.Engine;
using VsRtx.Settings;

namespace VsRtx.Scene;

/// <summary>
/// The live link to the native path tracer: hands the world's chunk meshes, the block atlas and the sky
/// textures to the native core, and draws its frame at <see cref="EnumRenderStage.AfterFinalComposition"/>.
/// </summary>
internal sealed partial class LiveLink : IRenderer, IDisposable
{
    /// <summary>
    /// Prepended to every log line this class writes, including the native core's own messages
    /// relayed through OnNativeLog.
    /// </summary>
    const string LogPrefix = "[vspt] ";

    /// <summary>
    /// The logger OnNativeLog forwards to. It is static because the unmanaged callback has no
    /// instance. PrepareNative sets it and the end of Stop clears it, after which native messages
    /// are dropped.
    /// </summary>
    static ILogger nativeLog;

    readonly ICoreClientAPI api;
    readonly bool overlay;
    /// <summary>
    /// The native core's handle, where 0 means there is no core; nearly every native call here
    /// checks it first. It is set once in the constructor and zeroed in Stop inside the write lock.
    /// </summary>
    IntPtr live;
    readonly ViewReach viewReach = new();

    // What the far terrain still has to catch up on, and how long it took. Only the counts and their
    // span go into the log message.
    const double UnloadBudgetMs = 3;
    /// <summary>
    /// Id of the game tick listener that runs PumpUnloads. Stop unregisters it before anything else
    /// and then sets it to 0.
    /// </summary>
    long unloadPump;
    /// <summary>
    /// Game time in seconds when unloads began waiting. It is NaN while no run is being followed,
    /// which is how FollowUnloads tells the start and end of a run.
    /// </summary>
    double unloadsSince = double.NaN;
    /// <summary>
    /// The most unloads seen waiting at once during the current run.
    /// </summary>
    int unloadsMost;
    /// <summary>
    /// Game milliseconds of the last FollowViewReach pass, so the check runs at most once a second.
    /// </summary>
    long viewReachCheckedMs;
    /// <summary>
    /// Set once VS_RTX_VIEW_REACH=0 has been seen; FollowViewReach then returns at once for the
    /// rest of this instance's life.
    /// </summary>
    bool viewReachOff;

    internal static long FrostTicks;

    /// <summary>Held for reading around every call into the native core off the main thread; Stop takes it for writing.</summary>
    internal static readonly ReaderWriterLockSlim NativeGate = new(LockRecursionPolicy.NoRecursion);
    /// <summary>
    /// The same static lock, kept as an instance field; the static one lets other classes take the
    /// read side too. With NoRecursion, a thread already holding it must not enter it again.
    /// </summary>
    readonly ReaderWriterLockSlim nativeGate = NativeGate;
    /// <summary>
    /// Counts staging failures on the tesselator thread, incremented atomically; only the first
    /// failure is logged.
    /// </summary>
    int stageFailures;

    /// <summary>
    /// True once this world's atlas has reached the core. SendTint waits for it, and
    /// FollowBlockAtlasGrowth clears it to force another handover.
    /// </summary>
    bool atlasSent;
    /// <summary>
    /// The worker bake SendAtlas started. While it is still running, neither SendAtlas nor
    /// FollowBlockAtlasGrowth starts another.
    /// </summary>
    Task atlasBaking;
    /// <summary>
    /// The world epoch whose atlas was last handed over, written by the worker through Volatile. -1
    /// means none, so the next SendAtlas bakes again.
    /// </summary>
    int atlasBakedEpoch = -1;
    /// <summary>
    /// Page count at the last handover; FollowBlockAtlasGrowth compares it against the game's atlas
    /// once a second.
    /// </summary>
    int atlasPagesSent;
    long atlasGrowthCheckedMs;
    /// <summary>
    /// Raised on leaving a world. A worker bake that captured an older value finds it changed, and
    /// then hands nothing over.
    /// </summary>
    int worldEpoch;

    bool visible;
    bool diffuseOnly;
    bool reference;
    /// <summary>
    /// -1 matches no mode, so the first SendFrameGeneration always sends.
    /// </summary>
    int frameGenerationSent = -1;
    /// <summary>
    /// Each flag is set when the core lacks the matching export. After that, the call is never
    /// tried again.
    /// </summary>
    bool frameGenerationMissing;
    bool dlssFrameGenerationMissing;
    bool pacing;
    /// <summary>
    /// Set when FrameStart or Hold is missing from the core; both Pace and SendFrameGenerationHold
    /// then do nothing.
    /// </summary>
    bool frameStartMissing;
    /// <summary>
    /// -1 matches neither 0 nor 1, so the first hold value always goes out; after that, only
    /// changes are sent.
    /// </summary>
    int holdSent = -1;
    GameFrameCap frameCap;
    /// <summary>
    /// Whether the path-traced view is on screen. The frame cap's wait receives it, and Stop clears
    /// it.
    /// </summary>
    bool viewOnScreen;

    static readonly bool KeepSwap = Environment.GetEnvironmentVariable("VS_RTX_KEEP_SWAP") == "1";
    /// <summary>
    /// With VS_RTX_PACE_AT_FRAME_START=1, PacerAtFrameStart calls Pace at the start of the frame
    /// and OnFrameDone leaves it out.
    /// </summary>
    static readonly bool PaceAtFrameStart = Environment.GetEnvironmentVariable("VS_RTX_PACE_AT_FRAME_START") == "1";
    PacerAtFrameStart pacerAtFrameStart;
    /// <summary>
    /// Milliseconds the frame cap and the pacing waited, written once per frame.
    /// </summary>
    internal static double LastPacingSleepMs;
    static readonly bool FullDetail = Environment.GetEnvironmentVariable("VS_RTX_FULL_DETAIL") == "1";
    static readonly bool DetailByDistance = Environment.GetEnvironmentVariable("VS_RTX_DETAIL_BY_DISTANCE") == "1";
    /// <summary>
    /// Whether each start-up variable was set by hand, decided on StartupSwitch's first call and
    /// kept from then on.
    /// </summary>
    static bool? fsrSwitchByHand;
    static bool? dlssSwitchByHand;
    /// <summary>
    /// A core StartEarly created that no constructor has yet adopted or destroyed. It is static
    /// because it exists before any LiveLink does.
    /// </summary>
    static EarlyStart early;

    /// <summary>
    /// Every field starts at -1 and the particle layer at -2. SendQuality only ever builds 0, 1 or
    /// 2 for the particle layer, so the first snapshot always differs from this one and is sent.
    /// </summary>
    QualitySnapshot qualitySent = new(
        -1, -1, -1, -1, -1, -1, -1, -1, -1, -1,
        -1, -1, -1, -1, -1, -1, -1, -1, -1, -1,
        -1, -1, -1, -1, -1, -1, -1, -1, -1, -1,
        -1, -1, -1, -1, -1, -1, -1, -1, -2, -1,
        -1, -1, -1, -1, -1, -1, -1, -1, -1, -1,
        -1, -1, -1, -1, -1, -1, -1, -1, -1, -1,
        -1);
    /// <summary>
    /// Set when the core has no quality export; SendQuality stops trying from then on.
    /// </summary>
    bool qualityMissing;
    int terrainBudgetSent = -1;

    /// <summary>
    /// The settings and capabilities last resolved by ResolvedOnce, with their result, compared by
    /// reference.
    /// </summary>
    RtxSettings resolvedChosen;
    RendererCapabilities resolvedCapabilities;
    RtxSettings resolvedEffective = RtxSettings.Defaults;

    /// <summary>
    /// Read from VS_RTX_LIVE_DLSS: "off" gives 0, "rr" gives 1, "sr" gives 2, and anything else or
    /// unset gives -1.
    /// </summary>
    readonly int dlssOverride;

    /// <summary>
    /// What the renderer can do and what the RTX settings screen offers and allows.
    /// </summary>
    SettingsModSystem settings;

    WakeLink wakes;
    HandSpotLights spotLights;
    EntityLights entityLights;
    WaveSwimming waveSwimming;
    BoatBows boatBows;
    double gameSeconds;
    /// <summary>
    /// Vertex budget in millions the core was created with. It is reported as a capability and must
    /// match for an early core to be adopted.
    /// </summary>
    int startedVertexMillions;
    float exposure;
    long lastStatsMs;

    /// <summary>
    /// VS_RTX_LIVE_HANDOVER=0 builds the handover with all three values at 0; any other value, or
    /// none, uses the three shown.
    /// </summary>
    readonly LiveHandover handover = Environment.GetEnvironmentVariable("VS_RTX_LIVE_HANDOVER") == "0"
        ? new LiveHandover(0, 0, 0)
        : new LiveHandover(LiveHandover.DefaultSettleMs, LiveHandover.DefaultStallMs, LiveHandover.DefaultCeilingMs);
    readonly bool handoverTrace = Environment.GetEnvironmentVariable("VS_RTX_LIVE_HANDOVER_TRACE") == "1";
    long lastHandoverTraceMs;
    /// <summary>
    /// On unless VS_RTX_LIVE_HANDOVER_PAUSE=0. HoldWorld refuses to pause when it is off.
    /// </summary>
    readonly bool handoverPause = Environment.GetEnvironmentVariable("VS_RTX_LIVE_HANDOVER_PAUSE") != "0";
    /// <summary>
    /// True while HoldWorld keeps the game paused. Both Stop and OnLeaveWorld clear it, so a pause
    /// never outlives its world.
    /// </summary>
    bool worldHeld;
    long worldHeldFrom;
    /// <summary>
    /// Lets HoldWorld explain only once per world why it did not pause.
    /// </summary>
    bool worldHoldRefusalSaid;
    /// <summary>
    /// VS_RTX_LIVE_TEST_COLD_COMPILE in whole seconds, turned into milliseconds: "30" gives 30000.
    /// A value that is unset, unparsable, zero or negative gives 0, which leaves the test off.
    /// </summary>
    readonly long testColdCompileMs =
        long.TryParse(Environment.GetEnvironmentVariable("VS_RTX_LIVE_TEST_COLD_COMPILE"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var coldSeconds) && coldSeconds > 0
            ? coldSeconds * 1000
            : 0;
    /// <summary>
    /// Game milliseconds until which TestColdCompiling reports true. It is 0 when not armed and
    /// reset on leaving a world.
    /// </summary>
    long testColdCompileUntil;
    long levelFinalizedAt;
    const int LayerWaitMs = 500;
    long layerWaitFrom;
    long shownFrom;

    GuiCapture gui;
    FramePresenter presenter;
    CloudLink clouds;
    CloudWeather cloudWeather;
    LightningLink lightning;
    AuroraLink aurora;
    RiftLink rifts;
    RainLink rain;

    // The sunlight cells the chunks are lit from.
    readonly Sunlight sunlight;

    readonly LanternCells lanternCells;

    readonly OilLampCells oilLampCells;

    readonly FirepitCells firepitCells;

    readonly JonasLampCells jonasLampCells;

    // Which chunks hold container liquids.
    readonly ContainerWater containerWater;

    readonly PlaqueCells plaqueCells;

    // Which columns of each chunk the rain reaches.
    readonly RainHeights rainColumns;

    ParticleLink particles;

    EntityParticlesLink entityParticles;

    // VS_RTX_LIVE_TEST_SPAWN only (see LiveTestSpawns).
    LiveTestSpawns testSpawns;

    // VS_RTX_LIVE_TEST_MOVE only (see LiveTestMove).
    LiveTestMove testMove;

    // VS_RTX_LIVE_TEST_SWING only (see LiveTestSwing).
    LiveTestSwing testSwing;

    // VS_RTX_LIVE_TEST_STALLS only (see LiveTestStallSampler), started together with LiveTestSwing.
    LiveTestStallSampler testStalls;

    // VS_RTX_LIVE_TEST_SLOWHOOKS only (see LiveTestSlowHooks).
    LiveTestSlowHooks testSlowHooks;

    // VS_RTX_LIVE_TEST_SLOW only (see LiveTestPacing).
    LiveTestPacing testPacing;

    // VS_RTX_LIVE_TEST_RAW_READER only (see LiveTestRawReader), started together with LiveTestSwing.
    LiveTestRawReader testRawReader;

    int cloudTilesSent;
    long cloudTilesSentAt;
    long cloudGridSent = long.MinValue;

    // The game's wind sway (off with VS_RTX_LIVE_WIND=0).
    readonly bool windWanted = Environment.GetEnvironmentVariable("VS_RTX_LIVE_WIND") != "0";

    /// <summary>
    /// VS_RTX_LIVE_SHOT, read once; windHeld below starts true whenever it is set.
    /// </summary>
    readonly string shotFile = Environment.GetEnvironmentVariable("VS_RTX_LIVE_SHOT");

    Perception perception;

    // An explicit night-vision strength that replaces the setting's own value; null leaves the setting in
    // charge. VS_RTX_NIGHT_VISION only.
    readonly float? nightVisionOverride =
        float.TryParse(Environment.GetEnvironmentVariable("VS_RTX_NIGHT_VISION"), NumberStyles.Float, CultureInfo.InvariantCulture, out var nightVision)
            ? nightVision
            : null;
    bool windHeld = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("VS_RTX_LIVE_SHOT"));
    (float night, float glint, float atlasWidth, float atlasHeight)? heldNightGlintAtlas;

    /// <summary>
    /// The tint last sent, so the same colour maps, season and sea level are not sent again.
    /// </summary>
    (int maps, float season, float temperature, float seaLevel) tintSent;
    /// <summary>
    /// The material pack folder, prefetched at construction and read again by the worker bake.
    /// </summary>
    readonly string packFolder;

    /// <summary>The exposure's terms, each beside what it became, for the last frame (see DescribeExposure).</summary>
    ExposureTerms? exposureTerms;

    /// <summary>
    /// Compile time in milliseconds below which the pipeline does not count as compiling, used by
    /// both PipelineText and PipelineCompiling. A shorter compile shows no text and pauses nothing.
    /// </summary>
    const int ColdCompileMs = 2000;
    /// <summary>
    /// Timing totals for one staging call. They are thread-static so concurrent tesselator threads
    /// keep separate counts, and they are zeroed at the start of each StageChunkMeshes.
    /// </summary>
    [ThreadStatic] static long regionFrostTicks, regionPuddleTicks, regionKeyTicks;
    readonly BakeCache bakeCache = new();

    // Where each staged ticket's chunk lies, for the change trace only.
    readonly Dictionary<long, (int originX, int originY, int originZ, int dimension, bool edge)> stagedKeys = new();

    // The chunks around the player that must be shown before the view is handed over.
    static readonly int NearChunksAcross =
        int.TryParse(Environment.GetEnvironmentVariable("VS_RTX_LIVE_NEAR_CHUNKS"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var nearChunks) && nearChunks >= 0
            ? nearChunks
            : 2;
    /// <summary>
    /// Chunk layers checked above and below the player's own, so three layers in all.
    /// </summary>
    const int NearChunksUpDown = 1;
    /// <summary>
    /// Keys of near chunks already promoted in this world, so each is asked for once; OnLeaveWorld
    /// clears them.
    /// </summary>
    readonly HashSet<long> promotedNear = [];
    int promotedNearCount;

    /// <summary>
    /// Why the view is this wide - for the chat command's list, read only on the main thread.
    /// </summary>
    internal string ViewCapReason => viewReach.MemoryCap == 0 || (viewReach.VideoCap != 0 && viewReach.MemoryCap > viewReach.VideoCap) ? (viewReach.VideoCap == 0 ? "follows the player" : "card") : "memory";

    /// <summary>
    /// Once per frame, on the render thread: the frame cap's wait, then the pacing.
    /// </summary>
    void OnFrameDone()
    {
        // The frame cap waits harder only while a core exists and its view is on screen. When
        // pacing runs at frame start, this adds 0 for it and PacerAtFrameStart adds its share
        // later.
        LastPacingSleepMs = (frameCap?.Wait(live != 0 && viewOnScreen) ?? 0)
            + (PaceAtFrameStart ? 0 : Pace());
    }

    /// <summary>
    /// Lets the native core wait for its frame start; returns how long that took in milliseconds.
    /// </summary>
    double Pace()
    {
        if (live == 0 || frameStartMissing) return 0;
        // The two stall-watch marks bracket the frame-start wait, so the native core can tell a
        // pacing wait apart from a stall. A missing export is remembered, and later frames return
        // 0 at once.
        LiveNative.StallWatchMark(0);
        var begun = Stopwatch.GetTimestamp();
        try { FrameGenNative.FrameStart(live); }
        catch (EntryPointNotFoundException) { frameStartMissing = true; }
        var waited = Stopwatch.GetElapsedTime(begun).TotalMilliseconds;
        LiveNative.StallWatchMark(1);
        return waited;
    }

    /// <summary>
    /// Sets a start-up switch for the native core unless the variable was already set by hand.
    /// </summary>
    static void StartupSwitch(string name, ref bool? byHand, bool on)
    {
        // The first call records whether the variable was already set, and later calls decide from
        // that record instead of reading it again. When it was set by hand, nothing is touched.
        // Otherwise the variable becomes "1" or is cleared.
        if (byHand ??= Environment.GetEnvironmentVariable(name) is not null) return;
        NativeEnvironment.Set(name, on ? "1" : null);
    }

    /// <summary>
    /// Starts the native core while the game is still loading its assets, so it is ready sooner; the
    /// controller adopts it later if it was started with the same settings.
    /// </summary>
    public static unsafe void StartEarly(ICoreClientAPI api, LivePaths paths, bool overlay, RtxSettings settings)
    {
        ArgumentNullException.ThrowIfNull(api);
        ArgumentNullException.ThrowIfNull(paths);
        // Only one early core can exist at a time; a second call while one waits is ignored.
        if (early is not null) return;

        // Before LiveNative.Create: the pack's material sources are read ahead.
        MaterialSources.Prefetch(paths.Pack);

        PrepareNative(api, paths);
        // Uses the same BuildDesc as the constructor; its overlay answer and vertex budget decide
        // whether the constructor may adopt the core.
        var desc = BuildDesc(api, settings, overlay, out var vertexMillions);
        // This extra flag bit is set only on the early path; the constructor's description does
        // not carry it.
        desc.Flags |= LiveNative.FlagStartAsync;
        var handle = LiveNative.Create(&desc);
        // A failed early start is not an error: early stays null and the constructor creates the
        // core itself.
        if (handle == 0)
        {
            api.Logger.Warning("[vspt] Live view: the native core could not be started early; it is started at mod start instead.");
            return;
        }
        early = new EarlyStart(handle, overlay, vertexMillions, Stopwatch.GetTimestamp());
        api.Logger.Notification("[vspt] Live view: the native core is starting under the game's asset load.");
    }

    /// <summary>
    /// Destroys a core <see cref="StartEarly"/> started and no controller adopted.
    /// </summary>
    public static void DropEarly()
    {
        // The field is cleared before the destroy, so no constructor can pick up a handle that is
        // already gone.
        var e = early;
        early = null;
        if (e is not null) LiveNative.Destroy(e.Handle);
    }

    static void PrepareNative(ICoreClientAPI api, LivePaths paths)
    {
        // The library folder must be set before the first native call. That call reads the ABI
        // version, and any answer but 72 throws before a core is created.
        LiveNative.UseLibraryDirectory(paths.NativeDirectory);

        var abi = LiveNative.GetAbiVersion();
        if (abi != LiveNative.AbiVersion)
        {
            // Name both numbers: a stale native deployment is the most likely cause.
            throw new InvalidOperationException(string.Create(CultureInfo.InvariantCulture, $"vspt_native.dll speaks ABI version {abi}, this mod {LiveNative.AbiVersion}. Deploy them together (scripts/deploy.ps1)."));
        }

        // Native log messages are forwarded only from here on.
        nativeLog = api.Logger;
    }

    /// <summary>
    /// Whether the game presents the frame itself instead of the mod drawing onto the window; always so
    /// off Windows when there is no Wayland overlay.
    /// </summary>
    internal static bool GamePresents { get; } =
        Environment.GetEnvironmentVariable("VS_RTX_LIVE") == "game" ||
        (!OperatingSystem.IsWindows() && !WaylandOverlay.Available);

    /// <summary>
    /// Resolves the chosen settings against the capabilities once per distinct pair.
    /// </summary>
    RtxSettings ResolvedOnce(RtxSettings chosen, RendererCapabilities capabilities)
    {
        // Resolves again when either object is a different instance, even one with equal values;
        // otherwise the cached result is returned.
        if (!ReferenceEquals(chosen, resolvedChosen) || !ReferenceEquals(capabilities, resolvedCapabilities))
        {
            resolvedEffective = SettingsResolver.Resolve(chosen, capabilities).Effective;
            resolvedChosen = chosen;
            resolvedCapabilities = capabilities;
        }
        return resolvedEffective;
    }

    internal EntityLink Entities { get; set; }

    /// <summary>
    /// Whether the pipeline counts as still compiling because VS_RTX_LIVE_TEST_COLD_COMPILE asked for it.
    /// </summary>
    bool TestColdCompiling => testColdCompileUntil != 0 && api.ElapsedMilliseconds < testColdCompileUntil;

    public unsafe LiveLink(ICoreClientAPI api, LivePaths paths, bool overlay, bool startVisible)
    {
        this.api = api;
        Snapshot = new FrameSnapshot(api);
        sunlight = new Sunlight(api);
        lanternCells = new LanternCells(api);
        oilLampCells = new OilLampCells(api);
        firepitCells = new FirepitCells(api);
        jonasLampCells = new JonasLampCells(api);
        containerWater = new ContainerWater(api);
        plaqueCells = new PlaqueCells(api);
        rainColumns = new RainHeights(api);
        this.overlay = overlay;
        // Overlay mode draws only while the view is on; the own window always draws.
        visible = startVisible || !overlay;
        packFolder = paths.Pack;

        // Read ahead here too, covering the case where StartEarly never ran.
        MaterialSources.Prefetch(packFolder);

        PrepareNative(api, paths);

        var rtx = api.ModLoader.GetModSystem<SettingsModSystem>(true)?.Current;
        // Besides the description, BuildDesc yields the vertex budget an early core must match to
        // be adopted.
        var desc = BuildDesc(api, rtx, overlay, out startedVertexMillions);

        // A core started early under the same overlay answer and scene size is adopted instead of created.
        var used = early;
        early = null;
        // The early slot is emptied first, so each early core is either adopted or destroyed here,
        // never both and never left behind.
        if (used is not null && used.Overlay == overlay && used.VertexMillions == startedVertexMillions)
        {
            var watch = Stopwatch.GetTimestamp();
            // Blocks until the early core has finished starting; 1 means it started.
            var started = LiveNative.WaitStarted(used.Handle) == 1;
            var waitedMs = Stopwatch.GetElapsedTime(watch).TotalMilliseconds;
            // aheadMs is how long ago the early start began, and waitedMs how long this
            // constructor blocked on it.
            var aheadMs = Stopwatch.GetElapsedTime(used.StartedAt, watch).TotalMilliseconds;
            api.Logger.Notification(string.Create(CultureInfo.InvariantCulture, $"{LogPrefix}Live view: the native core was started {aheadMs:F0} ms before it was needed and {(waitedMs < 1 ? "was ready" : $"was waited on for {waitedMs:F0} ms")}."));
            LoadTimeline.Stamp("native ready");
            if (!started)
            {
                // A core that failed to start is destroyed before the throw, so its handle is not
                // left behind.
                LiveNative.Destroy(used.Handle);
                throw new InvalidOperationException("The native renderer did not start; the reason is in the log above.");
            }
            live = used.Handle;
        }
        else
        {
            // An early core built with another overlay answer or vertex budget is destroyed, and a
            // fresh core is created.
            if (used is not null) LiveNative.Destroy(used.Handle);
            live = LiveNative.Create(&desc);
            LoadTimeline.Stamp("native ready");
            if (live == 0)
            {
                throw new InvalidOperationException("The native renderer did not start; the reason is in the log above.");
            }
        }

        // The sky images go over once per start, before any chunk hook is wired up.
        SendSkyTextures();
        // The seam hooks route tesselator output into this instance. Stop clears ChunkStager
        // early, but the commit and drop hooks only after the core is destroyed.
        RtxSeams.ChunkStageCommitted = CommitStaged;
        RtxSeams.ChunkStageDropped = DropStaged;
        RtxSeams.ChunkStager = StageChunkMeshes;
        RtxSeams.ChunkMeshesUnstaged += OnChunkMeshes;
        RtxSeams.ChunkRemoved += OnChunkRemoved;
        // The helpers get a getter rather than the handle value, so they see 0 once Stop has
        // destroyed the core.
        particles = new ParticleLink(() => live, api.Logger);
        entityParticles = new EntityParticlesLink(api, () => live);
        // Each test helper stays null unless its environment variable asks for it, and Stop
        // disposes whichever exist.
        testSpawns = LiveTestSpawns.IfWanted(api);
        testMove = LiveTestMove.IfWanted(api);
        testSwing = LiveTestSwing.IfWanted(api, () => live);
        testStalls = LiveTestStallSampler.IfWanted(api, testSwing != null);
        testSlowHooks = LiveTestSlowHooks.IfWanted(api);
        testPacing = LiveTestPacing.IfWanted(api, () => live, () => viewOnScreen);
        testRawReader = LiveTestRawReader.IfWanted(api, testSwing != null);

        // Re-send when the atlas rebuilds (resource reload) or a new world level finalizes.
        api.Event.BlockTexturesLoaded += SendAtlas;
        // On LevelFinalize the atlas, the tint and the finalize time are subscribed in that order.
        // SendTint returns early until atlasSent is true, and the atlas's own completion sends the
        // tint.
        api.Event.LevelFinalize += SendAtlas;
        api.Event.LevelFinalize += SendTint;
        api.Event.LevelFinalize += MarkLevelFinalized;
        api.Event.LeaveWorld += OnLeaveWorld;

        // Far chunks are unloaded from the native scene at a bounded rate per tick.
        RtxChunkUnloads.Enabled = Environment.GetEnvironmentVariable("VS_RTX_UNLOAD_STAGGER") != "0";
        api.Event.RegisterRenderer(this, EnumRenderStage.AfterFinalComposition, "vsrtx-live");
        // Interval 0 runs the unload pump on every game tick, each time within UnloadBudgetMs.
        unloadPump = api.Event.RegisterGameTickListener(PumpUnloads, 0);

        // The game's frame-done hook now runs OnFrameDone. Stop clears it only if pacing was set
        // here.
        RtxPacing.FrameDone = OnFrameDone;
        pacing = true;
        frameCap = new GameFrameCap(api.Logger);

        if (PaceAtFrameStart)
        {
            pacerAtFrameStart = new PacerAtFrameStart(this);
            // A renderer in the Before stage at order -1, so the pacing wait falls at the very
            // start of the frame.
            api.Event.RegisterRenderer(pacerAtFrameStart, EnumRenderStage.Before, "vsrtx-frame-start");
        }

        settings = api.ModLoader.GetModSystem<SettingsModSystem>(true);
        if (settings is not null)
        {
            // Capabilities are read from the live core, so they can only be read once it exists.
            settings.Capabilities = ReadCapabilities();
            foreach (var note in SettingsResolver.Resolve(settings.Current, settings.Capabilities).Notes)
                api.Logger.Notification("[vspt] settings: {0}", note);
            // Started visible: the ray tracing setting is switched on.
            if (startVisible && !settings.Current.RayTracing)
                settings.Apply(settings.Current with { RayTracing = true });
        }

        dlssOverride = Environment.GetEnvironmentVariable("VS_RTX_LIVE_DLSS") switch
        {
            "off" => 0,
            "rr" => 1,
            "sr" => 2,
            _ => -1,
        };

        if (overlay)
        {
            // In overlay mode the GUI capture follows the setting when there is one, else the
            // local flag. When the game presents the frame, FramePresenter draws it instead of the
            // mod drawing to the window.
            gui = new GuiCapture(api, () => live, !GamePresents) { ViewWanted = () => settings?.Current.RayTracing ?? visible };
            if (GamePresents) presenter = new FramePresenter(api, () => live);
        }
    }

    /// <summary>
    /// The native core, for this instance's own controllers. Main thread only.
    /// </summary>
    internal IntPtr Handle => live;

    /// <summary>
    /// Whether the screen shows the native frame, past the overlay's cover.
    /// </summary>
    internal bool HasTakenScreen => handover.Done && gui?.Covering != true;

    /// <summary>The pack folder this live world draws from.</summary>
    internal string PackFolder => packFolder;

    /// <summary>
    /// Drawn at order 1.0 within AfterFinalComposition.
    /// </summary>
    public double RenderOrder => 1.0;

    public int RenderRange => 0;

    public Vec3d CameraPosition => Snapshot.Eye;

    /// <summary>
    /// The frame's camera and clock (see <see cref="FrameSnapshot"/>).
    /// </summary>
    public FrameSnapshot Snapshot { get; }

    /// <summary>
    /// Whether the path-traced view is shown. The mod setting is the store; the overlay flag follows it.
    /// </summary>
    public bool Visible
    {
        // The persisted setting wins whenever the settings system exists; the local flag only
        // answers without it.
        get => settings?.Current.RayTracing ?? visible;
        set
        {
            // In own-window mode the local flag stays true whatever is asked. The setting is
            // rewritten only when it disagrees, which avoids needless Apply calls.
            visible = value || !overlay;
            if (settings is not null && settings.Current.RayTracing != visible)
                settings.Apply(settings.Current with { RayTracing = visible });
        }
    }

    /// <summary>
    /// Nudges the exposure bias by thirds of a stop and persists it.
    /// </summary>
    public float NudgeExposure(int thirds)
    {
        if (settings is null) return 0;
        // Snaps the bias to the nearest third before stepping. For example, 0.333 with +1 gives
        // round(1 + 1) / 3 = 0.667, and -0.5 with +1 gives round(-1.5 + 1) / 3 = 0.
        settings.Apply(settings.Current with { ExposureBiasStops = MathF.Round(settings.Current.ExposureBiasStops * 3f + thirds) / 3f });
        return settings.Current.ExposureBiasStops;
    }

    /// <summary>
    /// What the renderer can do, read from the native core.
    /// </summary>
    unsafe RendererCapabilities ReadCapabilities()
    {
        LiveNative.Capabilities caps;
        // A core that does not answer yields default capabilities.
        if (LiveNative.GetCapabilities(live, &caps) != 1) return new RendererCapabilities();

        return new RendererCapabilities
        {
            FrameGenerationFsr3 = ReadFrameGeneration(out var fsrRestart),
            FrameGenerationNeedsRestart = fsrRestart,
            FrameGenerationDlss = ReadDlssFrameGeneration(out var dlssRestart, out var dlssMultiplier),
            FrameGenerationDlssNeedsRestart = dlssRestart,
            FrameGenerationDlssMaxMultiplier = dlssMultiplier,
            DlssRayReconstruction = caps.DlssRayReconstruction != 0 ? Availability.Yes : Availability.No(Utf8(caps.DlssRayReconstructionReason)),
            DlssSuperResolution = caps.DlssSuperResolution != 0 ? Availability.Yes : Availability.No(Utf8(caps.DlssSuperResolutionReason)),
            Hdr = caps.Hdr != 0 ? Availability.Yes : Availability.No(Utf8(caps.HdrReason)),
            DisplayPeakNits = caps.DisplayPeakNits,
            SceneVertexMillions = startedVertexMillions,
        };
    }

    unsafe Availability ReadFrameGeneration(out bool needsRestart)
    {
        // needsRestart stays false on every path except a real answer from the core.
        needsRestart = false;
        try
        {
            FrameGenNative.Status status;
            if (FrameGenNative.Get(live, &status) != 1)
                return Availability.No(Tr.Get("the renderer did not answer"));
            needsRestart = status.NeedsRestart != 0;
            // The reason is native UTF-8; a null pointer becomes an empty reason.
            return status.Fsr3Available != 0 ? Availability.Yes : Availability.No(Marshal.PtrToStringUTF8((nint)status.Reason) ?? string.Empty);
        }
        catch (EntryPointNotFoundException)
        {
            // Remembered, so SendFrameGeneration stops calling the missing export.
            frameGenerationMissing = true;
            return Availability.No(Tr.Get("this build of the renderer has no frame generation"));
        }
    }

    unsafe Availability ReadDlssFrameGeneration(out bool needsRestart, out int maxMultiplier)
    {
        needsRestart = false;
        maxMultiplier = 0;
        // Once the DLSS export is known to be missing, the answer comes without another native
        // call.
        if (dlssFrameGenerationMissing)
            return Availability.No(Tr.Get("this build of the renderer has no DLSS Frame Generation"));
        try
        {
            FrameGenNative.DlssStatus status;
            if (FrameGenNative.GetDlss(live, &status) != 1)
                return Availability.No(Tr.Get("the renderer did not answer"));
            needsRestart = status.NeedsRestart != 0;
            // The highest frame multiplier the core reports, passed on to the settings screen's
            // capabilities.
            maxMultiplier = status.MaxMultiplier;
            return status.Available != 0 ? Availability.Yes : Availability.No(Marshal.PtrToStringUTF8((nint)status.Reason) ?? string.Empty);
        }
        catch (EntryPointNotFoundException)
        {
            dlssFrameGenerationMissing = true;
            return Availability.No(Tr.Get("this build of the renderer has no DLSS Frame Generation"));
        }
    }

    /// <summary>
    /// Sends the quality settings to the native core when they differ from what was last sent.
    /// </summary>
    unsafe void SendQuality(RtxSettings effective)
    {
        // Wind is carried in thousandths so the snapshot stays integer: 0.35 becomes 350, and no
        // wind becomes -1, which is sent as -1f.
        var windPermille = WaveWind is { } wind ? (int)MathF.Round(wind * 1000f) : -1;
        // The snapshot holds only integers, so its record equality detects any change exactly. The
        // particle layer is 0 when off, 2 for flat-only shapes and 1 otherwise. The
        // cloud-meets-sea reach and the horizon curve start are 0 unless their feature is in use.
        var next = new QualitySnapshot(
            (int)effective.EmitterLight, (int)effective.FoliageRays, effective.NormalStrengthPercent, effective.GlassNormalStrengthPercent,
            effective.SolidGlass ? 1 : 0, effective.WaterWavePercent, (int)effective.OceanWaves, windPermille,
            effective.WaterScattering ? 1 : 0, effective.OceanMeshLevels, effective.OceanFoamPercent, effective.TranslucencyPercent,
            effective.ShineGroundPercent, effective.ShinePlantsPercent, effective.ShineWoodPercent, effective.ShineStonePercent, effective.ShineOtherPercent,
            (int)effective.LightReuse, effective.LampBrightnessPercent, effective.RadianceCache ? 1 : 0,
            effective.ReuseLibrary ? 1 : 0, effective.ReuseTemporal ? 1 : 0, effective.ReuseSpatial ? 1 : 0,
            effective.ReuseHistoryFrames, effective.ReuseCandidates, effective.ReuseBrdfCandidate ? 1 : 0,
            effective.ReuseInitialVisibility ? 1 : 0, effective.ReuseBiasRays ? 1 : 0, effective.ReusePermutation ? 1 : 0,
            effective.ReuseSpatialSamples, effective.ReuseSpatialRadius, effective.ReuseDisocclusionBoost, effective.LightCandidates,
            effective.HeldLampSharePercent, effective.CacheResponsiveLamps ? 1 : 0, effective.CacheExtraRays, effective.PathsPerPixel,
            effective.RegirCellQuarters,
            effective.ParticleLayer ? (effective.SmoothParticleShapes == SmoothParticleShapes.FlatOnly ? 2 : 1) : 0,
            effective.WorldEdge ? 1 : 0, effective.SeaBluePercent, effective.RoughGlass ? 1 : 0, effective.GlassBodyLight ? 1 : 0,
            effective.ShadowLook == ShadowLook.Texelated ? 1 : 0, effective.WaterStepsPercent,
            effective.TorchKelvin, effective.LanternKelvin, effective.OilLampKelvin, effective.CandleKelvin, effective.FireKelvin,
            effective.CloudDistance > 0 || CloudPass ? SettingsRules.CloudsMeetSeaAt(effective.CloudCurvePercent, effective.CloudDistance) : 0,
            effective.WorldCurvePercent > 0 ? NearTerrainReach() : 0, effective.WorldCurvePercent, CloudPass ? 1 : 0,
            (int)effective.BounceRate, CloudLayersOf(effective), effective.LightDistance, effective.CloudDistance,
            effective.CloudCurvePercent, (int)effective.CloudQuality, (int)effective.CloudStyle);
        // Sends nothing while the snapshot matches the last one sent, or once the export is known
        // to be missing.
        if (next == qualitySent || qualityMissing) return;

        try
        {
            // Percent fields become fractions here, for example 150 to 1.5. StructSize tells the
            // core how large the struct it is handed is.
            var quality = new QualityNative.Quality
            {
                StructSize = (uint)sizeof(QualityNative.Quality),
                EmitterBounces = next.EmitterBounces,
                FoliageLevel = next.FoliageLevel,
                NormalStrength = next.NormalStrengthPercent / 100f,
                Translucency = next.TranslucencyPercent / 100f,
                LightReuse = next.LightReuse,
                LampBrightness = next.LampBrightnessPercent / 100f,
                RadianceCache = next.RadianceCache,
                ReuseLibrary = next.ReuseLibrary,
                ReuseTemporal = next.ReuseTemporal,
                ReuseSpatial = next.ReuseSpatial,
                ReuseHistoryFrames = next.ReuseHistoryFrames,
                ReuseCandidates = next.ReuseCandidates,
                ReuseBrdfCandidate = next.ReuseBrdfCandidate,
                ReuseInitialVisibility = next.ReuseInitialVisibility,
                ReuseBiasRays = next.ReuseBiasRays,
                ReusePermutation = next.ReusePermutation,
                ReuseSpatialSamples = next.ReuseSpatialSamples,
                ReuseSpatialRadius = next.ReuseSpatialRadius,
                ReuseDisocclusionBoost = next.ReuseDisocclusionBoost,
                LightCandidates = next.LightCandidates,
                HeldLampShare = next.HeldLampSharePercent,
                CacheResponsiveLamps = next.CacheResponsiveLamps,
                CacheExtraRays = next.CacheExtraRays,
                PathsPerPixel = next.PathsPerPixel,
                RegirCellSize = next.RegirCellQuarters,
                ParticleLayer = next.ParticleLayer,
                GlassNormalStrength = next.GlassNormalStrengthPercent / 100f,
                SolidGlass = next.SolidGlass,
                WaterWaveScale = next.WaterWavePercent / 100f,
                OceanWaves = next.OceanWaves,
                OceanWind = next.OceanWindPermille < 0 ? -1f : next.OceanWindPermille / 1000f,
                WaterScattering = next.WaterScattering,
                OceanMeshLevels = next.OceanMeshLevels,
                OceanFoam = next.OceanFoamPercent,
                ShineGround = next.ShineGroundPercent,
                ShinePlants = next.ShinePlantsPercent,
                ShineWood = next.ShineWoodPercent,
                ShineStone = next.ShineStonePercent,
                ShineOther = next.ShineOtherPercent,
                WorldEdge = next.WorldEdge,
                SeaBlue = next.SeaBluePercent,
                RoughGlass = next.RoughGlass,
                GlassBodyLight = next.GlassBodyLight,
                ShadowLook = next.ShadowLook,
                WaterSteps = next.WaterStepsPercent,
                WaterGlints = 0,
                TorchKelvin = next.TorchKelvin,
                LanternKelvin = next.LanternKelvin,
                OilLampKelvin = next.OilLampKelvin,
                CandleKelvin = next.CandleKelvin,
                FireKelvin = next.FireKelvin,
                CloudReach = next.CloudMeetsSeaAt,
                HorizonCurveFrom = next.HorizonCurveFrom,
                HorizonCurveDrop = SettingsRules.WorldCurveDropBlocks(next.WorldCurvePercent),
                CloudPass = next.CloudPass,
                BounceRate = next.BounceRate,
                CloudLayers = next.CloudLayers,
                LightDistance = next.LightDistance,
                CloudDistance = next.CloudDistance,
                CloudCurve = next.CloudCurvePercent / 100f,
                CloudQuality = next.CloudQuality,
                CloudStyle = next.CloudStyle,
            };
            QualityNative.Set(live, &quality);
            // The snapshot is recorded only after Set returns, so a failed send is tried again
            // next time.
            qualitySent = next;
        }
        catch (EntryPointNotFoundException)
        {
            // With the export missing, quality is never sent again for this core.
            qualityMissing = true;
        }
    }

    void SendFrameGeneration(RtxSettings effective)
    {
        // Sent only when the mode differs from the last one sent.
        var mode = (int)effective.FrameGeneration;
        if (mode == frameGenerationSent || frameGenerationMissing) return;
        try
        {
            FrameGenNative.Set(live, mode);
            frameGenerationSent = mode;
        }
        catch (EntryPointNotFoundException)
        {
            frameGenerationMissing = true;
        }
    }

    /// <summary>
    /// Holds frame generation while the mouse is free (a menu is open), unless the setting allows it there.
    /// </summary>
    void SendFrameGenerationHold()
    {
        var inMenus = settings?.Current.FrameGenerationInMenus ?? false;
        // The bitwise or binds before the conditional. So the hold is 0 when the mouse is grabbed
        // or frame generation is allowed in menus, and 1 when the mouse is free without that
        // allowance.
        var hold = api.Input.MouseGrabbed | inMenus ? 0 : 1;
        if (hold == holdSent || frameStartMissing) return;
        try
        {
            FrameGenNative.Hold(live, hold);
            holdSent = hold;
        }
        catch (EntryPointNotFoundException)
        {
            frameStartMissing = true;
        }
    }

    public bool Reference
    {
        get => reference;
        set => reference = value;
    }

    public bool DiffuseOnly
    {
        get => diffuseOnly;
        set => diffuseOnly = value;
    }

    public float Exposure
    {
        get => exposure;
        // Clamped to 0..100; for example, -3 becomes 0 and 250 becomes 100.
        set => exposure = Math.Clamp(value, 0f, 100f);
    }

    public float? WaveWind { get; set; }

    /// <summary>
    /// The game's cloud render mode 1 turns the cloud pass on; SendQuality also uses it to decide
    /// the cloud reach.
    /// </summary>
    static bool CloudPass => ClientSettings.CloudRenderMode == 1;

    /// <summary>
    /// One bit per layer: low 1, middle 2, high 4, rain curtains 8. Low and high alone give 5.
    /// </summary>
    static int CloudLayersOf(RtxSettings settings)
        => (settings.CloudLowLayer ? 1 : 0) | (settings.CloudMiddleLayer ? 2 : 0) | (settings.CloudHighLayer ? 4 : 0) | (settings.RainCurtains ? 8 : 0);

    static int NearTerrainReach()
    {
        // A cap of 0 or below means no cap. With a view distance of 24 and a cap of 16, the reach
        // is 16.
        var viewDistance = ClientSettings.ViewDistance;
        if (RtxViewDistance.Cap <= 0) return viewDistance;
        return Math.Min(RtxViewDistance.Cap, viewDistance);
    }

    /// <summary>
    /// What the chat command's diagnosis shows: the exposure's terms, each beside what it becomes, and the
    /// native core's own reading of the meter when it has one.
    /// </summary>
    public unsafe string DescribeExposure()
    {
        // Without a core or before the first frame's terms exist, only the fallback sentence is
        // returned.
        var terms = live == 0 ? null : exposureTerms;
        if (terms is not { } t)
            return "The live view is not running, or has built no frame yet.";

        var inv = CultureInfo.InvariantCulture;
        // Room for 21 floats; a core older than the export reads as -1.
        var meter = stackalloc float[21];
        int read;
        try { read = LiveNative.ExposureReading(live, meter, 21); }
        catch (EntryPointNotFoundException) { read = -1; }
        // The native reading is used only when it filled all 21 slots and its first slot is set.
        var bridged = read >= 21 && meter[0] > 0.5f;
        // Harshness applies only with Standard tone mapping; otherwise it reads 0.
        var harsh = t.Tone == ToneMapping.Standard ? Stops(-t.Harshness) : "0";
        var lines = new List<string>();
        // The meter's wish is compared with the ceiling and floor: above the ceiling it is held by
        // the ceiling, below the floor held by the floor, otherwise free.
        lines.Add(bridged
            ? $"Exposure {Figure(meter[9])}, {(meter[6] > meter[8] ? "held by the ceiling" : meter[6] < meter[7] ? "held by the floor" : "free")} (meter wants {Figure(meter[6])})"
            : read < 0 ? "Exposure: vspt_native.dll is too old to say" : "Exposure: no reading yet");
        lines.Add($"Ceiling {(bridged ? Figure(meter[8]) : "?")}: {Stops(t.HighestSent)} stops = setting {Stops(t.HighestSetting)}, harshness {harsh}, echo {Stops(-t.EchoCut)}");
        lines.Add($"Floor {(bridged ? Figure(meter[7]) : "?")}: {Stops(t.LowestSent)} stops = setting {Stops(t.LowestSetting)}");
        lines.Add($"Bias {Stops(t.BiasSent)} stops = setting {Stops(t.BiasSetting)}, harshness {harsh}{(t.UnderWater ? ", under water " + Stops(t.UnderwaterStops) : "")}");
        if (bridged)
        {
            // The meter's span in stops, log2 of brightest over scene: 800 over 100 nits gives +3.
            // It is 0 when either is missing.
            var meterEv = meter[3] > 0 && meter[1] > 0 ? MathF.Log2(meter[3] / meter[1]) : 0;
            lines.Add($"Scene {Figure(meter[1])} nits, brightest {Figure(meter[3])} ({Stops(meterEv)} stops); on screen x{Figure(meter[10])}");
        }
        if (t.EchoBlocks is { } echo)
        {
            // The cut rule's distance and cut are shown beside the measured distance to the
            // nearest echo chamber.
            var (blocks, cut, _) = EchoChambers.ExposureCutRule;
            lines.Add(string.Create(inv, $"Echo chamber {echo:F0} blocks off ({Stops(-cut)} within {blocks:F0})"));
        }
        if (t.NightVision > 0)
            lines.Add(string.Create(inv, $"Night vision {t.NightVision * 100f:F0}%"));
        if (t.FixedExposure > 0) lines.Add($"Fixed exposure {Figure(t.FixedExposure)}");
        return string.Join('\n', lines);

        // The more digits it shows, the smaller the value: 1234.5 shows as 1235, 2.345 as 2.35,
        // and 0.01234 as 0.0123.
        string Figure(float value) => value.ToString(value >= 100 ? "F0" : value >= 1 ? "0.##" : "0.####", inv);

        // Always signed unless zero: 1.5 shows as "+1.5", -0.333 as "-0.33", and 0 as "0".
        static string Stops(float stops) => stops.ToString("+0.##;-0.##;0", CultureInfo.InvariantCulture);
    }

    public unsafe string Describe()
    {
        if (live == 0) return "not running";
        LiveNative.Stats stats;
        // One stats read feeds the whole line.
        LiveNative.GetStats(live, &stats);
        var inv = CultureInfo.InvariantCulture;
        // The overlay reads as waiting until the handover is done, even when it is switched on.
        var view = overlay
            ? (visible ? (handover.Done ? "overlay on" : "overlay waiting for the world") : "overlay off")
            : "own window";
        return $"{(stats.Failed != 0 ? "FAILED, see the log; " : "")}{view}, {stats.Chunks} chunk units ({stats.PendingChunks} pending, {stats.DroppedChunks} dropped), "
             + $"{stats.Vertices.ToString("N0", inv)} vertices, {stats.SwayingVertices.ToString("N0", inv)} swaying in {stats.SwayingChunks} chunks, {stats.Samples} spp, {stats.FramesPerSecond.ToString("F0", inv)} fps, "
             + $"{(stats.Hdr != 0 ? "HDR" : "SDR")}, {(stats.DlssFeature == 1 ? "DLSS Ray Reconstruction" : stats.DlssFeature == 2 ? "DLSS Super Resolution" : "reference")}, "
             + $"materials {(diffuseOnly ? "off" : "on")}, frost: {FrostBake.Summary(api.Render.ShaderUniforms.SeasonTemperature)}, "
             + $"bakes kept {bakeCache.Count} ({bakeCache.Hits} hits, {bakeCache.Misses} misses), "
             + $"decor lifted {DecorLift.Lifted.ToString("N0", inv)} vertices";
    }

    /// <summary>Whether a dialog (not a HUD element) is open.</summary>
    bool DialogOpen()
    {
        // HUD elements do not count; only windows of the Dialog type do.
        var dialogs = api.Gui.OpenedGuis;
        for (var i = 0; i < dialogs.Count; i++)
            if (dialogs[i].DialogType == EnumDialogType.Dialog) return true;
        return false;
    }

    public void Stop()
    {
        // Before `live` drops: a pump tick must never reach the core through the old handle.
        api.Event.UnregisterGameTickListener(unloadPump);
        // Zeroed after unregistering, so nothing can unregister the old id again.
        unloadPump = 0;
        // With unloads disabled, no more are pumped toward the handle about to be destroyed.
        RtxChunkUnloads.Enabled = false;
        // A world that stops while held must not leave the game paused.
        worldHeld = false;
        // The player's own view distance comes back only if a cap was set, and it is applied only
        // while a player exists.
        if (RtxViewDistance.Cap != 0)
        {
            RtxViewDistance.Cap = 0;
            if (api.World is ClientMain main && main.player is not null) RtxViewDistance.Apply(main);
        }
        // Each helper is disposed and then dropped, so a second Stop finds nulls and does nothing
        // with them.
        particles?.Dispose();
        particles = null;
        entityParticles?.Dispose();
        entityParticles = null;
        testSpawns?.Dispose();
        testSpawns = null;
        testMove?.Dispose();
        testMove = null;
        testSwing?.Dispose();
        testSwing = null;
        testStalls?.Dispose();
        testStalls = null;
        testSlowHooks?.Dispose();
        testSlowHooks = null;
        testPacing?.Dispose();
        testPacing = null;
        testRawReader?.Dispose();
        testRawReader = null;
        aurora?.Stop();
        aurora = null;
        rifts?.Stop();
        rifts = null;
        rain = null;
        // No new staging can start once the stager is cleared. The commit and drop hooks stay
        // until after the core is gone, so work already staged can still be dropped.
        RtxSeams.ChunkStager = null;
        RtxSeams.ChunkMeshesUnstaged -= OnChunkMeshes;
        RtxSeams.ChunkRemoved -= OnChunkRemoved;
        api.Event.BlockTexturesLoaded -= SendAtlas;
        api.Event.LevelFinalize -= SendAtlas;
        api.Event.LevelFinalize -= SendTint;
        api.Event.LeaveWorld -= OnLeaveWorld;
        api.Event.UnregisterRenderer(this, EnumRenderStage.AfterFinalComposition);
        // The frame-done hook is cleared only if this instance installed it.
        if (pacing)
        {
            RtxPacing.FrameDone = null;
            pacing = false;
        }
        frameCap?.Dispose();
        frameCap = null;
        viewOnScreen = false;
        RtxWorldDraws.CoveredWindow = false;
        // The frame-start pacer is unregistered from the same stage it was registered in.
        if (pacerAtFrameStart is not null) { api.Event.UnregisterRenderer(pacerAtFrameStart, EnumRenderStage.Before); pacerAtFrameStart = null; }
        gui?.Dispose();
        presenter?.Dispose();
        presenter = null;
        gui = null;
        // After every subscriber is gone: a mesh callback reads the handle under the read lock, and
        // this write lock waits out one already past that check - so no callback outlives the core.
        nativeGate.EnterWriteLock();
        try
        {
            // The handle is zeroed inside the write lock, so any reader that enters afterwards
            // sees 0 and makes no native call.
            if (live != 0) { LiveNative.Destroy(live); live = 0; }
        }
        finally { nativeGate.ExitWriteLock(); }

        // Cleared after the destroy; a late commit or drop then finds live at 0 and calls nothing.
        RtxSeams.ChunkStageCommitted = null;
        RtxSeams.ChunkStageDropped = null;
        // From here on, native log messages are ignored.
        nativeLog = null;
    }

    /// <summary>
    /// The shader pipelines' compile progress, when there is one to describe.
    /// </summary>
    unsafe string PipelineText()
    {
        uint elapsedMs = 0, done = 0, total = 0;
        // The test's cold compile shows the plain message without asking the core.
        if (TestColdCompiling) return Tr.Get("Compiling the path tracing shaders, once after an update...");
        // null means there is nothing to show: no core, no answer, or a compile still under
        // ColdCompileMs.
        if (live == 0 || LiveNative.PipelineProgress(live, &elapsedMs, &done, &total) != 1 || elapsedMs < ColdCompileMs) return null;

        // With no total known, the plain message is shown. Otherwise progress is shown, and once
        // done + 1 reaches the total (9 of 10, say) the text says the largest comes last.
        return total == 0
            ? Tr.Get("Compiling the path tracing shaders, once after an update...")
            : done + 1 < total
                ? Tr.Format("Compiling the path tracing shaders, once after an update: {0} of {1}", done, total)
                : Tr.Format("Compiling the path tracing shaders, once after an update: {0} of {1}, the largest last", done, total);
    }

    /// <summary>Pauses the world while the shaders compile behind the cover, and resumes it after.</summary>
    void HoldWorld(bool viewAlone, bool coverUp)
    {
        // A held world resumes when the cover drops, or once the world has been opened to LAN
        // since it was paused.
        if (worldHeld)
        {
            // A world opened to LAN is not held.
            if (!coverUp || api.OpenedToLan)
            {
                worldHeld = false;
                // Unpauses only if the Escape menu is not open, so a pause the player chose stays.
                if (api.IsGamePaused && !EscapeMenuOpen()) api.PauseGame(false);
                api.Logger.Notification($"{LogPrefix}Handover: the world resumed after {api.ElapsedMilliseconds - worldHeldFrom} ms paused for the path tracing shaders{(api.IsGamePaused ? "; the Escape menu keeps it paused" : "")}.");
                return;
            }
        }

        // A new hold needs four things: not already held, cover up, the path-traced view alone on
        // screen, and a compile running past ColdCompileMs.
        if (!worldHeld & coverUp & viewAlone && PipelineCompiling())
        {
            // Never pauses with the pause switch off, in multiplayer, or in a world opened to LAN;
            // the reason is logged once per world.
            if (!handoverPause || !api.IsSinglePlayer || api.OpenedToLan)
            {
                if (!worldHoldRefusalSaid)
                {
                    worldHoldRefusalSaid = true;
                    api.Logger.Notification("[vspt] Handover: the scene is in and the path tracing shaders are still compiling; " +
                        (!handoverPause ? "VS_RTX_LIVE_HANDOVER_PAUSE=0 leaves the world running meanwhile." : api.IsSinglePlayer ? "a world opened to LAN is not paused, so it goes on meanwhile." : "a multiplayer world cannot be paused, so it goes on meanwhile."));
                }
                return;
            }
            worldHeld = true;
            worldHeldFrom = api.ElapsedMilliseconds;
            api.Logger.Notification($"{LogPrefix}Handover: the world paused while the path tracing shaders compile; the scene around the player is in.");
        }
        // While held, a pause lifted elsewhere is put back on the next call.
        if (worldHeld && !api.IsGamePaused) api.PauseGame(true);
    }

    /// <summary>Whether the shader pipelines are still compiling.</summary>
    unsafe bool PipelineCompiling()
    {
        uint elapsedMs = 0, done = 0, total = 0;
        // Shares PipelineText's threshold, so the world is held exactly while that text would
        // show.
        return TestColdCompiling || (live != 0 && LiveNative.PipelineProgress(live, &elapsedMs, &done, &total) == 1 && elapsedMs >= ColdCompileMs);
    }

    bool EscapeMenuOpen()
    {
        var dialogs = api.Gui.OpenedGuis;
        for (var i = 0; i < dialogs.Count; i++)
            if (dialogs[i].ToggleKeyCombinationCode == "escapemenudialog") return true;
        return false;
    }

    public void Dispose()
    {
        // The snapshot is disposed before Stop tears down the link.
        Snapshot.Dispose();
        Stop();
    }

    /// <summary>
    /// Called by native code with the cdecl convention, which is why this method is static and
    /// takes only pointers and ints.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvCdecl)])]
    static unsafe void OnNativeLog(int level, byte* text, void* user)
    {
        var log = nativeLog;
        // Drops the message when no logger is set, as after Stop, or when the text pointer is
        // null.
        if (log is null || (nint)text == 0) return;

        var message = LogPrefix + "native: " + Marshal.PtrToStringUTF8((nint)text);
        // Level 2 and above logs an error, 1 a warning, and anything lower a notification.
        if (level >= 2) log.Error(message);
        else if (level == 1) log.Warning(message);
        else log.Notification(message);
    }

    /// <summary>
    /// Each tick unloads far chunks for at most UnloadBudgetMs milliseconds.
    /// </summary>
    void PumpUnloads(float deltaTime) => RtxChunkUnloads.Pump(UnloadBudgetMs);

    /// <summary>
    /// When the far terrain has worked off its unloads, reports it once - and only once it is over. Below
    /// 200 unloads waiting at most, nothing is printed.
    /// </summary>
    void FollowUnloads()
    {
        // The first tick with unloads pending starts a run; the peak is tracked until the queue
        // drains.
        var pending = RtxChunkUnloads.Pending;
        if (pending > 0)
        {
            if (double.IsNaN(unloadsSince))
            {
                unloadsSince = gameSeconds;
                unloadsMost = 0;
            }
            unloadsMost = Math.Max(unloadsMost, pending);
        }
        else if (!double.IsNaN(unloadsSince))
        {
            // A run whose peak stayed under 200 ends silently; either way the run is closed by
            // setting back to NaN. For example, a peak of 350 drained over 4.2 s logs one line.
            if (unloadsMost >= 200)
            {
                api.Logger.Notification(string.Create(CultureInfo.InvariantCulture,
                    $"{LogPrefix}Chunk unloads: {unloadsMost} at most waiting, unloaded over {gameSeconds - unloadsSince:0.0} s, {UnloadBudgetMs:0.#} ms a frame; {RtxChunkUnloads.Unloaded} since the world opened, {RtxChunkUnloads.MapChunksKept} map chunks sent again kept."));
            }
            unloadsSince = double.NaN;
        }
    }

    void OnLeaveWorld()
    {
        // Forgets every per-chunk table before clearing the core's scene, so the next world starts
        // empty.
        RtxChunkUnloads.Forget();
        sunlight.Forget();
        lanternCells.Forget();
        oilLampCells.Forget();
        firepitCells.Forget();
        jonasLampCells.Forget();
        containerWater.Forget();
        plaqueCells.Forget();
        rainColumns.Forget();
        if (live != 0) LiveNative.Clear(live);

        // Cleared so the next world's LevelFinalize hands its atlas over again.
        atlasSent = false;
        // A bake still running for the old world must not answer into the next one.
        worldEpoch++;
        // Reset so the next world's tint is compared against zeros, not against the old world's
        // values.
        tintSent = default;
        // The handover, the near-chunk promotions and the show timers all start over for the next
        // world.
        handover.Reset();
        promotedNear.Clear();
        promotedNearCount = 0;
        layerWaitFrom = 0;
        shownFrom = 0;
        // A hold must not carry into the next world.
        worldHeld = false;
        worldHoldRefusalSaid = false;
        testColdCompileUntil = 0;
        // The overlay's cover, loading hold and showing state are cleared so the next world starts
        // uncovered.
        if (gui is not null)
        {
            gui.Covering = false;
            gui.LoadingHeld = false;
            gui.OverlayShowing = false;
        }
    }

    void OnChunkRemoved(int originX, int originY, int originZ, int dimension)
    {
        // Only a running core is told; without one there is nothing to remove.
        if (live != 0)
            LiveNative.RemoveChunk(live, originX, originY, originZ, dimension);
    }

    /// <summary>
    /// Stages a chunk's meshes in the native core on the tesselator thread; returns the ticket, or 0 when
    /// nothing was staged.
    /// </summary>
    long StageChunkMeshes(int originX, int originY, int originZ, int dimension, bool edge, ushort[]? rainHeights, ReadOnlySpan<RtxChunkPart> parts)
    {
        // The read lock keeps Stop's destroy waiting until this call is done with the handle.
        nativeGate.EnterReadLock();
        try
        {
            var begun = Stopwatch.GetTimestamp();
            // Zeroed here because these thread-static totals would otherwise carry over from the
            // previous chunk on this thread.
            regionFrostTicks = 0;
            regionPuddleTicks = 0;
            regionKeyTicks = 0;
            // With no core this returns 0, as if nothing had been staged.
            var ticket = live == 0 ? 0 : SendRegion(true, originX, originY, originZ, dimension, edge, rainHeights, parts);
            if (ChangeTrace.On && ticket != 0)
            {
                // Converts Stopwatch ticks to milliseconds for the trace lines.
                var msPerTick = 1000.0 / Stopwatch.Frequency;
                ChangeTrace.Chunk("staged", originX, originY, originZ, dimension, edge ? "edge" : "centre", RtxSeams.LastTesselateTicks * msPerTick);
                ChangeTrace.Chunk("handover", originX, originY, originZ, dimension,
                    string.Create(CultureInfo.InvariantCulture, $"{(edge ? "edge" : "centre")} frost={regionFrostTicks * msPerTick:0.00} puddle={regionPuddleTicks * msPerTick:0.00} key={regionKeyTicks * msPerTick:0.00}"),
                    (Stopwatch.GetTimestamp() - begun) * msPerTick);
                // Tickets are remembered only while the change trace is on, so CommitStaged can
                // name the chunk.
                lock (stagedKeys)
                    stagedKeys[ticket] = (originX, originY, originZ, dimension, edge);
            }
            return ticket;
        }
        catch (Exception e)
        {
            // Never let a native fault escape onto the tesselator thread.
            if (Interlocked.Increment(ref stageFailures) == 1)
                api.Logger.Error("[vspt] Handing a chunk over on the tesselator thread failed; it will be sent from the main thread instead. {0}", e);
            // 0 tells the seam nothing was staged, so the chunk goes to the core from the main
            // thread instead.
            return 0;
        }
        finally { nativeGate.ExitReadLock(); }
    }

    /// <summary>
    /// Makes a staged chunk current in the native core.
    /// </summary>
    void CommitStaged(long ticket)
    {
        // The trace entry is taken out, so the dictionary does not keep committed tickets.
        if (ChangeTrace.On)
        {
            (int originX, int originY, int originZ, int dimension, bool edge) location;
            bool found;
            lock (stagedKeys)
                found = stagedKeys.Remove(ticket, out location);
            if (found)
                ChangeTrace.Chunk("committed", location.originX, location.originY, location.originZ, location.dimension, location.edge ? "edge" : "centre", ticket);
        }

        // Without a core the ticket is simply forgotten.
        if (live != 0) LiveNative.CommitRegion(live, ticket);
    }

    /// <summary>
    /// Drops a staged chunk that will not be committed. Called from the tesselator thread, under the read lock.
    /// </summary>
    void DropStaged(long ticket)
    {
        // The read lock makes the drop wait for, or be excluded by, Stop's destroy.
        nativeGate.EnterReadLock();
        try { if (live != 0) LiveNative.DropRegion(live, ticket); }
        finally { nativeGate.ExitReadLock(); }
    }

    /// <summary>
    /// The main-thread counterpart of <see cref="StageChunkMeshes"/>, for meshes that were not staged.
    /// </summary>
    void OnChunkMeshes(int originX, int originY, int originZ, int dimension, bool edge, ushort[]? rainHeights, ReadOnlySpan<RtxChunkPart> parts)
    {
        // Meshes that were never staged are sent directly here on the main thread.
        if (live != 0)
            SendRegion(false, originX, originY, originZ, dimension, edge, rainHeights, parts);

        // Marks the chunk handover in the game's frame profiler, whether or not a core exists.
        ScreenManager.FrameProfiler.Mark("chunk-rtx-live");
    }

    unsafe void SendTint()
    {
        // The tint needs the atlas first; atlas completion calls this again.
        if (live == 0 || !atlasSent) return;

        var capture = new SceneCapture();
        SceneModSystem.AddColourMaps(api, capture);
        (int maps, float season, float temperature, float seaLevel) next = (capture.ColourMaps.Count, MathF.Round(capture.SeasonRel, 3), MathF.Round(capture.SeasonTemperature, 2), capture.SeaLevel);
        // Season and temperature are rounded to three and two decimals before comparing, so tiny
        // drifts do not resend the tint.
        if (next == tintSent) return;

        tintSent = next;
        // At least one element, because fixed over an empty array gives a null pointer; the real
        // count of 0 is still what gets sent.
        var maps = new LiveNative.ColourMap[Math.Max(1, capture.ColourMaps.Count)];
        for (var i = 0; i < capture.ColourMaps.Count; i++)
        {
            maps[i].X = capture.ColourMaps[i].X;
            maps[i].Y = capture.ColourMaps[i].Y;
            maps[i].Width = capture.ColourMaps[i].Width;
            maps[i].Height = capture.ColourMaps[i].Height;
        }

        // The map rectangles are pinned only for the duration of the native call.
        fixed (LiveNative.ColourMap* mapsPtr = maps)
            LiveNative.SetTint(live, mapsPtr, capture.ColourMaps.Count, capture.SeasonRel, capture.SeasonTemperature, capture.SeaLevel, capture.BlockTextureSizeX);

        api.Logger.Notification($"{LogPrefix}Tint: {capture.ColourMaps.Count} colour maps, season {capture.SeasonRel.ToString("F3", CultureInfo.InvariantCulture)}, sea level {capture.SeaLevel.ToString("F0", CultureInfo.InvariantCulture)}.");
    }

    /// <summary>
    /// The game's sun, moon, sky and night sky textures for the native core, read once per start. A missing
    /// texture leaves the core's own fallback in place rather than refusing the start.
    /// </summary>
    unsafe void SendSkyTextures()
    {
        try
        {
            // Sun and moon form one group: if either fails to read, neither is sent.
            var sun = ReadTexture("textures/environment/sun.png");
            var moon = ReadTexture("textures/environment/moon/4.png");
            fixed (byte* sunData = sun.Pixels)
            fixed (byte* moonData = moon.Pixels)
            {
                var ok = LiveNative.SetSkyTextures(live, sun.Width, sun.Height, sunData, moon.Width, moon.Height, moonData);
                if (ok != 1) api.Logger.Warning($"{LogPrefix}The native core refused the sun and moon textures; the reason is in the log above. They will be plain squares.");
            }
        }
        catch (Exception e) when (e is IOException or InvalidDataException or NotSupportedException)
        {
            api.Logger.Warning($"{LogPrefix}Could not read the sun and moon textures, so they will be plain squares: {e.Message}");
        }

        // A separate try, so a failure in one image group leaves the others to go over.
        try
        {
            var sky = ReadTexture("textures/environment/sky.png");
            var sunlight = ReadTexture("textures/environment/sunlight.png");
            fixed (byte* skyData = sky.Pixels)
            fixed (byte* sunlightData = sunlight.Pixels)
            {
                var ok = LiveNative.SetVanillaSky(live, sky.Width, sky.Height, skyData, sunlight.Width, sunlight.Height, sunlightData);
                if (ok != 1) api.Logger.Warning($"{LogPrefix}The native core refused vanilla's sky colours; the reason is in the log above. The sky keeps its own.");
            }
        }
        catch (Exception e) when (e is IOException or InvalidDataException or NotSupportedException)
        {
            api.Logger.Warning($"{LogPrefix}Could not read vanilla's sky colours, so the sky keeps its own: {e.Message}");
        }

        // Six square faces in ft/bg/up/dn/lf/rt order.
        try
        {
            // The faces must be sent in this ft, bg, up, dn, lf, rt order.
            string[] faces = ["ft", "bg", "up", "dn", "lf", "rt"];
            var images = new RgbaImage[faces.Length];
            for (var i = 0; i < faces.Length; i++)
            {
                images[i] = ReadTexture("textures/environment/stars-" + faces[i] + ".png");
                // Every face is checked against the first, so a single size can be sent for all
                // six.
                if (images[i].Width != images[i].Height || images[i].Width != images[0].Width)
                    throw new InvalidDataException("The night sky's faces are not square and all one size.");
            }
            // Six arrays are pinned through GCHandles, because fixed statements cannot pin a
            // variable number of arrays into one pointer table.
            var pins = new GCHandle[faces.Length];
            var ptrs = stackalloc byte*[faces.Length];
            try
            {
                for (var i = 0; i < faces.Length; i++)
                {
                    pins[i] = GCHandle.Alloc(images[i].Pixels, GCHandleType.Pinned);
                    ptrs[i] = (byte*)pins[i].AddrOfPinnedObject();
                }
                // Only the first face's width is sent; the check above made all faces square and
                // that size.
                var ok = LiveNative.SetNightSky(live, images[0].Width, ptrs);
                if (ok != 1) api.Logger.Warning($"{LogPrefix}The native core refused the night sky; the reason is in the log above. There will be no stars.");
            }
            finally
            {
                // Only handles that were allocated are freed, which covers a failure partway
                // through pinning.
                foreach (var pin in pins)
                    if (pin.IsAllocated) pin.Free();
            }
        }
        catch (Exception e) when (e is IOException or InvalidDataException or NotSupportedException)
        {
            api.Logger.Warning($"{LogPrefix}Could not read the night sky's textures, so there will be no stars: {e.Message}");
        }
    }

    /// <summary>
    /// The eye's medium: 1 when the eye is below the drawn surface of water, else 0.
    /// </summary>
    int MediumAt(Vec3d eye)
    {
        try
        {
            var blocks = api.World.BlockAccessor;
            var x = (int)eye.X;
            var y = (int)eye.Y;
            var z = (int)eye.Z;
            // The eye counts as in water only inside water, seawater or saltwater in the fluid
            // layer; every other fluid, or none, gives 0.
            if (blocks.GetBlock(new BlockPos(x, y, z), BlockLayersAccess.Fluid)?.LiquidCode is not ("water" or "seawater" or "saltwater"))
                return 0;

            // Compares the eye's height within its block to the drawn surface. With an eye at y
            // 64.7 and every corner at level 7, the surface is 0.875, and 0.7 < 0.875 gives 1.
            return eye.Y - y < SurfaceHeight(blocks, x, y, z, eye.X - x, eye.Z - z) ? 1 : 0;
        }
        catch (Exception)
        {
            return 0;
        }
    }

    /// <summary>
    /// The water's drawn surface over the block at <paramref name="y"/>: 1 when liquid caps it, else the
    /// bilinear blend of the four corner heights (<see cref="CornerHeight"/>).
    /// </summary>
    static double SurfaceHeight(IBlockAccessor blocks, int x, int y, int z, double fx, double fz)
    {
        // Liquid directly above fills the block to its top.
        if (LiquidAt(blocks, x, y + 1, z)) return 1;

        // The corners sit at dx, dz of (-1,-1), (1,-1), (-1,1) and (1,1); -Z is north.
        var northWest = CornerHeight(blocks, x, y, z, -1, -1);
        var northEast = CornerHeight(blocks, x, y, z, 1, -1);
        var southWest = CornerHeight(blocks, x, y, z, -1, 1);
        var southEast = CornerHeight(blocks, x, y, z, 1, 1);
        // Blends along x first, then along z. With corners 1, 0.5, 1, 0.5 and fx 0.5, both edges
        // give 0.75.
        var northEdge = northWest + (northEast - northWest) * fx;
        var southEdge = southWest + (southEast - southWest) * fx;
        return northEdge + (southEdge - northEdge) * fz;
    }

    /// <summary>
    /// The water's level at one surface corner: 1 when liquid lies above any of its neighbours, else the
    /// highest liquid level of the four cells around it, out of 8.
    /// </summary>
    static double CornerHeight(IBlockAccessor blocks, int x, int y, int z, int dx, int dz)
    {
        // Liquid over any neighbour at this corner raises the corner to the block's top.
        if (LiquidAt(blocks, x + dx, y + 1, z) || LiquidAt(blocks, x, y + 1, z + dz) || LiquidAt(blocks, x + dx, y + 1, z + dz))
            return 1;

        var level = Math.Max(Math.Max(LiquidLevelAt(blocks, x, y, z), LiquidLevelAt(blocks, x + dx, y, z)), Math.Max(LiquidLevelAt(blocks, x, y, z + dz), LiquidLevelAt(blocks, x + dx, y, z + dz)));
        // The highest level among the four cells, capped at 8 and scaled to 0..1: level 6 gives
        // 0.75.
        return Math.Min(level, 8) / 8.0;
    }

    static bool LiquidAt(IBlockAccessor blocks, int x, int y, int z)
        => blocks.GetBlock(new BlockPos(x, y, z), BlockLayersAccess.Fluid)?.IsLiquid() ?? false;

    static int LiquidLevelAt(IBlockAccessor blocks, int x, int y, int z)
        => blocks.GetBlock(new BlockPos(x, y, z), BlockLayersAccess.Fluid)?.LiquidLevel ?? 0;

    /// <summary>
    /// The game's fog spheres as a per-tile fade of the clouds: null when no sphere is active.
    /// </summary>
    Func<int, int, float> SphereCloudFade(double originX, double originZ, float tileSize, float levelY)
    {
        var uniforms = api.Render.ShaderUniforms;
        var liveSpheres = uniforms.FogSpheres;
        // Each sphere takes 8 floats, so the count is the smaller of the declared quantity and
        // what the array holds, then at most 3. Quantity 5 with 24 floats gives 3.
        var count = liveSpheres is null ? 0 : Math.Clamp(Math.Min(uniforms.FogSphereQuantity, liveSpheres.Length / 8), 0, 3);
        if (count == 0) return null;
        // The eye is captured once, so the returned function measures from where the eye was when
        // it was built.
        var eye = Snapshot.Eye;
        return (x, z) =>
        {
            var px = originX + (x + 0.5) * tileSize;
            var pz = originZ + (z + 0.5) * tileSize;
            var strength = 0f;
            for (var i = 0; i < count; i++)
            {
                var k = i * 8;
                // Sphere centres are offsets from the eye. Each tile is sampled at its centre, at
                // levelY.
                var dx = px - (eye.X + liveSpheres[k]);
                var dy = levelY - (eye.Y + liveSpheres[k + 1]);
                var dz = pz - (eye.Z + liveSpheres[k + 2]);
                var radius = liveSpheres[k + 3];
                if (dx * dx + dy * dy + dz * dz < radius * radius)
                    strength = Math.Max(strength, Math.Clamp(2f * liveSpheres[k + 4] * radius, 0f, 1f));
            }
            return strength;
        };
    }

    /// <summary>
    /// The air's fog: the game's blended fog, or - while a water modifier weighs in - the blend of every
    /// other modifier over the base, without the water ones.
    /// </summary>
    static FogValues AirFog(IAmbientManager ambient)
    {
        // With no water modifier weighing in, the game's own blend is used as it is.
        if (!Weighs(ambient, "water") && !Weighs(ambient, "deepwater"))
            return FogValues.Of(ambient);

        var fog = ambient.Base;
        var density = fog.FogDensity.Value;
        var minimum = fog.FogMin.Value;
        var red = fog.FogColor.Value[0];
        var green = fog.FogColor.Value[1];
        var blue = fog.FogColor.Value[2];

        // Each remaining modifier blends over the running result, so the dictionary's order
        // affects the outcome.
        foreach (var (name, modifier) in ambient.CurrentModifiers)
        {
            if (name is "water" or "deepwater") continue;

            var w = modifier.FogColor.Weight;
            red = w * modifier.FogColor.Value[0] + (1 - w) * red;
            green = w * modifier.FogColor.Value[1] + (1 - w) * green;
            blue = w * modifier.FogColor.Value[2] + (1 - w) * blue;
            w = modifier.FogDensity.Weight;
            // Density blends with squared weights: w 0.5 gives a quarter of the modifier plus a
            // quarter of the running value.
            density = w * w * modifier.FogDensity.Value + (1 - w) * (1 - w) * density;
            w = modifier.FogMin.Weight;
            minimum = w * modifier.FogMin.Value + (1 - w) * minimum;
        }

        // The colour is scaled by scene and fog brightness; density and minimum are kept at zero
        // or above.
        var level = ambient.BlendedSceneBrightness * ambient.BlendedFogBrightness;
        return new FogValues(Math.Max(0, density), Math.Max(0, minimum), new Vec4f(red * level, green * level, blue * level, 1));
    }

    /// <summary>
    /// A modifier counts once any of its three weights is above zero.
    /// </summary>
    static bool Weighs(IAmbientManager ambient, string name)
        => ambient.CurrentModifiers.TryGetValue(name, out var m)
            && (m.FogColor.Weight > 0 || m.FogDensity.Weight > 0 || m.FogMin.Weight > 0);

    /// <summary>
    /// The water's colour from the blended fog colour divided by its brightness, in linear light.
    /// </summary>
    static Vec3f WaterAlbedo(IAmbientManager ambient)
    {
        // Floored before the division.
        var level = Math.Max(ambient.BlendedFogBrightness * ambient.BlendedSceneBrightness, 0.05f);
        // With the floor at 0.05, a dark night divides by 0.05 at most. Any channel pushed past 1
        // by the division clips in SrgbToLinear.
        var colour = ambient.BlendedFogColor;
        return new Vec3f(
            SrgbToLinear(colour.R / level),
            SrgbToLinear(colour.G / level),
            SrgbToLinear(colour.B / level));
    }

    /// <summary>
    /// The climate water tint at the eye, at half its value, in linear light.
    /// </summary>
    Vec3f StandbyWaterAlbedo(Vec3d eye)
    {
        // White is run through the climate water tint map at the eye's block, so the result is the
        // tint itself.
        var pixel = api.World.ApplyColorMapOnRgba("climateWaterTint", null, unchecked((int)0xFFFFFFFF), (int)eye.X, (int)eye.Y, (int)eye.Z, false);
        // Red sits in the low byte, then green, then blue.
        var hsv = ColorUtil.RgbToHsvInts(pixel & 0xFF, (pixel >> 8) & 0xFF, (pixel >> 16) & 0xFF);
        // Halving the HSV value darkens the tint while keeping its hue and saturation.
        hsv[2] /= 2;
        var half = ColorUtil.Hsv2RgbInts(hsv[0], hsv[1], hsv[2]);
        return new Vec3f(SrgbToLinear(half[0] / 255f), SrgbToLinear(half[1] / 255f), SrgbToLinear(half[2] / 255f));
    }

    /// <summary>
    /// How thick the fog reads as murk, from its luma relative to its brightness. Zero in the dark.
    /// </summary>
    static float FogMurk(IAmbientManager ambient, Vec4f c)
    {
        // Below 0.05 brightness the fog is too dark to judge, so murk is 0.
        var level = ambient.BlendedFogBrightness * ambient.BlendedSceneBrightness;
        if (level < 0.05f) return 0;
        var luma = (0.2126f * c.R + 0.7152f * c.G + 0.0722f * c.B) / level / 0.8213f;
        // Luma 0.6 or above gives no murk and 0.2 or below full murk; 0.4 gives 0.5.
        return Math.Clamp((0.6f - luma) / 0.4f, 0f, 1f);
    }

    static float SrgbToLinear(float c)
    {
        c = Math.Clamp(c, 0f, 1f);
        // The sRGB transfer curve on a clamped value: 0.5 becomes about 0.214.
        return c <= 0.04045f ? c / 12.92f : MathF.Pow((c + 0.055f) / 1.055f, 2.4f);
    }

    /// <summary>
    /// Reads a game png for the native core's textures. Throws when the game has no such asset - the
    /// callers' own catch names that case.
    /// </summary>
    RgbaImage ReadTexture(string path)
    {
        // Assets are loaded on demand from the game domain.
        var asset = api.Assets.TryGet(new AssetLocation("game", path), loadAsset: true);
        // FileNotFoundException is an IOException, so each caller's catch filter takes it.
        if (asset?.Data is null) throw new FileNotFoundException($"The game has no asset game:{path}.");
        using var stream = new MemoryStream(asset.Data);
        return PngReader.Read(stream);
    }

    void MarkLevelFinalized()
    {
        // The timestamp is kept alongside the load timeline's stamp.
        levelFinalizedAt = Stopwatch.GetTimestamp();
        LoadTimeline.Stamp("level finalize");
        // VS_RTX_LIVE_TEST_COLD_COMPILE=<seconds>: for that long after the world finalizes, the shader
        // pipelines read as still compiling.
        if (testColdCompileMs > 0)
        {
            // Armed at each world finalize, so every world under this test compiles "cold" for
            // that long.
            testColdCompileUntil = api.ElapsedMilliseconds + testColdCompileMs;
            api.Logger.Notification($"{LogPrefix}VS_RTX_LIVE_TEST_COLD_COMPILE: the real-time pipeline counts as compiling for {testColdCompileMs / 1000} s from now.");
        }
    }

    /// <summary>
    /// Whether every game chunk within the near square around the player is shown; the ones that are not
    /// are asked for once each.
    /// </summary>
    bool NearChunksShown()
    {
        // Without a player or a ClientMain world, the near chunks count as not shown.
        if (api.World.Player?.Entity is not { } player || api.World is not ClientMain main) return false;

        var shown = true;
        const int chunkSize = 32;

        // Chunk coordinates of the player, floored so negative positions land in the right chunk.
        var chunkX = (int)Math.Floor(player.Pos.X / chunkSize);
        var chunkY = (int)Math.Floor(player.Pos.InternalY / chunkSize);
        var chunkZ = (int)Math.Floor(player.Pos.Z / chunkSize);
        var chunkHeight = api.World.BlockAccessor.MapSizeY / chunkSize;
        for (var dy = -NearChunksUpDown; dy <= NearChunksUpDown; dy++)
        {
            var cy = chunkY + dy;
            // Layers below 0 or above the map's height are skipped; they hold no chunks.
            if (cy < 0 || cy >= chunkHeight) continue;

            for (var dx = -NearChunksAcross; dx <= NearChunksAcross; dx++)
                for (var dz = -NearChunksAcross; dz <= NearChunksAcross; dz++)
                {
                    if (RtxSeams.ChunkShown(main, chunkX + dx, cy, chunkZ + dz)) continue;

                    shown = false;
                    // Packs x shifted by 42 bits, y by 21 and z unshifted into one key for the
                    // promoted set.
                    var key = ((long)(chunkX + dx) << 42) ^ ((long)cy << 21) ^ (chunkZ + dz);
                    // A chunk is remembered only when PromoteChunk agreed; a refused promotion is
                    // asked again on the next call.
                    if (!promotedNear.Contains(key) && RtxSeams.PromoteChunk(main, chunkX + dx, cy, chunkZ + dz))
                    {
                        promotedNear.Add(key);
                        promotedNearCount++;
                    }
                }
        }
        return shown;
    }

    /// <summary>
    /// Once a second, caps the view distance at what video memory and system memory allow (see ViewReach).
    /// </summary>
    void FollowViewReach()
    {
        var now = api.ElapsedMilliseconds;
        // Runs at most once a second, and never again once switched off.
        if (now - viewReachCheckedMs < 1000 || viewReachOff) return;

        viewReachCheckedMs = now;
        if (Environment.GetEnvironmentVariable("VS_RTX_VIEW_REACH") == "0")
        {
            viewReachOff = true;
            api.Logger.Notification($"{LogPrefix}View distance: left as the player set it (VS_RTX_VIEW_REACH=0).");
            return;
        }
        if (api.World is not ClientMain main || main.player is null) return;

        // The core's room sample and the GC's memory figures are the two inputs ViewReach weighs.
        var room = LiveNative.SampleRoom(live, out var raw);
        var video = new ViewReach.Video(room == 1, raw.Full != 0, raw.FitReach, raw.TracedReach, raw.Waiting, raw.ChunkVertices, raw.RoomVertices);
        var gc = GC.GetGCMemoryInfo();
        // The first value is true only once at least one collection has been recorded.
        var memory = new ViewReach.Memory(gc.Index > 0, gc.MemoryLoadBytes, gc.HighMemoryLoadThresholdBytes, gc.TotalAvailableMemoryBytes);
        var playerChunks = ClientSettings.ViewDistance;
        var wanted = viewReach.Update(now / 1000.0, playerChunks, video, memory, out var reason);
        if (viewReach.TakeNote() is { } note) api.Logger.Notification($"{LogPrefix}View distance: {note}.");
        // Applied and logged only when the wanted cap differs from the current one; 0 or below
        // hands the player's distance back.
        if (wanted == RtxViewDistance.Cap) return;

        RtxViewDistance.Cap = wanted;
        RtxViewDistance.Apply(main);
        api.Logger.Notification(
            wanted <= 0
                ? $"{LogPrefix}View distance: back to the player's {playerChunks} blocks: {reason}."
                : $"{LogPrefix}View distance: asking the server for {wanted} of the player's {playerChunks} blocks; the far terrain covers the rest: {reason}.");
    }

    /// <summary>
    /// Once a second, re-sends the atlas when the game has added pages to it since it was handed over.
    /// </summary>
    void FollowBlockAtlasGrowth()
    {
        var now = api.ElapsedMilliseconds;
        var baking = atlasBaking;
        // Skips before the first handover, while a bake is running, and within a second of the
        // last check.
        if (!atlasSent || (baking is not null && !baking.IsCompleted) || now - atlasGrowthCheckedMs < 1000) return;

        atlasGrowthCheckedMs = now;
        var pages = api.BlockTextureAtlas.AtlasTextures.Count;
        if (pages == atlasPagesSent) return;

        api.Logger.Notification($"{LogPrefix}The block atlas has {pages} pages where {atlasPagesSent} were handed over (the game inserted textures at run time); it crosses again, and the chunks are traced from it afresh.");
        atlasSent = false;
        // The next send must bake and hand the pages over even though this world already has some.
        Volatile.Write(ref atlasBakedEpoch, -1);
        SendAtlas();
    }

    void SendAtlas()
    {
        var baking = atlasBaking;
        // Stops for five reasons: no core, already sent, a bake still running, or this epoch
        // already baked.
        if (live == 0 || atlasSent || (baking is not null && !baking.IsCompleted) || Volatile.Read(ref atlasBakedEpoch) == worldEpoch) return;

        var watch = Stopwatch.StartNew();
        var capture = new SceneCapture();
        SceneModSystem.AddAtlas(api, capture, null);
        SceneModSystem.AddColourMaps(api, capture);
        SceneModSystem.AddBlendedLayers(api, capture);
        SceneModSystem.AddShineClasses(api, capture);
        // An empty atlas sends nothing; atlasSent stays false so a later trigger tries again.
        if (capture.AtlasPages.Count == 0 || capture.AtlasPages[0].Rgba.Length == 0) return;

        var readMs = watch.ElapsedMilliseconds;
        var handle = live;
        // The handle and epoch are captured so the worker can tell whether the core or the world
        // changed while it baked.
        var epoch = worldEpoch;
        // The bake runs on a worker; the main thread only reads the pages back.
        atlasBaking = Task.Run(() => BakeAndSendAtlas(handle, epoch, capture, watch, readMs));
    }

    /// <summary>
    /// Bakes the materials and hands them and the pages over together, under the native core's read lock.
    /// Runs on a worker.
    /// </summary>
    void BakeAndSendAtlas(IntPtr handle, int epoch, SceneCapture capture, Stopwatch watch, long readMs)
    {
        try
        {
            MaterialSidecar? sidecar = null;
            // Without a pack's sources the sidecar stays null, and the atlas goes over without
            // materials.
            if (MaterialSources.Get(packFolder) is { } sources)
            {
                var (baked, bakeReport) = MaterialBaker.Bake(capture, sources, false);
                sidecar = baked;
                api.Logger.Notification($"{LogPrefix}Materials from {packFolder}: {bakeReport.WithSurfaceMap} of {bakeReport.Entries} atlas entries authored, {bakeReport.WithBaseOverride} base colours replaced, {bakeReport.Emitters} emitters, {bakeReport.MetalByPath} metal by path, {bakeReport.Problems.Count} problems");
            }
            else api.Logger.Notification($"{LogPrefix}No material pack configured; the material contract's fallback applies everywhere.");

            var bakedMs = watch.ElapsedMilliseconds;
            nativeGate.EnterReadLock();
            try
            {
                // Checked under the read lock: a destroyed core or a left world means this result
                // belongs to nothing and is dropped.
                if (live != handle || epoch != worldEpoch) return;

                HandAtlasOver(capture, sidecar);
                // Written only after a handover that went through, so SendAtlas will not bake this
                // epoch again.
                Volatile.Write(ref atlasBakedEpoch, epoch);
            }
            finally { nativeGate.ExitReadLock(); }

            var sentMs = watch.ElapsedMilliseconds;

            // atlasSent and the page count are main-thread state, so they are set in a main-thread
            // task that checks the handle and epoch again.
            api.Event.EnqueueMainThreadTask(() =>
            {
                if (live != handle || epoch != worldEpoch) return;

                atlasSent = true;
                atlasPagesSent = capture.AtlasPages.Count;
                SendTint();
                api.Logger.Notification($"{LogPrefix}Atlas, materials and tint handed to the native core in {watch.ElapsedMilliseconds} ms: read back on the main thread {readMs} ms, baked {bakedMs - readMs} ms and handed over {sentMs - bakedMs} ms on a worker.");
            }, "vsrtx-atlas");
        }
        catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException or InvalidOperationException)
        {
            // Unreadable materials are a materials problem, not a render one: the atlas goes over without them.
            api.Logger.Error($"{LogPrefix}The block atlas's materials could not be baked; the atlas goes over without them. {e.Message}");
            // The fallback handover follows the same lock and the same handle and epoch checks as
            // the normal one.
            nativeGate.EnterReadLock();
            try
            {
                if (live == handle && epoch == worldEpoch) HandAtlasOver(capture, null);
            }
            finally { nativeGate.ExitReadLock(); }
            api.Event.EnqueueMainThreadTask(() =>
            {
                if (live == handle && epoch == worldEpoch) { atlasSent = true; atlasPagesSent = capture.AtlasPages.Count; SendTint(); }
            }, "vsrtx-atlas");
        }
    }

    /// <summary>
    /// Pins the pages (with the sidecar's base colour patches applied to a copy) and the material pages and
    /// hands them to the native core with the material table.
    /// </summary>
    unsafe void HandAtlasOver(SceneCapture capture, MaterialSidecar? sidecar)
    {
        var pageCount = capture.AtlasPages.Count;
        var pins = new List<GCHandle>();
        // Every pin is collected, so the finally can free them all after SetAtlas, even if a step
        // throws.
        IntPtr Pinned(Array array)
        {
            var pin = GCHandle.Alloc(array, GCHandleType.Pinned);
            pins.Add(pin);
            return pin.AddrOfPinnedObject();
        }

        try
        {
            var pagePtr = stackalloc byte*[pageCount];
            var normalPagePtr = stackalloc byte*[pageCount];
            var surfacePagePtr = stackalloc byte*[pageCount];
            var idPagePtr = stackalloc ushort*[pageCount];
            for (var page = 0; page < pageCount; page++)
            {
                var rgba = capture.AtlasPages[page].Rgba;
                // With a sidecar, each page is cloned before its base-colour patches are applied,
                // and its normal, surface and id pages are pinned too.
                if (sidecar is not null)
                {
                    // The capture's pixels are copied, not mutated.
                    rgba = (byte[])rgba.Clone();
                    foreach (var patch in sidecar.BasePatches)
                    {
                        if (patch.Page != page) continue;
                        // Copies a patch row by row into the page. A patch at (16, 32) on a
                        // 2048-wide page starts row 0 at byte offset (32 × 2048 + 16) × 4.
                        for (var row = 0; row < patch.Height; row++)
                            Buffer.BlockCopy(patch.Rgba, row * patch.Width * 4,
                                rgba, ((patch.Y + row) * capture.AtlasPages[page].Width + patch.X) * 4, patch.Width * 4);
                    }
                    normalPagePtr[page] = (byte*)Pinned(sidecar.NormalPages[page]);
                    surfacePagePtr[page] = (byte*)Pinned(sidecar.SurfacePages[page]);
                    idPagePtr[page] = (ushort*)Pinned(sidecar.IdPages[page]);
                }
                pagePtr[page] = (byte*)Pinned(rgba);
            }

            // The material table is empty without a sidecar; fixed over it then gives a null
            // pointer with a count of 0.
            var table = new LiveNative.Material[sidecar?.Materials.Count ?? 0];
            for (var i = 0; i < table.Length; i++)
                table[i] = LiveNative.MaterialOf(sidecar!.Materials[i]);

            fixed (LiveNative.Material* tableNative = table)
            {
                var materials = new LiveNative.Materials
                {
                    NormalPages = normalPagePtr,
                    SurfacePages = surfacePagePtr,
                    IdPages = idPagePtr,
                    Table = tableNative,
                    MaterialCount = (uint)table.Length,
                };
                // All pages share the first page's size. The materials block is passed only with a
                // sidecar and is null otherwise.
                LiveNative.SetAtlas(live, capture.AtlasPages[0].Width, capture.AtlasPages[0].Height, pageCount, pagePtr, sidecar is null ? null : &materials);
            }
        }
        finally
        {
            foreach (var pin in pins) pin.Free();
        }
    }

    /// <summary>
    /// A null native string becomes an empty one.
    /// </summary>
    internal static unsafe string Utf8(byte* utf8) => Marshal.PtrToStringUTF8((nint)utf8) ?? string.Empty;

    /// <summary>
    /// Paces at the start of the frame instead of after it (VS_RTX_PACE_AT_FRAME_START=1).
    /// </summary>
    sealed class PacerAtFrameStart(LiveLink owner) : IRenderer, IDisposable
    {
        /// <summary>
        /// Order -1 puts the pacing ahead of later renderers in the Before stage.
        /// </summary>
        public double RenderOrder => -1;

        public int RenderRange => 0;

        /// <summary>
        /// Adds to the value OnFrameDone set at the end of the previous frame, which already holds
        /// that frame's cap wait.
        /// </summary>
        public void OnRenderFrame(float deltaTime, EnumRenderStage stage) => LastPacingSleepMs += owner.Pace();

        public void Dispose() { }
    }

    /// <summary>
    /// What the constructor compares before adopting an early core; StartedAt dates the early start
    /// for the log.
    /// </summary>
    sealed record EarlyStart(IntPtr Handle, bool Overlay, int VertexMillions, long StartedAt);

    /// <summary>
    /// Integers only, so record equality is an exact compare and a repeat send can be skipped.
    /// </summary>
    readonly record struct QualitySnapshot(
        int EmitterBounces, int FoliageLevel, int NormalStrengthPercent, int GlassNormalStrengthPercent, int SolidGlass,
        int WaterWavePercent, int OceanWaves, int OceanWindPermille, int WaterScattering, int OceanMeshLevels,
        int OceanFoamPercent, int TranslucencyPercent, int ShineGroundPercent, int ShinePlantsPercent, int ShineWoodPercent,
        int ShineStonePercent, int ShineOtherPercent, int LightReuse, int LampBrightnessPercent, int RadianceCache,
        int ReuseLibrary, int ReuseTemporal, int ReuseSpatial, int ReuseHistoryFrames, int ReuseCandidates,
        int ReuseBrdfCandidate, int ReuseInitialVisibility, int ReuseBiasRays, int ReusePermutation, int ReuseSpatialSamples,
        int ReuseSpatialRadius, int ReuseDisocclusionBoost, int LightCandidates, int HeldLampSharePercent, int CacheResponsiveLamps,
        int CacheExtraRays, int PathsPerPixel, int RegirCellQuarters, int ParticleLayer, int WorldEdge,
        int SeaBluePercent, int RoughGlass, int GlassBodyLight, int ShadowLook, int WaterStepsPercent,
        int TorchKelvin, int LanternKelvin, int OilLampKelvin, int CandleKelvin, int FireKelvin,
        int CloudMeetsSeaAt, int HorizonCurveFrom, int WorldCurvePercent, int CloudPass, int BounceRate,
        int CloudLayers, int LightDistance, int CloudDistance, int CloudCurvePercent, int CloudQuality,
        int CloudStyle);

    /// <summary>
    /// Each setting beside the value actually sent, plus the optional echo distance, so
    /// DescribeExposure can show both.
    /// </summary>
    readonly record struct ExposureTerms(
        float BiasSetting, ToneMapping Tone, float Harshness, bool UnderWater, float UnderwaterStops,
        float EchoCut, double? EchoBlocks,
        float LowestSetting, float HighestSetting, float BiasSent, float LowestSent, float HighestSent,
        float NightVision, float FixedExposure);

    readonly record struct FogValues(float Density, float Min, Vec4f Colour)
    {
        /// <summary>
        /// The plain case, the game's fully blended fog, as AirFog uses it when no water modifier
        /// weighs in.
        /// </summary>
        public static FogValues Of(IAmbientManager ambient)
            => new(ambient.BlendedFogDensity, ambient.BlendedFogMin, ambient.BlendedFogColor);
    }
}
