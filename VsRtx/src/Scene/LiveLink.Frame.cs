/*
 * LiveLink's per-frame half. OnRenderFrame runs last in AfterFinalComposition: it follows the
 * world (unloads, view reach, atlas growth, tint), sends the settings that changed, steps the
 * handover from the loading screen to the traced view (and the world hold while shaders compile),
 * then fills the frame block (camera, sun and moon, exposure, fog, clouds, water, lights, weather,
 * perception) and hands it to the core, with the side channels (lightning, aurora, rifts, wave
 * swimming, bow spray) beside it. BuildDesc describes a core to create; a start and a frame share
 * the settings it reads.
 */
using System.Diagnostics;
using System.Globalization;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;
using Vintagestory.Common;
using VsRtx.Engine;
using VsRtx.Settings;

namespace VsRtx.Scene;

internal sealed partial class LiveLink
{
    /// <summary>Floats a cloud tile carries (CloudLink.ReadTiles' rows).</summary>
    const int CloudTileFloats = 9;
    /// <summary>How often the same cloud grid's tiles go over again, in milliseconds.</summary>
    const long CloudTilesEveryMs = 250;
    /// <summary>How long the view is held still before VS_RTX_LIVE_SHOT takes its picture.</summary>
    const long ShotAfterMs = 10000;

    /// <summary>The wave and wind clocks as VS_RTX_LIVE_SHOT froze them, so its picture can be taken again alike.</summary>
    (float wind, float windHigh, float water)? heldCounters;
    bool shotTaken;

    /// <summary>Describes a core to create from the settings: the window it draws to, its log, and its scene size.</summary>
    static unsafe LiveNative.LiveDesc BuildDesc(ICoreClientAPI api, RtxSettings settings, bool overlay, out int vertexMillions)
    {
        settings ??= RtxSettings.Defaults;
        // 0 leaves the scene size to the core, which fits it to the card.
        vertexMillions = settings.SceneVertexMillions;
        // Frame generation needs the swap chain built for it, so it is chosen at the start.
        StartupSwitch("VS_RTX_FSR3_FRAME_GENERATION", ref fsrSwitchByHand, settings.FrameGeneration == FrameGeneration.Fsr3);
        StartupSwitch("VS_RTX_DLSS_FRAME_GENERATION", ref dlssSwitchByHand, settings.FrameGeneration >= FrameGeneration.Dlss2x);
        // Over the game's window the core draws into it; its own window has no parent.
        var (display, surface) = overlay ? WaylandOverlay.Handles() : default;
        // Chunks around a view of this many blocks, each with its centre and edge parts, over the
        // map's height of 32-block chunks.
        int across = 2 * (ClientSettings.ViewDistance / 32) + 3;
        uint vertices = (uint)vertexMillions * 1_000_000u;
        return new LiveNative.LiveDesc
        {
            AbiVersion = LiveNative.AbiVersion,
            Flags = GamePresents ? LiveNative.FlagGamePresents : 0,
            ParentWindow = overlay && OperatingSystem.IsWindows() ? WindowHandle() : 0,
            Log = &OnNativeLog,
            MaxVertices = vertices,
            MaxIndices = vertices / 2 * 3,
            MaxChunks = (uint)(across * across * 16 * 2),
            WaylandDisplay = display,
            WaylandSurface = surface,
        };
    }

    /// <summary>The game window's native handle, where the platform has one.</summary>
    static unsafe nint WindowHandle()
        => Vintagestory.Client.ScreenManager.Platform is ClientPlatformWindows { window: not null } platform
            ? OpenTK.Windowing.GraphicsLibraryFramework.GLFW.GetWin32Window(platform.window.WindowPtr)
            : 0;

