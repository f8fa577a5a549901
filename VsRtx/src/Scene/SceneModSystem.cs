/*
 * Starts the live path-traced view, its helpers, the .vspt chat commands and the hotkeys, and
 * writes scene captures on request. StartPre can start the live link before the world exists.
 * StartClientSide then fills the store's block-cell sources, subscribes the store to chunk meshing
 * and removal, and builds the live link. The entity, outline, highlight, history-mask and photo
 * helpers reach that link only through delegates. Environment variables switch most pieces off one
 * by one. Capture adds the atlases, colour maps and blended-layer sub-ids to the store's regions
 * in one capture file; Dispose stops every helper, gives F12 back to the screenshot and
 * unsubscribes the store.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using VsRtx.Capture;
using VsRtx.Engine;
using VsRtx.Settings;

namespace VsRtx.Scene
{
    /// <summary>
    /// Loads only on the client, and only once EngineState reports the engine patched. The internal
    /// static Add* helpers take the client API and a capture as arguments and read no instance
    /// field, so they can fill a capture without this instance.
    /// </summary>
    public sealed class SceneModSystem : Vintagestory.API.Common.ModSystem
    {
        private const string LogPrefix = "[vspt] ";

        // Every source that poses entities into the live scene.
        private static IEnumerable<IPoseSource> PoseSources(Vintagestory.API.Client.ICoreClientAPI capi, Func<IntPtr> handle)
        {
            // Sources are added to EntityLink in the order they are yielded here, and they are
            // only built when StartLive enumerates this iterator. The handle goes in as a Func, so
            // the sources that take it fetch the live link's current handle when they call it
            // rather than a value fixed at construction.
            yield return new BlockRenderers(capi);
            yield return new ContentsRenderers(capi);
            yield return new KilnEmbers(capi);
            yield return new InsideBlock(capi);
            yield return new TextQuads(capi);
            yield return new RopeLink(capi);
            yield return new EchoChambers(capi, handle);
            // Decals stay on when the variable is unset or holds anything but exactly "0".
            if (Environment.GetEnvironmentVariable("VS_RTX_LIVE_DECALS") != "0")
            {
                yield return new DecalLink(capi, handle);
            }
        }

        /// <summary>
        /// Chunk meshes reach it through the RtxSeams events. Stats counts it, Capture filters its
        /// regions by radius, and it is cleared on leaving the world and in Dispose.
        /// </summary>
        private readonly SceneStore store = new SceneStore();
        /// <summary>
        /// Set first in StartClientSide; Highlight and Capture throw InvalidOperationException
        /// while it is still null.
        /// </summary>
        private ICoreClientAPI api;
        /// <summary>
        /// Null when the view is off or failed to start, so every command checks it. The hotkey
        /// handlers use it without a check because StartLive registers them only after it exists.
        /// </summary>
        private LiveLink live;
        private PhotoMode photo;
        private GcLatency gcLatency;
        private RamLedger ramLedger;
        private PauseCompaction pauseCompaction;
        /// <summary>
        /// Runs when the settings ask for raw mouse input, or when no SettingsModSystem exists; the
        /// Saved handler replaces or drops it when that setting flips.
        /// </summary>
        private MouseLook mouseLook;
        // While photo mode holds F12, the game's screenshot moves off it; Dispose puts it back.
        private HotKey movedScreenshot;
        private PerfLog perf;
        private AllocationProfile allocations;
        private LiveFrameGraph frameGraph;
        private EntityLink entities;
        private Recorder recorder;
        private OutlineLink outline;
        private HighlightLink highlights;
        private ChangedBlocks changedBlocks;
        private HeldParticles heldParticles;
        private EntityDrawHooks entityDrawHooks;
        /// <summary>
        /// Created even when the live view is not running, in which case its handle delegate yields
        /// 0; farterrain and farfaces answer that the mod has not started while this is null.
        /// </summary>
        private FarTerrainClient farTerrain;
        private LiveTestToggle testToggle;

        private const float BaseTextureSize = 32f;

        /// <summary>
        /// On a server, or without the engine patch, none of the start methods run.
        /// </summary>
        public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Client && EngineState.IsPatched;

        /// <summary>
        /// Runs before StartClientSide. It restarts the load timeline so later stamps count from
        /// here, and it may start the live link before the world exists. Recorder.WatchEarly runs
        /// unless the view is off or the recorder mode is "0" or "count"; StartClientSide calls
        /// StopWatchingEarly right after StartLive, so early watching covers only the span between
        /// the two.
        /// </summary>
        public override void StartPre(ICoreAPI api)
        {
            if (api is not ICoreClientAPI early) return;
            LoadTimeline.Reset();
            LoadTimeline.Stamp("mod pre-start");
            AtlasLimit.Apply(early);
            StartLiveEarly(early);
            string recorderMode = Environment.GetEnvironmentVariable("VS_RTX_LIVE_RECORDER");
            if (Environment.GetEnvironmentVariable("VS_RTX_LIVE") != "off" && recorderMode != "0" && recorderMode != "count")
                Recorder.WatchEarly();
        }

        /// <summary>
        /// Skipped when VS_RTX_LIVE is "off" or VS_RTX_LIVE_EARLY is "0". The settings are read
        /// straight from vspt.json in the mod config folder. The second argument to StartEarly
        /// follows the same rule as StartLive: true unless the mode is "window" and the game does
        /// not present.
        /// </summary>
        private void StartLiveEarly(ICoreClientAPI capi)
        {
            string liveMode = Environment.GetEnvironmentVariable("VS_RTX_LIVE") ?? "overlay";
            if (liveMode == "off" || Environment.GetEnvironmentVariable("VS_RTX_LIVE_EARLY") == "0") return;
            var paths = LivePaths.Load(ModInventory.OwnFolder(this), capi, out _);
            if (paths is null) return; // the later start words it
            paths.ApplyEnvironment();
            AssetPrefetch.ReadFile(capi.Logger, paths.Pack);
            var settings = SettingsFile.Load(Path.Combine(Vintagestory.API.Config.GamePaths.ModConfig, "vspt.json")).Settings;
            try
            {
                // Only these four failures are caught, so any other exception still escapes
                // StartPre.
                LiveLink.StartEarly(capi, paths, liveMode != "window" || LiveLink.GamePresents, settings);
            }
            catch (Exception error) when (error is InvalidOperationException or DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
            {
                // Logged only as a notification, because StartLive still builds its own LiveLink
                // later and logs an error there if that fails too.
                capi.Logger.Notification(LogPrefix + "Live view: not started early: " + error.Message);
            }
        }

        /// <summary>
        /// The api field is set before anything else because Highlight, Capture and the command
        /// handlers read it. StartLive comes before MenuView, FarTerrainClient, auto capture and
        /// the test highlight, whose delegates read live. Recorder.StopWatchingEarly follows
        /// StartLive, which installs the full recorder.
        /// </summary>
        public override void StartClientSide(ICoreClientAPI api)
        {
            ArgumentNullException.ThrowIfNull(api);
            this.api = api;
            LoadTimeline.Stamp("mod start");
            MainThreadAffinity.ApplyIfWanted(api);
            GlErrorTrace.StartIfAsked(api);
            var settingsModSystem = api.ModLoader.GetModSystem<SettingsModSystem>();
            // The "?? true" turns raw mouse input on when no settings system is loaded.
            if (settingsModSystem?.Current.RawMouseInput ?? true) mouseLook = MouseLook.Start(api);
            if (settingsModSystem is not null) settingsModSystem.Saved += (before, after) =>
            {
                // Only a change of RawMouseInput matters here. The old MouseLook is disposed
                // before a new one starts, and the field is nulled when the setting turns off.
                if (before.RawMouseInput == after.RawMouseInput) return;
                mouseLook?.Dispose();
                mouseLook = after.RawMouseInput ? MouseLook.Start(api) : null;
                if (!after.RawMouseInput) api.Logger.Notification(LogPrefix + "Mouse look: the cursor's, as vanilla (VSPT mouse input off)");
            };
            gcLatency = new GcLatency(api);
            ramLedger = RamLedger.Start(api);
            pauseCompaction = PauseCompaction.Start(api);
            store.Sunlight = new Sunlight(api);
            // The mod's own block cells
            store.Lanterns = new LanternCells(api);
            store.OilLamps = new OilLampCells(api);
            store.Firepits = new FirepitCells(api);
            store.JonasLamps = new JonasLampCells(api);
            store.Water = new ContainerWater(api);
            store.Plaques = new PlaqueCells(api);
            // Both handlers are removed again in Dispose; LeaveWorld clears the store so that one
            // world's meshes never carry into the next.
            RtxSeams.ChunkMeshes += store.OnChunkMeshes;
            RtxSeams.ChunkRemoved += store.OnChunkRemoved;
            api.Event.LeaveWorld += store.Clear;
            // With auto capture named, recording is on from joining, so StartAutoCapture can write
            // without the redraw that CaptureWhenRecorded otherwise forces.
            store.Recording = !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("VS_RTX_AUTOCAPTURE"));

            var parsers = api.ChatCommands.Parsers;
            // The handle delegate yields 0 while there is no live link.
            var cloudDebug = new CloudDebug(api, () => live?.Handle ?? 0);
            // Each handler reads its arguments by index, in WithArgs order. Optional ints arrive
            // as 0 when omitted and optional words as null, which the handlers take to mean no
            // argument; for capture, radius 0 means every region.
            SetupModSystem.AddCommand(api, api.ChatCommands.Create("vspt")
                .WithDescription("VSPT"))
                .BeginSubCommand("report").WithDescription(Tr.Get("Package your logs and settings into one zip to send with a bug report"))
                    .HandleWith(_ =>
                    {
                        // Returns at once; the report's later progress is posted to chat through
                        // the callback.
                        ReportExport.Start(api, message => SetupChat.Say(api, message));
                        return TextCommandResult.Success(Tr.Get("Making a VSPT report..."));
                    })
                .EndSubCommand()
                .BeginSubCommand("stats").WithDescription("What the renderer-owned scene currently holds")
                    .HandleWith(_ => TextCommandResult.Success(Stats()))
                .EndSubCommand()
                .BeginSubCommand("live").WithDescription("State of the live path traced view")
                    .HandleWith(_ => TextCommandResult.Success(live?.Describe() ?? "The live view is not running; see the log."))
                .EndSubCommand()
                .BeginSubCommand("capture")
                .WithDescription("Write the scene to a capture file. Radius is in chunks around the player; 0 means everything")
                .WithArgs(parsers.OptionalWord("name"), parsers.OptionalInt("radius", 0))
                    .HandleWith(args => CaptureWhenRecorded(args.Parsers[0].GetValue() as string, (int)args.Parsers[1].GetValue()!))
                .EndSubCommand()
                // What the far field holds, and the same probe around wherever you stand
                .BeginSubCommand("farterrain")
                .WithDescription("What the far field holds, and the sampled column at your position beside the terrain the world actually has. The radius in blocks compares a square around you")
                .WithArgs(parsers.OptionalInt("radius", 0))
                    .HandleWith(args => FarTerrain((int)args.Parsers[0].GetValue()!))
                .EndSubCommand()
                // How the far terrain's slopes shade their faces
                .BeginSubCommand("farfaces")
                .WithDescription("How the far terrain's slopes shade their faces: vanilla (the game's shading per facing, baked), lit (each face's normal, lit by the sun) or plain. No argument says which")
                .WithArgs(parsers.OptionalWord("mode"))
                    .HandleWith(args => farTerrain is null
                        ? TextCommandResult.Error("The mod has not started.")
                        : farTerrain.Faces((string)args.Parsers[0].GetValue()!))
                .EndSubCommand()
                .BeginSubCommand("photo").WithDescription(Tr.Get("Photo mode: the player's own view over a world held still, and DLAA stills in vspt/photos (F12 does the same)"))
                    .HandleWith(_ => photo?.Toggle()
                        ?? TextCommandResult.Error(Tr.Get("Photo mode needs the live view; see the log.")))
                .EndSubCommand()
                // The material maps and rules mods and texture packs ship, and what is wrong
                // with them (docs/modding-materials.md).
                .BeginSubCommand("materials").WithDescription("The material maps and rules that mods and texture packs ship, and what is wrong with them (docs/modding-materials.md). 'all' lists every problem")
                    .WithArgs(parsers.OptionalWord("all"))
                    .HandleWith(args => TextCommandResult.Success(ModMaterials.Describe((string)args.Parsers[0].GetValue()! == "all")))
                .EndSubCommand()
                // The sea's waves driven with a wind of 0 (calm) to 4 in place of the weather's.
                // Not saved.
                .BeginSubCommand("waves").WithDescription("Drive the sea's waves with this wind, the game's 0 (calm) to 4, in place of the weather's, to compare them (docs/water.md, \"The ocean spectrum\"). 'off' gives them back to the weather; no argument says which. Not saved")
                    .WithArgs(parsers.OptionalWord("wind"))
                    .HandleWith(args => Waves((string)args.Parsers[0].GetValue()!))
                .EndSubCommand()
                .BeginSubCommand("clouds").WithDescription("The cloud pass's kinds of cloud forced everywhere to look at, one cover, its measuring switches, a dump of its maps, and 'reload' for its shaders (a change to their bindings or constants still needs a full deploy). Docs/cloud-pass.md, \"Debugging the clouds\". No argument lists them. Not saved")
                    .WithArgs(parsers.OptionalAll("what"))
                    .HandleWith(args => cloudDebug.Run((string)args.Parsers[0].GetValue()!))
                .EndSubCommand()
                .BeginSubCommand("probe").WithDescription("What the sea's waves make of the column you are in (docs/water.md, \"The shore\"): the game's oceanity there, the oceanity the waves use, the shore's calm, the share of the waves let rise, and the surface's height. Under Ocean waves' Waves near you")
                    .HandleWith(_ => Probe())
                .EndSubCommand()
                .BeginSubCommand("exposure").WithDescription("What auto exposure is doing (docs/hdr.md, \"Exposure\"): what the meter reads, the exposure it asks for, the floor and ceiling and which holds it, the exposure in use, and every stop the mod adds to your settings, and why")
                    .HandleWith(_ => live is not null
                        ? TextCommandResult.Success(live.DescribeExposure())
                        : TextCommandResult.Error("The live view is not running; see the log."))
                .EndSubCommand()
                // For checking that the view draws what SystemHighlightBlocks would:
                // a cube of that many blocks around the one the player is looking at; 0 clears it again.
                .BeginSubCommand("highlight")
                .WithDescription("Highlight a cube of blocks around the one you are looking at, or clear it with a size of 0. For checking that the view draws what SystemHighlightBlocks would")
                .WithArgs(parsers.OptionalInt("size", 0))
                    .HandleWith(args => Highlight((int)args.Parsers[0].GetValue()!))
                .EndSubCommand();

            api.Logger.Notification("[vspt] Scene layer active; subscribed to the engine seams.");
            // Both test hooks read HasTakenScreen through a delegate, so they see a live link that
            // StartLive builds later.
            LiveTestSecondWorld.WorldStarted(api, () => live?.HasTakenScreen == true);
            LiveTestViewOff.WorldStarted(api, () => live?.HasTakenScreen == true, () => { if (live is not null) live.Visible = false; });
            StartHeldParticles(api);
            if (Environment.GetEnvironmentVariable("VS_RTX_ENTITY_DRAW_HOOKS") != "0")
            {
                entityDrawHooks = new EntityDrawHooks(api);
            }
            ChandelierFlames.Start(api);
            ParticleLight.Start(api);
            FireParticles.Start(api);
            EchoChambers.Start(api);
            PlaqueCells.Start(api);
            ModMaterials.Scan(api);
            StartLive(api);
            Recorder.StopWatchingEarly();
            MenuView.AttachWorld(api, () => live?.Handle ?? 0, () => live?.Visible == true, () => live?.HasTakenScreen == true);
            farTerrain = new FarTerrainClient(api, () => live?.Handle ?? 0);
            StartAutoCapture(api);
            StartTestHighlight(api);
        }

        // Where the view thinks the sea's top is under the player's feet (docs/water.md,
        // "The shore").
        private unsafe TextCommandResult Probe()
        {
            // The native probe writes up to six floats and returns how many it wrote; fewer than
            // six means no reading yet. As read below: [0] at 0.5 or more means the waves have a
            // sea here, [1] is the surface height, [2] the game's oceanity (negative when there is
            // no sea-level water top), [3] the waves' oceanity, [4] the shore's calm, and [5] a
            // fraction shown as a percentage, so 0.35 prints 35%.
            if (live is null || live.Handle == 0)
                return TextCommandResult.Error("The live view is not running; see the log.");
            float* measured = stackalloc float[6];
            int floats;
            // A native library without this entry point is reported as too old, not thrown.
            try { floats = LiveNative.OceanProbe(live.Handle, measured, 6); }
            catch (EntryPointNotFoundException) { return TextCommandResult.Error("vspt_native.dll is older than this mod and has no probe. Deploy them together."); }
            if (floats < 6) return TextCommandResult.Error("Nothing read yet.");
            var at = api?.World.Player?.Entity?.Pos.XYZ;
            // Floor, not truncation: x -3.2 prints as -4, the block the player stands in.
            string place = at is null ? "here" : string.Create(CultureInfo.InvariantCulture, $"x {Math.Floor(at.X)}, z {Math.Floor(at.Z)}");
            if (measured[0] < 0.5f)
                return TextCommandResult.Success(string.Create(CultureInfo.InvariantCulture,
                    $"At {place} the waves have no sea: the game's oceanity there {(measured[2] < 0f ? "none (no sea-level water top)" : measured[2].ToString("0.00", CultureInfo.InvariantCulture))}. Ocean waves must be on Waves near you."));
            return TextCommandResult.Success(string.Create(CultureInfo.InvariantCulture,
                $"At {place}: the game's oceanity {measured[2]:0.00}, the waves' {measured[3]:0.00}, the shore's calm {measured[4]:0.00}, the waves let rise {measured[5] * 100f:0}% (the Waves setting aside), the surface at y {measured[1]:0.00}."));
        }

        // Drive, or stop driving, the sea's waves with a wind (docs/water.md, "The ocean spectrum").
        private TextCommandResult Waves(string? wind)
        {
            // With no argument it reports the current override; "off" clears it back to null.
            // Otherwise the text must parse in the invariant culture and land in 0..4 inclusive.
            // "1.5" sets 1.5, "1,5" fails the parse, "4.01" is refused, and "NaN" parses but fails
            // IsFinite. Only live.WaveWind changes, so nothing outlasts the session.
            if (live is null) return TextCommandResult.Error("The live view is not running; see the log.");
            if (wind is null)
            {
                if (live.WaveWind is not { } now) return TextCommandResult.Success("The sea's waves follow the weather's wind. '.vspt waves 1.5' drives them with a wind of 1.5 instead.");
                return TextCommandResult.Success(string.Create(CultureInfo.InvariantCulture, $"The sea's waves are driven by a wind of {now:0.##} (the game's 0 to 2 in its weather). '.vspt waves off' gives them back to the weather."));
            }
            if (wind == "off") { live.WaveWind = null; return TextCommandResult.Success("The sea's waves follow the weather's wind again."); }
            if (!float.TryParse(wind, NumberStyles.Float, CultureInfo.InvariantCulture, out float speed) || !float.IsFinite(speed) || speed < 0f || speed > 4f)
                return TextCommandResult.Error("A wind from 0 (calm) to 4, the game's units (its weather goes to about 2), or 'off'.");
            live.WaveWind = speed;
            return TextCommandResult.Success(string.Create(CultureInfo.InvariantCulture, $"The sea's waves are driven by a wind of {speed:0.##} until '.vspt waves off'."));
        }

        private void StartHeldParticles(ICoreClientAPI capi)
        {
            if (Environment.GetEnvironmentVariable("VS_RTX_HELD_PARTICLES") == "0") { return; }
            heldParticles = new HeldParticles(capi);
        }

        /// <summary>
        /// Each helper below is switched off by its own variable being "0". Each one captures the
        /// link in a local, so its delegates keep that instance even after Dispose nulls the field.
        /// </summary>
        private void StartLive(ICoreClientAPI capi)
        {
            string liveMode = Environment.GetEnvironmentVariable("VS_RTX_LIVE") ?? "overlay";
            if (liveMode == "off") { return; }
            var paths = LivePaths.Load(ModInventory.OwnFolder(this), capi, out string? stopped);
            if (paths is null) { capi.Logger.Notification(LogPrefix + "Live view off: " + stopped); return; }
            paths.ApplyEnvironment();
            try
            {
                // Drawing to the window requires the game to present one; otherwise window mode
                // would start and then watch a window nobody ever composites.
                live = new LiveLink(capi, paths,
                    liveMode != "window" || LiveLink.GamePresents,
                    Environment.GetEnvironmentVariable("VS_RTX_LIVE_START") == "1");
            }
            catch (Exception error) when (error is InvalidOperationException or DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
            {
                // On failure live stays null and nothing below is created (no hotkey, profiler or
                // helper), so the commands answer that the view is not running.
                capi.Logger.Error(LogPrefix + "Live view off: " + error.Message);
                return;
            }
            InputMethodBypass.Apply(capi);
            if (Environment.GetEnvironmentVariable("VS_RTX_GAME_PROFILE") != "0")
            {
                perf = new PerfLog(capi);
                allocations = AllocationProfile.StartIfWanted(capi);
            }
            {
                var link = live;
                var graphSettings = api.ModLoader.GetModSystem<SettingsModSystem>();
                // ProfileOneInFour is read on every call; without a settings system it counts as
                // false.
                frameGraph = new LiveFrameGraph(capi, () => link.Handle, () => link.Visible, () => graphSettings?.Current.ProfileOneInFour == true, () => link.ViewCapReason);
            }
            string recorderMode = Environment.GetEnvironmentVariable("VS_RTX_LIVE_RECORDER");
            // A recorder exists unless the mode is "0", and its third argument is false only for
            // "count". It is built before the entity link so it can be added as a pose source
            // below and handed StormFigures' flags.
            if (recorderMode != "0")
            {
                recorder = new Recorder(capi, live.Snapshot, recorderMode != "count");
                recorder.Install();
            }
            if (Environment.GetEnvironmentVariable("VS_RTX_LIVE_ENTITIES") != "0")
            {
                var link = live;
                entities = new EntityLink(capi, () => link.Handle, () => link.Visible, link.PackFolder);
                // The live link holds the entity link. The pose sources go in first, then
                // StormFigures, then the recorder last when there is one; the recorder's FlagsFor
                // reuses StormFigures' own.
                link.Entities = entities;
                foreach (var source in PoseSources(capi, () => link.Handle)) entities.AddSource(source);
                var stormFigures = new StormFigures(capi);
                entities.AddSource(stormFigures);
                if (recorder is not null)
                {
                    recorder.FlagsFor = stormFigures.FlagsFor;
                    entities.AddSource(recorder);
                }
            }
            if (Environment.GetEnvironmentVariable("VS_RTX_LIVE_OUTLINE") != "0")
            {
                var link = live;
                var recorded = recorder;
                // With no recorder, Recorded is always false.
                var guides = new VoxelGuides(capi, () => link.CameraPosition)
                {
                    Recorded = t => recorded?.DrewLines(t) == true,
                };
                // Outlines are hidden in photo mode. On each call More appends the recorder's
                // lines first, then the voxel guides, into the caller's list.
                outline = new OutlineLink(capi, () => link.Handle, () => link.Visible && !PhotoMode.Active, () => link.CameraPosition)
                {
                    More = into => { if (recorded is not null) into.AddRange(recorded.Lines); guides.Collect(into); },
                    OutlineRecorded = () => recorded?.DrewLines("sbo") == true,
                };
            }
            // The highlighted blocks' own outlines (docs/highlight.md).
            if (Environment.GetEnvironmentVariable("VS_RTX_LIVE_HIGHLIGHTS") != "0")
            {
                var link = live;
                highlights = new HighlightLink(capi, () => link.Handle, () => link.Visible && !PhotoMode.Active, () => link.CameraPosition);
            }
            if (Environment.GetEnvironmentVariable("VS_RTX_LIVE_HISTORY_MASK") != "0")
            {
                var link = live;
                var settings = api.ModLoader.GetModSystem<SettingsModSystem>();
                ChangeTrace.Start(capi);
                // The history mask stays on when no settings system exists. ChangeTrace starts
                // before ChangedBlocks.
                changedBlocks = new ChangedBlocks(capi, () => link.Handle, () => settings?.Current.HistoryMask ?? true);
                if (recorder is not null)
                {
                    var blocks = changedBlocks;
                    // When the recorder sees an animatable start, that block position is hidden in
                    // the history mask at once.
                    recorder.AnimatableStarted = pos => blocks.HideNow(pos);
                }
            }
            testToggle = LiveTestToggle.IfWanted(capi, () => live.Visible, on => live.Visible = on);
            {
                var link = live;
                // The player's own view over a world held still. F12 is the game's screenshot
                // key: the game's screenshot moves to Shift+F12 while this mod runs, and F12
                // still takes one while the path traced view is not shown.
                photo = new PhotoMode(capi,
                    () => link.Handle, () => link.Visible,
                    visible => link.Visible = visible,
                    () => link.CameraPosition);
                // Global, so F12 still reaches this handler outside the usual character-control
                // state.
                capi.Input.RegisterHotKey("vsptphoto", Tr.Get("VSPT: photo mode"), GlKeys.F12, HotkeyType.CharacterControls);
                var photoHotKey = capi.Input.GetHotKeyByCode("vsptphoto");
                photoHotKey.IsGlobalHotkey = true;
                var photoMapping = photoHotKey.CurrentMapping;
                // Shift+F12 alone is where the screenshot moves below, so a photo binding there
                // would clash; it goes back to the default F12.
                if (photoMapping.KeyCode == (int)GlKeys.F12 && photoMapping.Shift && !photoMapping.Ctrl && !photoMapping.Alt)
                    photoHotKey.CurrentMapping = photoHotKey.DefaultMapping.Clone(); // a Shifted binding from an earlier build coming back
                var screenshot = capi.Input.GetHotKeyByCode("screenshot");
                var screenshotMapping = screenshot?.CurrentMapping;
                // Only a screenshot bound to plain F12 is moved. A screenshot the user has rebound
                // stays put and movedScreenshot stays null, so Dispose leaves it alone.
                if (screenshot is not null && screenshotMapping is not null && screenshotMapping.KeyCode == (int)GlKeys.F12
                    && !screenshotMapping.Shift && !screenshotMapping.Ctrl && !screenshotMapping.Alt)
                {
                    // This mod wants F12; the game's screenshot moves to Shift+F12 until Dispose
                    // puts it back.
                    screenshot.DefaultMapping = new KeyCombination { KeyCode = (int)GlKeys.F12, Shift = true };
                    screenshot.CurrentMapping = screenshot.DefaultMapping.Clone();
                    movedScreenshot = screenshot;
                }
                capi.Input.SetHotKeyHandler("vsptphoto", _ =>
                {
                    // With photo mode off and the view missing or hidden, F12 calls the
                    // screenshot's own handler with its current mapping and returns that result,
                    // so a vanilla screenshot is still taken.
                    if (!PhotoMode.Active && (link.Handle == 0 || !link.Visible))
                        return capi.Input.GetHotKeyByCode("screenshot")?.Handler?.Invoke(capi.Input.GetHotKeyByCode("screenshot")!.CurrentMapping) == true;
                    // Refusals, and the message on entering photo mode, surface in chat.
                    var result = photo.Toggle();
                    // Checked after Toggle, so entering photo mode or a refusal prints its
                    // message, while leaving photo mode prints nothing.
                    if (result.Status == EnumCommandStatus.Error || PhotoMode.Active)
                        capi.ShowChatMessage("vspt: " + result.StatusMessage);
                    return true;
                });
            }
            capi.Input.RegisterHotKey("vspttoggle", Tr.Get("VSPT: path traced view on or off"), GlKeys.F8, HotkeyType.DevTool);
            capi.Input.SetHotKeyHandler("vspttoggle", _ =>
            {
                // Flips only visibility; the live link and its helpers keep running while hidden.
                live.Visible = !live.Visible;
                capi.ShowChatMessage("vspt: " + (live.Visible ? Tr.Get("path traced view on") : Tr.Get("path traced view off")));
                return true;
            });
            capi.Input.RegisterHotKey("vsptmaterials", Tr.Get("VSPT: materials on or off"), GlKeys.F7, HotkeyType.DevTool);
            capi.Input.SetHotKeyHandler("vsptmaterials", _ =>
            {
                // Silent: no chat message for this switch.
                live.DiffuseOnly = !live.DiffuseOnly;
                return true;
            });
            // F6: the accumulating reference against real-time.
            capi.Input.RegisterHotKey("vsptreference", Tr.Get("VSPT: real-time (DLSS) or the accumulating reference"), GlKeys.F6, HotkeyType.DevTool);
            capi.Input.SetHotKeyHandler("vsptreference", _ =>
            {
                live.Reference = !live.Reference;
                capi.ShowChatMessage("vspt: " + (live.Reference ? Tr.Get("accumulating reference") : Tr.Get("real-time")));
                return true;
            });
            // Alt+PageUp and Alt+PageDown, a third of a stop per press.
            capi.Input.RegisterHotKey("vsptbrighter", Tr.Get("VSPT: exposure up a third of a stop"), GlKeys.PageUp, HotkeyType.DevTool, true);
            capi.Input.SetHotKeyHandler("vsptbrighter", _ =>
            {
                // NudgeExposure returns the total offset in stops. The format puts a sign on it,
                // so one press up from 0 shows "+0.3", three show "+1.0", and exactly zero shows
                // "0".
                capi.ShowChatMessage("vspt: " + Tr.Format("exposure {0:+0.0;-0.0;0} stops", live.NudgeExposure(+1)));
                return true;
            });
            capi.Input.RegisterHotKey("vsptdarker", Tr.Get("VSPT: exposure down a third of a stop"), GlKeys.PageDown, HotkeyType.DevTool, true);
            capi.Input.SetHotKeyHandler("vsptdarker", _ =>
            {
                capi.ShowChatMessage("vspt: " + Tr.Format("exposure {0:+0.0;-0.0;0} stops", live.NudgeExposure(-1)));
                return true;
            });
            capi.Logger.Notification(LogPrefix + "Live view started (" + liveMode + "). F8 switches the ray traced view, F6 real-time or reference, F7 the materials, Alt+PageUp and Alt+PageDown the exposure.");
        }

        // Unattended bring-up: once the world exists and has meshed for a moment, persist and print
        // the same numbers the .vspt capture command would, then take a vanilla screenshot of what
        // the game drew in the same moment.
        private void StartAutoCapture(ICoreClientAPI capi)
        {
            string? name = Environment.GetEnvironmentVariable("VS_RTX_AUTOCAPTURE");
            if (string.IsNullOrWhiteSpace(name)) { return; }
            // A missing or non-integer radius falls back to 4 chunks.
            if (!int.TryParse(Environment.GetEnvironmentVariable("VS_RTX_AUTOCAPTURE_RADIUS"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int radius)) { radius = 4; }
            long lastUpdates = -1; int quietTicks = 0; long listener = 0;
            // Ticks every 1000 ms. Any tick with no player, an empty store or a changed update
            // count records the count and resets the quiet run, so the capture fires on the fifth
            // quiet tick after the tick that recorded the count, at least about six seconds. The
            // listener id is assigned before the first tick, so the delegate can unregister itself
            // and run only once.
            listener = capi.Event.RegisterGameTickListener(_ =>
            {
                if (capi.World.Player?.Entity is null || store.RegionCount == 0 || store.Updates != lastUpdates)
                {
                    lastUpdates = store.Updates; quietTicks = 0;
                    return;
                }
                if (++quietTicks < 5) { return; }
                capi.Event.UnregisterGameTickListener(listener);
                capi.Logger.Notification(LogPrefix + Stats());
                var result = Capture(name, radius);
                // True only when a screenshot hotkey and handler exist and the handler returned
                // true.
                bool screenshot = capi.Input.GetHotKeyByCode("screenshot")?.Handler?.Invoke(capi.Input.GetHotKeyByCode("screenshot")!.CurrentMapping) == true;
                capi.Logger.Notification(LogPrefix + (screenshot ? "Vanilla screenshot requested; it goes to " + Vintagestory.API.Config.GamePaths.Screenshots : "Could not request a vanilla screenshot."));
                capi.Logger.Notification("[vspt] Auto capture finished: " + result.Status);
            }, 1000);
        }

        public override void Dispose()
        {
            // Each helper is stopped and its field nulled, so a second Dispose does nothing more
            // for it. DropEarly is static and runs even when StartLive never built a link. The
            // live link stops after the helpers that read its handle. The store is unsubscribed
            // before it is cleared, and CrashSave.WaitForServer runs before the base class
            // disposes.
            mouseLook?.Dispose();
            mouseLook = null;
            gcLatency?.Dispose();
            gcLatency = null;
            ramLedger?.Dispose();
            ramLedger = null;
            pauseCompaction?.Dispose();
            pauseCompaction = null;
            LiveLink.DropEarly();
            photo?.Dispose();
            photo = null;
            if (movedScreenshot is not null)
            {
                // Back on F12, the current binding too where it is still the Shift+F12 set here.
                var mapping = movedScreenshot.CurrentMapping;
                // The default always returns to plain F12. The current binding is reset only while
                // it is still exactly Shift+F12 with no Ctrl or Alt, so any other binding the user
                // chose stays.
                bool restore = mapping.KeyCode == (int)GlKeys.F12 && mapping.Shift && !mapping.Ctrl && !mapping.Alt;
                movedScreenshot.DefaultMapping = new KeyCombination { KeyCode = (int)GlKeys.F12 };
                if (restore) movedScreenshot.CurrentMapping = movedScreenshot.DefaultMapping.Clone();
                movedScreenshot = null;
            }
            MenuView.DetachWorld();
            testToggle?.Dispose();
            testToggle = null;
            perf?.Dispose();
            allocations?.Dispose();
            allocations = null;
            perf = null;
            frameGraph?.Dispose();
            frameGraph = null;
            farTerrain?.Stop();
            farTerrain = null;
            heldParticles?.Dispose();
            heldParticles = null;
            entityDrawHooks?.Dispose();
            entityDrawHooks = null;
            changedBlocks?.Dispose();
            changedBlocks = null;
            ChangeTrace.Stop();
            highlights?.Dispose();
            highlights = null;
            outline?.Dispose();
            outline = null;
            entities?.Stop();
            entities = null;
            recorder?.Dispose();
            recorder = null;
            live?.Stop();
            live = null;
            RtxSeams.ChunkMeshes -= store.OnChunkMeshes;
            RtxSeams.ChunkRemoved -= store.OnChunkRemoved;
            store.Clear();
            CrashSave.WaitForServer();
            base.Dispose();
        }

        // Unattended check for the highlight path: after the world is up and the player
        // free, highlight a cube the way the command does.
        private void StartTestHighlight(ICoreClientAPI capi)
        {
            // Needs a positive integer size. The delay falls back to 8 seconds when it is missing,
            // unparsable, or not above zero.
            if (!int.TryParse(Environment.GetEnvironmentVariable("VS_RTX_LIVE_TEST_HIGHLIGHT"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int size) || size <= 0) return;
            double after = double.TryParse(Environment.GetEnvironmentVariable("VS_RTX_LIVE_TEST_HIGHLIGHT_AFTER"), NumberStyles.Float, CultureInfo.InvariantCulture, out double a) && a > 0 ? a : 8;
            long due = 0; long listener = 0;
            // Ticks every 500 ms. The first tick with a player sets the due time, for example 8
            // seconds from then as 8000 ms of elapsed time. The tick at or after that highlights
            // once, logs the result and unregisters.
            listener = capi.Event.RegisterGameTickListener(_ =>
            {
                if (capi.World.Player?.Entity is null) return;
                if (due == 0) { due = capi.ElapsedMilliseconds + (long)(after * 1000); return; }
                if (capi.ElapsedMilliseconds < due) return;
                capi.Event.UnregisterGameTickListener(listener);
                capi.Logger.Notification(LogPrefix + "Test highlight: " + Highlight(size).StatusMessage);
            }, 500);
        }

        private TextCommandResult FarTerrain(int radius)
        {
            if (farTerrain is null) return TextCommandResult.Error("The mod has not started.");
            // A probe error goes back unchanged; otherwise the far field's description and the
            // probe's message are joined on a newline.
            var probe = farTerrain.Probe(radius);
            return probe.Status != EnumCommandStatus.Error
                ? TextCommandResult.Success(farTerrain.Describe() + "\n" + probe.StatusMessage)
                : probe;
        }

        private TextCommandResult Highlight(int size)
        {
            var capi = api ?? throw new InvalidOperationException("The mod has not started.");
            var player = capi.World.Player;
            if (player is null) { return TextCommandResult.Error("No player yet."); }
            var blocks = new List<BlockPos>();
            if (size > 0)
            {
                // The block under the cursor; failing that, the block 4 ahead of the player at eye
                // height.
                BlockPos at = player.CurrentBlockSelection?.Position
                    ?? player.Entity.Pos.AheadCopy(4).XYZ.Add(player.Entity.LocalEyePos).AsBlockPos;
                // An odd size gives an exact cube: size 3 has half 1 and 27 blocks, and size 1 is
                // a single block. An even size rounds down, so size 4 also gives 27. A size of 0
                // or less leaves the list empty.
                int half = (size - 1) / 2;
                for (int dx = -half; dx <= half; dx++)
                    for (int dy = -half; dy <= half; dy++)
                        for (int dz = -half; dz <= half; dz++)
                            blocks.Add(at.AddCopy(dx, dy, dz));
            }
            // Always the same slot number, so each call takes the place of the previous cube, and
            // the empty list clears it.
            capi.World.HighlightBlocks(player, 1971, blocks, EnumHighlightBlocksMode.Absolute, EnumHighlightShape.Arbitrary);
            return TextCommandResult.Success(blocks.Count == 0 ? "Highlight cleared."
                : string.Create(CultureInfo.InvariantCulture, $"{blocks.Count} blocks highlighted."));
        }

        private string Stats()
        {
            // Totals sums meshes, vertices and triangles over every region the store holds.
            var (meshes, vertices, triangles) = store.Totals();
            return string.Create(CultureInfo.InvariantCulture, $"{store.RegionCount} chunk regions, {meshes} meshes, {vertices:N0} vertices, {triangles:N0} triangles. {store.Updates} updates and {store.Removals} removals since joining.");
        }

        // Recording is switched on for the capture: every loaded block is redrawn so its meshes
        // reach the store, and the capture is written a few seconds after the updates stop.
        private TextCommandResult CaptureWhenRecorded(string? name, int radiusChunks)
        {
            var capi = api ?? throw new InvalidOperationException("The mod has not started.");
            // When recording is already on, as under auto capture, the store already has the
            // meshes and the file is written at once.
            if (store.Recording) { return Capture(name, radiusChunks); }
            store.Recording = true;
            ((Vintagestory.Client.NoObf.ClientMain)capi.World).RedrawAllBlocks();
            long lastUpdates = -1; int quietTicks = 0; long listener = 0;
            // Ticks every 1000 ms. It waits until the update count holds for three ticks after the
            // tick that recorded it, with at least one region. It then writes the capture, posts
            // the result to chat, switches recording off and clears the store, so Stats afterwards
            // no longer counts these regions.
            listener = capi.Event.RegisterGameTickListener(_ =>
            {
                if (store.Updates != lastUpdates || store.RegionCount == 0)
                { lastUpdates = store.Updates; quietTicks = 0; return; }
                if (++quietTicks < 3) return;
                capi.Event.UnregisterGameTickListener(listener);
                var result = Capture(name, radiusChunks);
                capi.ShowChatMessage(result.StatusMessage);
                // Recording stops again once the capture is written.
                store.Recording = false; store.Clear();
            }, 1000);
            return TextCommandResult.Success("Meshing every loaded chunk again for the capture; it is written a few seconds after the last one arrives.");
        }

        internal static void AddColourMaps(ICoreClientAPI capi, SceneCapture capture)
        {
            // Season tint uniform inputs, captured once so that colour maps are replayable
            // (docs/colour-maps.md).
            var uniforms = capi.Render.ShaderUniforms;
            capture.SeasonRel = uniforms.SeasonRel;
            capture.SeasonTemperature = uniforms.SeasonTemperature;
            capture.SeaLevel = uniforms.SeaLevel;

            var atlas = capi.BlockTextureAtlas;
            // Atlas positions are UV fractions, so one 32-pixel texture spans 32 divided by the
            // atlas size: 32/4096 = 0.0078125 on a 4096-wide atlas.
            capture.BlockTextureSizeX = BaseTextureSize / atlas.Size.Width;
            capture.BlockTextureSizeY = BaseTextureSize / atlas.Size.Height;
            foreach (var pair in ((Vintagestory.Client.NoObf.ClientMain)capi.World).ColorMaps)
            {
                var map = pair.Value;
                // Maps kept outside the block atlas have no rectangle to record.
                if (!map.LoadIntoBlockTextureAtlas) { continue; }
                var position = atlas.Positions[map.BlockAtlasTextureSubId];
                // Padding is in pixels, so it is turned into UV by the atlas size and trimmed from
                // both sides. Padding 2 on a 4096-wide atlas is about 0.000488 per side, so the
                // width shrinks by about 0.000977.
                float padding = map.Padding / (float)atlas.Size.Width;
                float paddingY = map.Padding / (float)atlas.Size.Height;
                capture.ColourMaps.Add(new CaptureColourMap
                {
                    Code = pair.Key,
                    AtlasNumber = position.atlasNumber,
                    X = position.x1 + padding, Y = position.y1 + paddingY,
                    Width = position.x2 - position.x1 - 2f * padding, Height = position.y2 - position.y1 - 2f * paddingY,
                });
            }
        }

        internal static void AddBlendedLayers(ICoreClientAPI capi, SceneCapture capture)
        {
            // The blended-layer sprites: per block, its render pass, material and whether it is
            // a liquid, with the sub-ids of its textures.
            var blocks = new List<BlockTextures>();
            foreach (var block in capi.World.Blocks)
            {
                // Id 0 and blocks without textures are never listed.
                if (block is null || block.Id == 0 || block.Textures is null) continue;
                bool liquid = block.IsLiquid();
                string material = block.BlockMaterial.ToString();
                // Decided up front, which skips listing the sub-ids of blocks that would not be read.
                if (!BlendedLayer.IsClear(material) && !liquid && !BlendedLayer.Marks((int)block.RenderPass, material, liquid))
                    continue;
                var subIds = new List<int>();
                foreach (var texture in block.Textures.Values)
                    AddSubIds(texture?.Baked, subIds);
                blocks.Add(new BlockTextures((int)block.RenderPass, material, liquid, subIds));
            }
            // UnionWith into a set, so sub-ids added by an earlier call are not duplicated.
            capture.BlendedLayerSubIds.UnionWith(BlendedLayer.SubIds(blocks));
        }

        /// <summary>
        /// The seen set compares by reference and starts fresh for each top-level texture. It keeps
        /// one composite tree from visiting the same object twice, even where variants or tiles
        /// lead back to an object already seen.
        /// </summary>
        private static void AddSubIds(BakedCompositeTexture? baked, List<int> subIds)
            => AddSubIds(baked, subIds, new HashSet<BakedCompositeTexture>(ReferenceEqualityComparer.Instance));

        private static void AddSubIds(BakedCompositeTexture? baked, List<int> subIds, HashSet<BakedCompositeTexture> seen)
        {
            // Depth first: a texture's own sub-id, then each variant's tree, then each tile's.
            if (baked is null || !seen.Add(baked)) return;
            subIds.Add(baked.TextureSubId);
            foreach (var variant in baked.BakedVariants ?? Array.Empty<BakedCompositeTexture>())
                AddSubIds(variant, subIds, seen);
            foreach (var tile in baked.BakedTiles ?? Array.Empty<BakedCompositeTexture>())
                AddSubIds(tile, subIds, seen);
        }

        // Each block's pass and shine class, for the sub-ids it can draw with: metadata straight
        // off the client's own blocks.
        internal static void AddShineClasses(ICoreClientAPI capi, SceneCapture capture)
        {
            var blocks = new List<BlockTextures>();
            foreach (var block in capi.World.Blocks)
            {
                if (block is null || block.Id == 0 || block.Textures is null) continue;
                var subIds = new List<int>();
                foreach (var texture in block.Textures.Values)
                    AddSubIds(texture?.Baked, subIds);
                blocks.Add(new BlockTextures((int)block.RenderPass, block.BlockMaterial.ToString(), block.IsLiquid(), subIds));
            }
            // Unlike AddBlendedLayers, every textured block is listed here. Keys already in the
            // capture are overwritten by this call's values.
            foreach (var pair in ShineClasses.BySubId(blocks))
                capture.ShineClassBySubId[pair.Key] = pair.Value;
        }

        // The atlases as they are: the blocks atlas by default, or the one given. Every page of
        // it and every sprite's rectangle, with the texture names where the atlas keeps them;
        // the numbered ones stay empty rather than guessed.
        internal static void AddAtlas(ICoreClientAPI capi, SceneCapture capture, ITextureAtlasAPI? which = null)
        {
            var atlas = which ?? capi.BlockTextureAtlas;
            // Each page's pixels are read back from the GPU texture through RtxSeams, at the
            // page's own width and height.
            foreach (var page in atlas.AtlasTextures)
            {
                capture.AtlasPages.Add(new CaptureAtlasPage
                {
                    Width = page.Width,
                    Height = page.Height,
                    Rgba = RtxSeams.ReadTexturePixels(page.TextureId, page.Width, page.Height),
                });
            }
            var names = new Dictionary<int, string>();
            if (atlas is Vintagestory.Client.NoObf.TextureAtlasManager manager)
                foreach (var pair in manager.textureNamesDict) names[pair.Value] = pair.Key.ToString();
            var positions = atlas.Positions;
            for (int subId = 0; subId < positions.Length; subId++)
            {
                var entry = positions[subId];
                // Unused sub-ids have no position and are skipped rather than written as empty
                // rectangles.
                if (entry is null) continue;
                capture.AtlasEntries.Add(new CaptureAtlasEntry
                {
                    SubId = subId,
                    AtlasNumber = entry.atlasNumber,
                    X1 = entry.x1, Y1 = entry.y1, X2 = entry.x2, Y2 = entry.y2,
                    Location = names.GetValueOrDefault(subId, ""),
                });
            }
        }

        private TextCommandResult Capture(string? name, int radiusChunks)
        {
            var capi = api ?? throw new InvalidOperationException("The mod has not started.");
            var stopwatch = Stopwatch.StartNew();
            // Without a name the file is named by the UTC time in yyyyMMdd-HHmmss form. A name
            // holding any invalid file-name character is refused before anything is read.
            string saveName = string.IsNullOrWhiteSpace(name) ? DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) : name!;
            if (saveName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                return TextCommandResult.Error("That name cannot be used as a file name.");
            }
            var player = capi.World.Player.Entity;
            // The camera is the player's position plus the local eye offset, matching the eye used
            // for the radius filter below.
            var eye = player.Pos.XYZ.Add(player.LocalEyePos);
            var sun = capi.World.Calendar.SunPositionNormalized;
            var capture = new SceneCapture
            {
                GameVersion = "1.22.7",
                CreatedUtc = DateTime.UtcNow,
                Camera = new CaptureCamera { X = eye.X, Y = eye.Y, Z = eye.Z, Yaw = capi.World.Player.CameraYaw, Pitch = capi.World.Player.CameraPitch },
                SunX = sun.X, SunY = sun.Y, SunZ = sun.Z
            };
            AddAtlas(capi, capture);
            AddColourMaps(capi, capture);
            AddBlendedLayers(capi, capture);

            // Chunks are 32 blocks wide here. An eye at X 100 is chunk 3, so with radius 2 only
            // regions whose OriginX / 32 lies between 1 and 5 are kept, and the same test on Z
            // gives a square, not a circle. A radius of 0 or less keeps every region.
            int cx = (int)Math.Floor(eye.X / 32.0), cz = (int)Math.Floor(eye.Z / 32.0);
            capture.Regions.AddRange(store.Regions.Where(region =>
                radiusChunks <= 0 || (Math.Abs(region.OriginX / 32 - cx) <= radiusChunks && Math.Abs(region.OriginZ / 32 - cz) <= radiusChunks)));
            // FileMode.Create replaces an earlier capture of the same name; writes go through a 1
            // MiB buffer.
            string folder = capi.GetOrCreateDataPath(Path.Combine("vspt", "captures"));
            string path = Path.Combine(folder, saveName + ".vsrtxcap");
            using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20))
            {
                CaptureFormat.Write(capture, stream);
            }
            // Measured after the stream is closed. Size is shown in MiB, so 5242880 bytes prints
            // as 5.0.
            long bytes = new FileInfo(path).Length;
            string message = string.Create(CultureInfo.InvariantCulture, $"Wrote {capture.Regions.Count} regions, {capture.AtlasPages.Count} atlas pages, {capture.AtlasEntries.Count} atlas entries, {capture.ColourMaps.Count} colour maps, {bytes / 1048576.0:F1} MB in {stopwatch.ElapsedMilliseconds} ms: {path}");
            capi.Logger.Notification(LogPrefix + message);
            // One log line per render pass, sorted by the pass key.
            foreach (var pass in CaptureFormat.Summarise(capture).OrderBy(pair => pair.Key))
            {
                capi.Logger.Notification(string.Create(CultureInfo.InvariantCulture, $"{LogPrefix}  pass {(EnumChunkRenderPass)pass.Key}: {pass.Value.Item1} meshes, {pass.Value.Item2:N0} vertices, {pass.Value.Item3:N0} triangles"));
            }
            return TextCommandResult.Success(message);
        }
    }
}