    public unsafe void OnRenderFrame(float deltaTime, EnumRenderStage stage)
    {
        if (live == 0 || api.World.Player?.Entity is null) return;
        EnsureLinks();
        FollowUnloads();
        FollowViewReach();
        FollowBlockAtlasGrowth();
        SendTint();
        RtxSettings chosen = settings?.Current ?? RtxSettings.Defaults;
        RtxSettings effective = settings?.Capabilities is { } capabilities ? ResolvedOnce(chosen, capabilities) : chosen;
        SendQuality(effective);
        SendFrameGeneration(effective);
        SendFrameGenerationHold();
        SendTerrainBudget(effective);

        LiveNative.Stats stats;
        if (LiveNative.GetStats(live, &stats) != 1) stats = default;
        long now = api.ElapsedMilliseconds;
        bool wanted = Visible;
        // The overlay flag follows the setting, as Visible says.
        visible = wanted || !overlay;
        // The test's cold compile counts as not ready, as PipelineCompiling says, so the cover stays and the world can be held.
        var step = handover.Update(now, wanted, stats.Failed != 0, stats.Chunks, stats.PendingChunks, stats.Ready != 0 && !TestColdCompiling, NearChunksShown(), worldHeld);
        if (step.Opened)
        {
            shownFrom = now;
            api.Logger.Notification(string.Create(CultureInfo.InvariantCulture,
                $"{LogPrefix}Handover: the traced view has the screen after {step.WaitedMs} ms ({step.Why}), {stats.Chunks} chunk units, {promotedNearCount} near chunks asked for first; {(levelFinalizedAt == 0 ? 0 : Stopwatch.GetElapsedTime(levelFinalizedAt).TotalMilliseconds):0} ms after the world finalized."));
        }
        bool shown = !overlay || (wanted && step.Shown && LayerReady(now));
        bool covering = overlay && wanted && !step.Shown && stats.Failed == 0;
        if (gui is not null)
        {
            gui.Wanted = wanted;
            gui.Covering = covering;
            gui.CoverText = covering ? PipelineText() : null;
            gui.OverlayShowing = shown && overlay;
            if (step.Shown) gui.LoadingHeld = false;
        }
        if (presenter is not null) presenter.Showing = shown;
        HoldWorld(step.ViewAlone, covering);
        viewOnScreen = shown;
        RtxWorldDraws.CoveredWindow = covering;
        if (handoverTrace && now - lastHandoverTraceMs >= 1000)
        {
            lastHandoverTraceMs = now;
            api.Logger.Notification(string.Create(CultureInfo.InvariantCulture,
                $"{LogPrefix}Handover trace: wanted {wanted}, shown {step.Shown}, alone {step.ViewAlone}, ready {stats.Ready}, {stats.Chunks} chunks, {stats.PendingChunks} pending, held {worldHeld}."));
        }

        var frame = new LiveNative.Frame();
        FillFrame(ref frame, effective, shown, deltaTime);
        LiveNative.SetFrame(live, &frame);
        aurora.Update(live, deltaTime);
        rifts.Update(live, deltaTime);
        waveSwimming.Frame(live);
        boatBows.Frame(live, deltaTime);
        SendClouds(effective, frame.CloudLevelY);
        if (now - lastStatsMs >= 60000)
        {
            lastStatsMs = now;
            api.Logger.Notification($"{LogPrefix}Live view: {Describe()}.");
        }
        TakeShotIfAsked(now, shown);
    }

    /// <summary>
    /// Whether the overlay may show: once the GUI layer is captured, so the game's GUI does not
    /// blink out, or after LayerWaitMs without it.
    /// </summary>
    bool LayerReady(long now)
    {
        if (gui is null || !gui.Supported || gui.Showing) return true;
        if (layerWaitFrom == 0) layerWaitFrom = now;
        return now - layerWaitFrom >= LayerWaitMs;
    }

    /// <summary>The helpers that follow the world each frame, made on the first one.</summary>
    void EnsureLinks()
    {
        wakes ??= new WakeLink(api);
        spotLights ??= new HandSpotLights(api, () => Entities);
        entityLights ??= new EntityLights(api);
        waveSwimming ??= new WaveSwimming(api);
        boatBows ??= new BoatBows(api);
        clouds ??= new CloudLink(api);
        cloudWeather ??= new CloudWeather();
        lightning ??= new LightningLink(api);
        aurora ??= new AuroraLink(api);
        rifts ??= new RiftLink(api);
        rain ??= new RainLink(api, rainColumns);
        perception ??= new Perception(api);
    }

    /// <summary>The share of the scene budget the near terrain keeps, sent when it changes.</summary>
    void SendTerrainBudget(RtxSettings effective)
    {
        int near = effective.FarTerrainShape == FarTerrainShape.Off ? 100 : 100 - effective.FarTerrainBudgetPercent;
        if (near == terrainBudgetSent) return;
        try { LiveNative.SetTerrainBudget(live, near); }
        catch (EntryPointNotFoundException) { }
        terrainBudgetSent = near;
    }

    unsafe void FillFrame(ref LiveNative.Frame frame, RtxSettings effective, bool shown, float deltaTime)
    {
        Vec3d eye = Snapshot.Eye;
        IGameCalendar calendar = api.World.Calendar;
        DefaultShaderUniforms uniforms = api.Render.ShaderUniforms;
        IAmbientManager ambient = api.Ambient;
        gameSeconds = calendar.TotalHours * 3600;

        (frame.CameraX, frame.CameraY, frame.CameraZ) = (eye.X, eye.Y, eye.Z);
        frame.Yaw = api.World.Player.CameraYaw;
        frame.Pitch = api.World.Player.CameraPitch;
        frame.VerticalFovDegrees = ViewFov.VerticalDegrees(api);
        // The sun and the moon where the time preview puts them, else where the world has them.
        double days = settings?.TimePreview?.TotalDays(calendar) ?? calendar.TotalDays;
        Vec3f sun = calendar.GetSunPosition(eye, days), moon = calendar.GetMoonPosition(eye, days);
        sun.Normalize();
        moon.Normalize();
        (frame.SunX, frame.SunY, frame.SunZ) = (sun.X, sun.Y, sun.Z);
        (frame.MoonX, frame.MoonY, frame.MoonZ) = (moon.X, moon.Y, moon.Z);
        frame.ClientWidth = api.Render.FrameWidth;
        frame.ClientHeight = api.Render.FrameHeight;
        var (logicalWidth, logicalHeight) = WaylandOverlay.LogicalSize();
        frame.LogicalWidth = logicalWidth > 0 ? logicalWidth : frame.ClientWidth;
        frame.LogicalHeight = logicalHeight > 0 ? logicalHeight : frame.ClientHeight;
        frame.Visible = shown ? 1 : 0;
        frame.DiffuseOnly = diffuseOnly ? 1 : 0;
        frame.DlssFeature = reference ? 0 : dlssOverride >= 0 ? dlssOverride : effective.Upscaler switch
        {
            Upscaler.DlssRayReconstruction => 1,
            Upscaler.DlssSuperResolution => 2,
            _ => 0,
        };
        frame.DlssMode = (int)effective.DlssMode;
        frame.MaxBounces = effective.MaxBounces;
        frame.ForceSdr = effective.HdrOutput == HdrOutput.ForceSdr ? 1 : 0;
        frame.PeakNits = effective.PeakNits;
        frame.PaperWhiteNits = effective.PaperWhiteNits;
        frame.UiWhiteNits = effective.UiWhiteNits;
        frame.DebugView = (int)effective.DebugView;
        frame.NoVsync = KeepSwap || api.Settings.Int["vsyncMode"] != 0 ? 0 : 1;

        // The wind sway, frozen for VS_RTX_LIVE_SHOT so its picture can be taken again alike.
        (float, float, float) counters = (uniforms.WindWaveCounter, uniforms.WindWaveCounterHighFreq, uniforms.WaterWaveCounter);
        if (windHeld) counters = heldCounters ??= counters;
        frame.WindEnabled = windWanted ? 1 : 0;
        frame.WindSpeed = uniforms.WindSpeed;
        (frame.WindWaveCounter, frame.WindWaveCounterHigh, frame.WaterWaveCounter) = counters;
        frame.WindRadius = ClientSettings.ViewDistance;
        (frame.WindReferenceX, frame.WindReferenceY, frame.WindReferenceZ) = (eye.X, eye.Y, eye.Z);
        // The stars turn once a day about a pole tilted halfway up the northern sky.
        (frame.NightSkyAxisX, frame.NightSkyAxisY, frame.NightSkyAxisZ) = (0f, MathF.Sqrt(0.5f), -MathF.Sqrt(0.5f));
        frame.NightSkyAngle = (float)(days % 1.0 * Math.Tau);
        frame.GameSeconds = gameSeconds;

        // Fog: the air's, and the water's as murk.
        frame.WeatherEnabled = effective.Fog ? 1 : 0;
        var fog = AirFog(ambient);
        float fogScale = effective.FogDensityPercent / 10f;
        frame.FogDensity = fog.Density * fogScale;
        frame.FogMin = fog.Min;
        (frame.FogColourR, frame.FogColourG, frame.FogColourB) = (fog.Colour.R, fog.Colour.G, fog.Colour.B);
        frame.FlatFogDensity = uniforms.FlatFogDensity * fogScale;
        frame.FlatFogY = uniforms.FlatFogStartYPos;
        frame.FogMurk = FogMurk(ambient, fog.Colour);
        int medium = MediumAt(eye);
        frame.CameraMedium = medium;
        frame.WaterMurkDensity = medium == 1 ? ambient.BlendedFogDensity * effective.UnderwaterMurkPercent / 50f : 0f;
        frame.WaterMurkMin = medium == 1 ? ambient.BlendedFogMin : 0f;
        Vec3f water = medium == 1 ? WaterAlbedo(ambient) : StandbyWaterAlbedo(eye);
        (frame.WaterMurkR, frame.WaterMurkG, frame.WaterMurkB) = (water.X, water.Y, water.Z);
        Vec3f sea = StandbyWaterAlbedo(eye);
        (frame.SeaTintR, frame.SeaTintG, frame.SeaTintB, frame.SeaTintA) = (sea.X, sea.Y, sea.Z, effective.SeaBluePercent / 100f);
        int spheres = Math.Min(6, Math.Min(uniforms.FogSphereQuantity, uniforms.FogSpheres?.Length / 8 ?? 0));
        frame.FogSphereCount = spheres;
        for (int i = 0; i < spheres; i++)
            for (int k = 0; k < 4; k++) frame.FogSpheres[i * 4 + k] = uniforms.FogSpheres[i * 8 + k];

        // Clouds and weather.
        frame.CloudsEnabled = CloudPass ? 1 : 0;
        frame.CloudDensity = Perception.CloudFade(effective, fog.Density);
        frame.CloudTime = (float)(api.InWorldEllapsedMilliseconds / 1000.0);
        lightning.CloudLift = effective.CloudHeight;
        frame.LightningFlash = lightning.Update(live, deltaTime);
        if (clouds.TryGetPlacement(out _, out float tileSize, out double originX, out double originZ, out float levelY, out _))
        {
            (frame.CloudTileSize, frame.CloudOriginX, frame.CloudOriginZ, frame.CloudLevelY) = (tileSize, originX, originZ, levelY);
            if (clouds.ReadSky(levelY, out var facts)) cloudWeather.Update(facts, deltaTime);
        }
        (frame.CloudWindX, frame.CloudWindZ, frame.CloudWindStrength, frame.CloudStorminess, frame.CloudSnow) =
            (cloudWeather.WindX, cloudWeather.WindZ, cloudWeather.WindStrength, cloudWeather.Storminess, cloudWeather.Snow);
        rain.Fill(ref frame, eye, deltaTime);
        frame.PuddleWetness *= effective.PuddlesPercent / 100f;

        // The picture.
        frame.VanillaLook = effective.VanillaLookPercent / 100f;
        frame.HighlightWhitening = effective.HighlightWhiteningPercent / 100f;
        frame.VanillaSky = effective.VanillaSkyPercent / 100f;
        if (calendar is GameCalendar game)
        {
            frame.SunsetMod = game.SunsetMod;
            Vec3f sunColour = TimePreview.SunColour(game, sun);
            (frame.VanillaSunR, frame.VanillaSunG, frame.VanillaSunB) = (sunColour.X, sunColour.Y, sunColour.Z);
        }
        frame.ToneCurve = (int)effective.ToneMapping;
        frame.AutoExposureBrighterSeconds = effective.AutoExposureBrighterSeconds;
        frame.AutoExposureDarkerSeconds = effective.AutoExposureDarkerSeconds;
        frame.AutoExposureSteadiness = effective.AutoExposureAdaptationPercent / 100f;
        frame.AutoExposureHighlightProtection = effective.AutoExposureHighlightProtectionPercent / 100f;
        frame.AgxMinEv = effective.AgxBlackPointStops;
        frame.AgxMaxEv = effective.AgxWhitePointStops;
        frame.DenoiserCeilingStops = effective.DenoiserCeilingStops;
        frame.WaterCaustics = !effective.WaterCaustics ? 0 : effective.CausticsLook == CausticsLook.Smooth ? 1 : 2;
        bool byDistance = !FullDetail && (DetailByDistance || effective.TerrainDetailByDistance);
        frame.DetailNearBlocks = byDistance ? 64 : 0;
        frame.DetailFarBlocks = byDistance ? ClientSettings.ViewDistance : 0;
        perception.Fill(ref frame, effective);
        if (nightVisionOverride is { } night) frame.NightVision = night;
        Expose(ref frame, effective, eye, medium == 1);

        // Lights near the eye: lenses held and worn, then other entities' lamps.
        bool probed = spotLights.ProbePoint(out float u, out float v);
        float probeU = 0, probeV = 0, depth = 0;
        if (probed && LiveNative.Probe(live, &probeU, &probeV, &depth) != 1) depth = 0;
        (frame.Probe[0], frame.Probe[1]) = (u, v);
        fixed (float* spots = frame.SpotLights)
        {
            int own = spotLights.Fill(spots, eye, probed, u, v, depth);
            frame.SpotLightCount = entityLights.Fill(spots, own, eye);
        }
        frame.LookOwnSpotLights = spotLights.OwnCount;
        fixed (float* wakesInto = frame.WaterWakes) frame.WaterWakeCount = wakes.Fill(wakesInto, eye);
        fixed (float* veils = frame.Veils) frame.VeilCount = EchoChambers.FillVeils(veils, eye);
    }

    /// <summary>The exposure's settings turned into what is sent, and kept beside them for DescribeExposure.</summary>
    void Expose(ref LiveNative.Frame frame, RtxSettings effective, Vec3d eye, bool underWater)
    {
        float harshness = effective.ToneMapping == ToneMapping.Standard ? effective.ReduceHarshnessPercent / 100f : 0f;
        float echoCut = EchoChambers.ExposureCeilingCut(eye, api.ElapsedMilliseconds);
        float bias = effective.ExposureBiasStops - harshness + (underWater ? effective.UnderwaterExposureStops : 0f);
        float highest = effective.AutoExposureHighestStops - harshness - echoCut;
        frame.Exposure = exposure;
        frame.ExposureBiasStops = bias;
        frame.AutoExposureLowestStops = effective.AutoExposureLowestStops;
        frame.AutoExposureHighestStops = highest;
        exposureTerms = new ExposureTerms(effective.ExposureBiasStops, effective.ToneMapping, harshness, underWater, effective.UnderwaterExposureStops,
            echoCut, EchoChambers.NearestBlocks(eye), effective.AutoExposureLowestStops, effective.AutoExposureHighestStops,
            bias, effective.AutoExposureLowestStops, highest, frame.NightVision, exposure);
    }

    /// <summary>The cloud deck's tiles, sent when the grid moves and a few times a second while it stands.</summary>
    unsafe void SendClouds(RtxSettings effective, float levelY)
    {
        clouds.Reach = effective.CloudDistance;
        if (!CloudPass || !clouds.TryGetPlacement(out int across, out float tileSize, out double originX, out double originZ, out _, out long grid)) return;
        long now = api.ElapsedMilliseconds;
        if (grid == cloudGridSent && now - cloudTilesSentAt < CloudTilesEveryMs) return;
        float[]? tiles = clouds.ReadTiles(across, 0f, SphereCloudFade(originX, originZ, tileSize, levelY));
        if (tiles is null) return;
        fixed (float* first = tiles)
        {
            if (LiveNative.SetCloudTiles(live, across, CloudTileFloats, first) != 1) return;
        }
        (cloudGridSent, cloudTilesSentAt) = (grid, now);
        cloudTilesSent++;
    }

    /// <summary>VS_RTX_LIVE_SHOT: once the view has had the screen a while, one picture to that file's name.</summary>
    unsafe void TakeShotIfAsked(long now, bool shown)
    {
        if (shotTaken || string.IsNullOrEmpty(shotFile) || !shown || shownFrom == 0 || now - shownFrom < ShotAfterMs) return;
        shotTaken = true;
        var path = System.Text.Encoding.UTF8.GetBytes(Path.ChangeExtension(Path.GetFullPath(shotFile), null) + '\0');
        fixed (byte* basePath = path)
        {
            var capture = new PhotoNative.Capture { StructSize = (uint)sizeof(PhotoNative.Capture), PathsPerPixel = 64, SettleFrames = 8, BasePath = basePath };
            bool begun;
            try { begun = PhotoNative.Take(live, &capture) == 1; }
            catch (EntryPointNotFoundException) { begun = false; }
            api.Logger.Notification($"{LogPrefix}VS_RTX_LIVE_SHOT: {(begun ? "taking the picture to " + shotFile : "the core did not take the picture")}.");
        }
    }
}
