/*
 * Builds and refreshes the path tracing tab of the game's settings dialog in two passes.
 * AddElements lays out the page tabs, the optional time-of-day strip and the chosen page's rows,
 * and registers each section's reset. Composed then fills in the controls' values, tooltips and
 * greying from the current settings. Every control calls Change, which reads the settings, applies
 * one edit, normalises and writes them. Change then either patches the live controls or asks for a
 * full rebuild through Recompose, which queues the host's rebuild action on the main thread. The
 * chosen page, the removal confirmation and the report message live in fields, so they survive
 * each rebuild, while the list of resets is rebuilt on every pass.
 */
using System.Reflection;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using VsRtx.Settings;

namespace VsRtx.Scene.Gui;

/// <summary>
/// The path tracing page inside the game's own settings dialog, rebuilt whenever a change
/// alters which controls make sense.
/// </summary>
/// <remarks>
/// Four pages rather than one; the choice of page is held here and survives a rebuild.
/// </remarks>
public sealed class RtxSettingsTabContent
{
    /// <summary>One page of the dialog.</summary>
    private enum Page
    {
        Quality,
        Picture,
        Materials,
        Advanced
    }

    /// <summary>
    /// Array order is the tab order. Each tab's DataInt is its index here, and both AddElements and
    /// ShowPage map between index and page through this array, so the two directions of the mapping
    /// always agree.
    /// </summary>
    private static readonly (Page Page, string Name)[] Pages =
    [
        (Page.Quality, "Quality"),
        (Page.Picture, "Picture"),
        (Page.Materials, "Materials"),
        (Page.Advanced, "Advanced")
    ];

    // Done by reflection because the API keeps it non-public, and the slider otherwise fires on
    // every pixel of the drag - which rebuilds the dialog.
    private static readonly MethodInfo? TriggerOnlyOnMouseUp = typeof(GuiElementSlider).GetMethod(
        "TriggerOnlyOnMouseUp", BindingFlags.Instance | BindingFlags.NonPublic, null, [typeof(bool)], null);

    /// <summary>
    /// Used for the world's calendar, for queueing rebuilds on the main thread, and by the report
    /// and removal helpers.
    /// </summary>
    private readonly ICoreClientAPI capi;
    /// <summary>
    /// read and write are the only path to the settings. Every Change calls read again rather than
    /// keeping a copy, so each edit starts from what was last written.
    /// </summary>
    private readonly Func<RtxSettings> read;
    private readonly Action<RtxSettings> write;
    /// <summary>
    /// Called again on every build and compose, so what the machine supports is rechecked for the
    /// resolver's notes and for the frame generation menu.
    /// </summary>
    private readonly Func<RendererCapabilities> capabilities;
    /// <summary>
    /// Optional. When null, the view strip beside the tabs and the menu background slider are left
    /// out, the Display reset keeps that value, and PreviewHour does nothing.
    /// </summary>
    private readonly TimePreview? timePreview;
    /// <summary>
    /// The composer whose controls are live. It is set in Composed and cleared at the start of
    /// AddElements, so Change never patches controls of a composer that is being replaced.
    /// </summary>
    private GuiComposer? composed;
    /// <summary>
    /// The host's rebuild action, captured on each AddElements; Recompose always calls whichever
    /// one was given last.
    /// </summary>
    private Action? recomposeTab;
    /// <summary>
    /// Survives rebuilds. Tab clicks change it and recompose; ShowPage(string) changes it without a
    /// rebuild, so that choice takes effect at the next build.
    /// </summary>
    private Page page = Page.Quality;
    /// <summary>
    /// True between the first and second click of the removal. While it is true, AddAdvanced shows
    /// the confirm and keep buttons instead of the single remove button.
    /// </summary>
    private bool confirmingRemove;
    /// <summary>
    /// Null until a report is started; after that it replaces the default text of the report note.
    /// </summary>
    private string? reportMessage;

    /// <summary>
    /// Slider steps. A stored value between steps is rounded down to a step when its slider is set,
    /// by integer division then multiplication: a foam of 37 percent shows as 35. Peak nits round
    /// to the nearest step instead.
    /// </summary>
    private const int PeakStep = 25;
    /// <summary>
    /// Lowest stop of the paper and UI white sliders. That stop stands for taking the white from
    /// the display and is stored as 0 (see FromWhiteSlider).
    /// </summary>
    private const int WhiteFromDisplayStop = 79;
    private const int FogStep = 10;
    private const int NormalStrengthStep = 5;
    private const int TranslucencyStep = 5;
    private const int ShineStep = 5;
    private const int OceanFoamStep = 5;
    private const int WaterStepsStep = 25;
    private const int LampBrightnessStep = 25;
    private const int VanillaLookStep = 10;
    private const int SceneBudgetStep = 8;
    private const int HeldLampShareStep = 5;
    private const int MenuBackgroundStep = 10;
    private const int PerceptionStep = 10;
    /// <summary>
    /// Lowest stop of the light colour sliders, standing for the block's own colour; the settings
    /// store it as 0.
    /// </summary>
    private const int OwnLightColourStop = 900;

    /// <summary>96 steps, so the slider moves a quarter of an hour.</summary>
    private const int TimeOfDayStops = 96;

    /// <summary>
    /// Tabs sit at y 82 and are 30 high, so they end at 112; rows start at 116, just below. The
    /// view strip's switch uses the same top and height, so it lines up with the tabs.
    /// </summary>
    private const double FirstRowY = 82;
    private const double PageTabsHeight = 30;
    private const double RowsY = 116;

    // The menus' extra "off" entry, a value outside the enum.
    private const CausticsLook WaterCausticsOff = SettingsText.CausticsOff;
    /// <summary>
    /// The particle menu shows this entry while the particle layer is off, and the caustics menu
    /// shows the other while caustics are off. Either way the stored look is left untouched, so
    /// turning the feature back on brings that look back.
    /// </summary>
    private const SmoothParticleShapes SmoothParticlesOff = SettingsText.SmoothParticlesOff;

    /// <summary>The reset button of every section on the page, and what it resets.</summary>
    private readonly List<(string Setting, Func<RtxSettings, RtxSettings> Reset)> resets = [];

    public RtxSettingsTabContent(ICoreClientAPI capi, Func<RtxSettings> read,
        Action<RtxSettings> write, Func<RendererCapabilities> capabilities, TimePreview? timePreview = null)
    {
        // Every dependency except timePreview is required and checked here, so the other methods
        // call them without null checks.
        this.capi = capi ?? throw new ArgumentNullException(nameof(capi));
        this.read = read ?? throw new ArgumentNullException(nameof(read));
        this.write = write ?? throw new ArgumentNullException(nameof(write));
        this.capabilities = capabilities ?? throw new ArgumentNullException(nameof(capabilities));
        this.timePreview = timePreview;
    }

    /// <summary>Adds the page tabs, the current page's rows and the notes.</summary>
    public void AddElements(GuiComposer composer, Action recompose)
    {
        // Only composer is checked. recompose may be null, in which case Recompose queues a task
        // that does nothing.
        ArgumentNullException.ThrowIfNull(composer);

        // Cleared first, so a Change arriving before Composed runs only writes the settings and
        // does not patch controls from the previous build.
        composed = null;
        recomposeTab = recompose;
        // Cleared so section names restart at reset-0 and line up with the buttons this build
        // creates.
        resets.Clear();

        var settings = read();
        // Resolved against what the machine can do. Only its notes are used in this pass; Composed
        // uses the effective values.
        var resolved = SettingsResolver.Resolve(settings, capabilities());

        // The active tab is drawn in a clone of the font, coloured like an active button.
        var tabs = Pages.Select((p, i) => new GuiTab { Name = Tr.Get(p.Name), DataInt = i }).ToArray();
        var inactive = CairoFont.WhiteSmallishText();
        var active = CairoFont.WhiteSmallishText().Clone().WithColor(GuiStyle.ActiveButtonTextColor);
        // Narrower when the view strip shares the row.
        var pageTabsWidth = timePreview is null ? RowLayout.FullWidth : RowLayout.ColumnWidth;
        // ShowPage(int) receives the DataInt of each clicked tab.
        composer.AddHorizontalTabs(tabs, ElementBounds.Fixed(0, FirstRowY, pageTabsWidth, PageTabsHeight),
            ShowPage, inactive, active, "pages");
        // Highlights the current page's tab. The index found here equals that tab's DataInt, since
        // both come from the order of Pages.
        composer.GetHorizontalTabs("pages").activeElement = Array.FindIndex(Pages, p => p.Page == page);
        // Placed in the room the narrower tabs leave, starting at x 460.
        if (timePreview is not null) AddViewStrip(composer);

        // Rows start under the tabs, and the page methods place every control through this layout,
        // column by column.
        var rows = new RowLayout(composer, RowsY);
        // Only one page's rows exist at a time. Composed switches on the same field to set values
        // on exactly these controls, so the two switches must list the same pages.
        switch (page)
        {
            case Page.Quality: AddQuality(rows, settings); break;
            case Page.Picture: AddPicture(rows, settings); break;
            case Page.Materials: AddMaterials(rows); break;
            default: AddAdvanced(rows, settings); break;
        }

        // Example: with no notes, the single reassurance line gets 2 rows; with three notes joined
        // by newlines, the note gets 4 rows, one more than its lines.
        var notes = resolved.Notes.Count == 0
            ? Tr.Get("Everything chosen here can run on this machine.")
            : string.Join("\n", resolved.Notes);
        // The panel is fitted to the rows it was given.
        rows.Notes(notes, Math.Max(2, notes.Split('\n').Length + 1));
        rows.FitPanel();
    }

    /// <summary>Adds a column heading with a reset beside it, and remembers the button.</summary>
    private void Section(RowLayout rows, string heading,
        Func<RtxSettings, RtxSettings, RtxSettings> reset)
    {
        // Names run reset-0, reset-1 and so on, in the order sections are added, so each button's
        // name follows its position in resets.
        var name = "reset-" + resets.Count.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // A section returns its fields to the stock defaults with the player's current preset
        // applied, not to the bare defaults. The same function is stored here for ComposedResets
        // to test, and the button below runs it.
        resets.Add((name, s => reset(s, SettingsRules.ApplyPreset(RtxSettings.Defaults, s.Preset))));
        // Clicks always recompose, since a reset can change several rows and their greying at
        // once.
        rows.Heading(heading, (name, () => Change(s => reset(s,
            SettingsRules.ApplyPreset(RtxSettings.Defaults, s.Preset)), recompose: true)));
    }

    private void AddQuality(RowLayout rows, RtxSettings settings)
    {
        rows.Column(0);
        // Unlike the other sections, this reset then applies the default preset to the result, so
        // the preset is reset along with the listed fields.
        Section(rows, "Path tracing", (s, d) => SettingsRules.ApplyPreset(s with
        {
            RayTracing = d.RayTracing,
            EmitterLight = d.EmitterLight,
            LightReuse = d.LightReuse,
            FogDensityPercent = d.FogDensityPercent,
            ShadowLook = d.ShadowLook,
            WaterStepsPercent = d.WaterStepsPercent,
            OceanWaves = d.OceanWaves,
            OceanMeshLevels = d.OceanMeshLevels,
            WaterScattering = d.WaterScattering,
            OceanFoamPercent = d.OceanFoamPercent,
            SmoothParticleShapes = d.SmoothParticleShapes,
        }, RtxSettings.Defaults.Preset));
        rows.Switch(SettingsText.RayTracing, "rayTracing", on =>
        {
            Change(s => s with { RayTracing = on });
        });
        // Recomposes, since one preset can alter many rows at once.
        rows.DropDown(SettingsText.Preset, "preset", settings.Preset,
            SettingsText.PresetNames, v => Change(s => SettingsRules.ApplyPreset(s, v), recompose: true));
        // Goes through WithMaxBounces rather than a plain copy. Change then refreshes the preset
        // menu, the DLSS menu and this slider in place, without a rebuild.
        rows.Slider(SettingsText.Bounces, "bounces", v => Change(s => SettingsRules.WithMaxBounces(s, v)));
        rows.DropDown(SettingsText.EmitterLight, "emitterLight", settings.EmitterLight,
            SettingsText.EmitterLightNames, v => Change(s => s with { EmitterLight = v }));
        // Recomposes, because the light reuse choice decides whether the cache extra rays slider
        // is greyed.
        rows.DropDown(SettingsText.LightReuse, "lightReuse", settings.LightReuse,
            SettingsText.LightReuseNames, v => Change(s => s with { LightReuse = v }, recompose: true));
        // Recomposes for the same reason: the extra rays slider is greyed while the cache is off.
        rows.Switch(SettingsText.RadianceCache, "radianceCache", on =>
            Change(s => s with { RadianceCache = on }, recompose: true));
        rows.Slider(SettingsText.CacheExtraRays, "cacheExtraRays",
            v => Change(s => s with { CacheExtraRays = v }));
        rows.DropDown(SettingsText.FoliageRays, "foliageRays", settings.FoliageRays,
            SettingsText.FoliageRaysNames, v => Change(s => s with { FoliageRays = v }));
        // Recomposes so the fog density slider is greyed or freed to match.
        rows.Switch(SettingsText.Fog, "fog", on => Change(s => s with { Fog = on }, recompose: true));
        rows.Slider(SettingsText.FogDensity, "fogDensity",
            v => Change(s => s with { FogDensityPercent = v }));
        // Choosing the off entry clears only WaterCaustics and keeps CausticsLook. Any other
        // choice turns caustics on with that look.
        rows.DropDown(SettingsText.WaterCaustics, "waterCaustics",
            settings.WaterCaustics ? settings.CausticsLook : WaterCausticsOff,
            SettingsText.CausticsNames,
            v => Change(s => v == WaterCausticsOff
                ? s with { WaterCaustics = false }
                : s with { WaterCaustics = true, CausticsLook = v }, recompose: true));
        rows.DropDown(SettingsText.ShadowLook, "shadowLook", settings.ShadowLook,
            SettingsText.ShadowLookNames, v => Change(s => s with { ShadowLook = v }));
        rows.Slider(SettingsText.WaterSteps, "waterSteps",
            v => Change(s => s with { WaterStepsPercent = v }));
        rows.DropDown(SettingsText.OceanWaves, "oceanWaves", settings.OceanWaves,
            SettingsText.OceanWavesNames, v => Change(s => s with { OceanWaves = v }));
        rows.Slider(SettingsText.OceanMeshLevels, "oceanMeshLevels",
            v => Change(s => s with { OceanMeshLevels = v }));
        rows.Switch(SettingsText.WaterScattering, "waterScattering",
            on => Change(s => s with { WaterScattering = on }));
        rows.Slider(SettingsText.OceanFoam, "oceanFoam",
            v => Change(s => s with { OceanFoamPercent = v }));
        // Same pattern as caustics: the off entry clears ParticleLayer and leaves the chosen shape
        // stored. Unlike caustics, this menu does not recompose.
        rows.DropDown(SettingsText.SmoothParticles, "smoothParticles", settings.ParticleLayer
            ? settings.SmoothParticleShapes : SmoothParticlesOff, SettingsText.SmoothParticlesNames,
            v => Change(s => v == SmoothParticlesOff
                ? s with { ParticleLayer = false }
                : s with { ParticleLayer = true, SmoothParticleShapes = v }));
        rows.Column(1);
        // Resets only the four upscaling fields; the preset stays as chosen.
        Section(rows, "Upscaling", (s, d) => s with
        {
            Upscaler = d.Upscaler,
            DlssMode = d.DlssMode,
            FrameGeneration = d.FrameGeneration,
            FrameGenerationInMenus = d.FrameGenerationInMenus,
        });
        // Recomposes so the DLSS mode and frame generation menus are greyed to match the upscaler.
        rows.DropDown(SettingsText.Upscaler, "upscaler", settings.Upscaler,
            SettingsText.UpscalerNames, v => Change(s => s with { Upscaler = v }, recompose: true));
        // Goes through WithDlssMode. Change then refreshes the preset, DLSS and bounces controls
        // in place.
        rows.DropDown(SettingsText.DlssMode, "dlssMode", settings.DlssMode,
            SettingsText.DlssModeNames, v => Change(s => SettingsRules.WithDlssMode(s, v)));
        rows.DropDown(SettingsText.FrameGeneration, "frameGeneration", settings.FrameGeneration,
            SettingsText.FrameGenerationNames, v => Change(s => s with { FrameGeneration = v }, recompose: true));
        rows.Switch(SettingsText.FrameGenerationInMenus, "frameGenerationInMenus",
            on => Change(s => s with { FrameGenerationInMenus = on }));
        Section(rows, "World", (s, d) => s with
        {
            SceneVertexMillions = d.SceneVertexMillions,
            FarTerrainShape = d.FarTerrainShape,
            FarTerrainFaces = d.FarTerrainFaces,
            FarTerrainDistance = d.FarTerrainDistance,
            FarTerrainBudgetPercent = d.FarTerrainBudgetPercent,
            CloudDistance = d.CloudDistance,
            CloudHeight = d.CloudHeight,
            CloudCurvePercent = d.CloudCurvePercent,
            WorldCurvePercent = d.WorldCurvePercent,
            CloudLowLayer = d.CloudLowLayer,
            CloudMiddleLayer = d.CloudMiddleLayer,
            CloudHighLayer = d.CloudHighLayer,
            RainCurtains = d.RainCurtains,
            CloudQuality = d.CloudQuality,
            CloudStyle = d.CloudStyle,
            TerrainDetailByDistance = d.TerrainDetailByDistance,
            WorldEdge = d.WorldEdge,
        });
        rows.Slider(SettingsText.SceneBudget, "sceneBudget",
            v => Change(s => s with { SceneVertexMillions = v }));
        // Recomposes, because far terrain distance and budget are greyed while the shape is off.
        rows.DropDown(SettingsText.FarTerrainShape, "farTerrainShape",
            settings.FarTerrainShape, SettingsText.FarTerrainShapeNames,
            v => Change(s => s with { FarTerrainShape = v }, recompose: true));
        rows.DropDown(SettingsText.FarTerrainFaces, "farTerrainFaces",
            settings.FarTerrainFaces, SettingsText.FarTerrainFacesNames,
            v => Change(s => s with { FarTerrainFaces = v }));
        rows.Slider(SettingsText.FarTerrainDistance, "farTerrainDistance",
            v => Change(s => s with { FarTerrainDistance = v }));
        rows.Slider(SettingsText.TerrainBudget, "terrainBudget",
            v => Change(s => s with { FarTerrainBudgetPercent = v }));
        rows.Slider(SettingsText.CloudDistance, "cloudDistance",
            v => Change(s => s with { CloudDistance = v }));
        rows.Slider(SettingsText.CloudHeight, "cloudHeight",
            v => Change(s => s with { CloudHeight = v }));
        rows.Slider(SettingsText.CloudCurve, "cloudCurve",
            v => Change(s => s with { CloudCurvePercent = v }));
        rows.Switch(SettingsText.CloudLowLayer, "cloudLowLayer",
            on => Change(s => s with { CloudLowLayer = on }));
        rows.Switch(SettingsText.CloudMiddleLayer, "cloudMiddleLayer",
            on => Change(s => s with { CloudMiddleLayer = on }));
        rows.Switch(SettingsText.CloudHighLayer, "cloudHighLayer",
            on => Change(s => s with { CloudHighLayer = on }));
        rows.Switch(SettingsText.RainCurtains, "rainCurtains",
            on => Change(s => s with { RainCurtains = on }));
        rows.DropDown(SettingsText.CloudQuality, "cloudQuality", settings.CloudQuality,
            SettingsText.CloudQualityNames, v => Change(s => s with { CloudQuality = v }));
        rows.DropDown(SettingsText.CloudStyle, "cloudStyle", settings.CloudStyle,
            SettingsText.CloudStyleNames, v => Change(s => s with { CloudStyle = v }));
        rows.Slider(SettingsText.WorldCurve, "worldCurve",
            v => Change(s => s with { WorldCurvePercent = v }));
        rows.Switch(SettingsText.TerrainDetailByDistance, "terrainDetailByDistance",
            on => Change(s => s with { TerrainDetailByDistance = on }));
        rows.Switch(SettingsText.WorldEdge, "worldEdge",
            on => Change(s => s with { WorldEdge = on }));
    }

    private void AddMaterials(RowLayout rows)
    {
        rows.Column(0);
        // Materials rows need no settings here: this page has no menus, and the slider and switch
        // values are all set later in ComposedMaterials.
        Section(rows, "Surfaces", (s, d) => s with
        {
            NormalStrengthPercent = d.NormalStrengthPercent,
            TranslucencyPercent = d.TranslucencyPercent,
            PuddlesPercent = d.PuddlesPercent,
            LampBrightnessPercent = d.LampBrightnessPercent,
        });
        rows.Slider(SettingsText.NormalStrength, "normalStrength",
            v => Change(s => s with { NormalStrengthPercent = v }));
        rows.Slider(SettingsText.Translucency, "translucency",
            v => Change(s => s with { TranslucencyPercent = v }));
        rows.Slider(SettingsText.Puddles, "puddles",
            v => Change(s => s with { PuddlesPercent = v }));
        rows.Slider(SettingsText.LampBrightness, "lampBrightness",
            v => Change(s => s with { LampBrightnessPercent = v }));
        Section(rows, "Glass and ice", (s, d) => s with
        {
            GlassNormalStrengthPercent = d.GlassNormalStrengthPercent,
            SolidGlass = d.SolidGlass,
            RoughGlass = d.RoughGlass,
            GlassBodyLight = d.GlassBodyLight,
        });
        rows.Slider(SettingsText.GlassNormalStrength, "glassNormalStrength",
            v => Change(s => s with { GlassNormalStrengthPercent = v }));
        rows.Switch(SettingsText.SolidGlass, "solidGlass",
            on => Change(s => s with { SolidGlass = on }));
        rows.Switch(SettingsText.RoughGlass, "roughGlass",
            on => Change(s => s with { RoughGlass = on }));
        rows.Switch(SettingsText.GlassBodyLight, "glassBodyLight",
            on => Change(s => s with { GlassBodyLight = on }));
        rows.Column(1);
        Section(rows, "Shine", (s, d) => s with
        {
            ShineGroundPercent = d.ShineGroundPercent,
            ShinePlantsPercent = d.ShinePlantsPercent,
            ShineWoodPercent = d.ShineWoodPercent,
            ShineStonePercent = d.ShineStonePercent,
            ShineOtherPercent = d.ShineOtherPercent,
        });
        rows.Slider(SettingsText.ShineGround, "shineGround", v => Change(s => s with { ShineGroundPercent = v }));
        rows.Slider(SettingsText.ShinePlants, "shinePlants", v => Change(s => s with { ShinePlantsPercent = v }));
        rows.Slider(SettingsText.ShineWood, "shineWood", v => Change(s => s with { ShineWoodPercent = v }));
        rows.Slider(SettingsText.ShineStone, "shineStone", v => Change(s => s with { ShineStonePercent = v }));
        rows.Slider(SettingsText.ShineOther, "shineOther", v => Change(s => s with { ShineOtherPercent = v }));
        // A kelvin of 0 means the block's own colour.
        Section(rows, "Light colour", (s, d) => s with
        {
            TorchKelvin = d.TorchKelvin,
            LanternKelvin = d.LanternKelvin,
            OilLampKelvin = d.OilLampKelvin,
            CandleKelvin = d.CandleKelvin,
            FireKelvin = d.FireKelvin,
        });
        // Each colour slider stores FromLightColourSlider of its stop, so the bottom stop 900
        // becomes 0, while 1000 stays 1000.
        rows.Slider(SettingsText.TorchColour, "torchKelvin",
            v => Change(s => s with { TorchKelvin = FromLightColourSlider(v) }));
        rows.Slider(SettingsText.LanternColour, "lanternKelvin",
            v => Change(s => s with { LanternKelvin = FromLightColourSlider(v) }));
        rows.Slider(SettingsText.OilLampColour, "oilLampKelvin",
            v => Change(s => s with { OilLampKelvin = FromLightColourSlider(v) }));
        rows.Slider(SettingsText.CandleColour, "candleKelvin",
            v => Change(s => s with { CandleKelvin = FromLightColourSlider(v) }));
        rows.Slider(SettingsText.FireColour, "fireKelvin",
            v => Change(s => s with { FireKelvin = FromLightColourSlider(v) }));
    }

    /// <summary>
    /// The colour sliders' lowest stop, 900, is the block's own colour, stored as 0.
    /// </summary>
    private static int FromLightColourSlider(int stop) =>
        stop > OwnLightColourStop ? stop : SettingsRules.OwnLightColour;

    private void AddPicture(RowLayout rows, RtxSettings settings)
    {
        rows.Column(0);
        // MenuBackgroundPercent is reset only when the view strip exists, as only then is its
        // slider on this page. Otherwise the current value is kept, so that value alone never
        // makes this reset differ from the settings.
        Section(rows, "Display", (s, d) => s with
        {
            HdrOutput = d.HdrOutput,
            PeakNits = d.PeakNits,
            PaperWhiteNits = d.PaperWhiteNits,
            UiWhiteNits = d.UiWhiteNits,
            MenuBackgroundPercent = timePreview is null ? s.MenuBackgroundPercent : d.MenuBackgroundPercent,
            ExposureBiasStops = d.ExposureBiasStops,
            VanillaLookPercent = d.VanillaLookPercent,
            HighlightWhiteningPercent = d.HighlightWhiteningPercent,
            ReduceHarshnessPercent = d.ReduceHarshnessPercent,
            VanillaSkyPercent = d.VanillaSkyPercent,
        });
        // Recomposes, because the HDR choice decides whether peak and UI white can be adjusted.
        rows.DropDown(SettingsText.Hdr, "hdr", settings.HdrOutput,
            SettingsText.HdrNames, v => Change(s => s with { HdrOutput = v }, recompose: true));
        // Stored as it is. Stop 0 is shown by its tooltip as the display's own peak.
        rows.Slider(SettingsText.Peak, "peak", v => Change(s => s with { PeakNits = v }));
        // Both white sliders store through FromWhiteSlider: stop 79 becomes 0, and any higher stop
        // is kept, so 80 stays 80.
        rows.Slider(SettingsText.PaperWhite, "paperWhite",
            v => Change(s => s with { PaperWhiteNits = FromWhiteSlider(v) }));
        rows.Slider(SettingsText.UiWhite, "uiWhite",
            v => Change(s => s with { UiWhiteNits = FromWhiteSlider(v) }));
        // Only where the view strip is shown (see AddViewStrip).
        if (timePreview is not null)
            rows.Slider(SettingsText.MenuBackground, "menuBackground",
                v => Change(s => s with { MenuBackgroundPercent = v }, recompose: true));
        // The slider counts thirds of a stop: stop -9 stores -3 stops, and stop 2 stores about
        // 0.67.
        rows.Slider(SettingsText.ExposureBias, "exposureBias",
            v => Change(s => s with { ExposureBiasStops = v / 3f }));
        rows.Slider(SettingsText.VanillaLook, "vanillaLook",
            v => Change(s => s with { VanillaLookPercent = v }));
        rows.Slider(SettingsText.HighlightWhitening, "highlightWhitening",
            v => Change(s => s with { HighlightWhiteningPercent = v }));
        rows.Slider(SettingsText.ReduceHarshness, "reduceHarshness",
            v => Change(s => s with { ReduceHarshnessPercent = v }));
        rows.Slider(SettingsText.VanillaSky, "vanillaSky",
            v => Change(s => s with { VanillaSkyPercent = v }));
        Section(rows, "First person", (s, d) => s with
        {
            AvoidClip = d.AvoidClip,
            HandsInFront = d.HandsInFront,
            OwnBodyImmersive = d.OwnBodyImmersive,
            OwnBodyPlain = d.OwnBodyPlain,
            HeldItemParticles = d.HeldItemParticles,
        });
        rows.DropDown(SettingsText.AvoidClip, "avoidClip", settings.AvoidClip,
            SettingsText.AvoidClipNames, v => Change(s => s with { AvoidClip = v }));
        rows.Switch(SettingsText.HandsInFront, "handsInFront",
            on => Change(s => s with { HandsInFront = on }));
        rows.Switch(SettingsText.OwnBodyImmersive, "ownBodyImmersive",
            on => Change(s => s with { OwnBodyImmersive = on }));
        rows.Switch(SettingsText.OwnBodyPlain, "ownBodyPlain",
            on => Change(s => s with { OwnBodyPlain = on }));
        rows.Switch(SettingsText.HeldItemParticles, "heldItemParticles",
            on => Change(s => s with { HeldItemParticles = on }));
        Section(rows, "Tone mapping", (s, d) => s with
        {
            ToneMapping = d.ToneMapping,
            AgxBlackPointStops = d.AgxBlackPointStops,
            AgxWhitePointStops = d.AgxWhitePointStops,
        });
        // Recomposes so the AgX point sliders below appear or vanish with the curve.
        rows.DropDown(SettingsText.Tone, "toneMapping", settings.ToneMapping,
            SettingsText.ToneMappingNames, v => Change(s => s with { ToneMapping = v }, recompose: true));
        // Only under the curve they tune.
        if (settings.ToneMapping == ToneMapping.Agx)
        {
            // Tenths of a stop: stop -120 stores -12 stops.
            rows.Slider(SettingsText.AgxBlackPoint, "agxBlackPoint",
                v => Change(s => s with { AgxBlackPointStops = v / 10f }));
            rows.Slider(SettingsText.AgxWhitePoint, "agxWhitePoint",
                v => Change(s => s with { AgxWhitePointStops = v / 10f }));
        }

        rows.Column(1);
        Section(rows, "Whole-view effects", (s, d) => s with
        {
            PerceptionWarpPercent = d.PerceptionWarpPercent,
            PerceptionRustPercent = d.PerceptionRustPercent,
            PerceptionDrunkPercent = d.PerceptionDrunkPercent,
            PerceptionPsychedelicPercent = d.PerceptionPsychedelicPercent,
            PerceptionFrostPercent = d.PerceptionFrostPercent,
            PerceptionDamagePercent = d.PerceptionDamagePercent,
        });
        rows.Slider(SettingsText.PerceptionWarp, "perceptionWarp",
            v => Change(s => s with { PerceptionWarpPercent = v }));
        rows.Slider(SettingsText.PerceptionRust, "perceptionRust",
            v => Change(s => s with { PerceptionRustPercent = v }));
        rows.Slider(SettingsText.PerceptionDrunk, "perceptionDrunk",
            v => Change(s => s with { PerceptionDrunkPercent = v }));
        rows.Slider(SettingsText.PerceptionPsychedelic, "perceptionPsychedelic",
            v => Change(s => s with { PerceptionPsychedelicPercent = v }));
        rows.Slider(SettingsText.PerceptionFrost, "perceptionFrost",
            v => Change(s => s with { PerceptionFrostPercent = v }));
        rows.Slider(SettingsText.PerceptionDamage, "perceptionDamage",
            v => Change(s => s with { PerceptionDamagePercent = v }));
        Section(rows, "Water", (s, d) => s with
        {
            WaterWavePercent = d.WaterWavePercent,
            SeaBluePercent = d.SeaBluePercent,
            UnderwaterMurkPercent = d.UnderwaterMurkPercent,
            UnderwaterExposureStops = d.UnderwaterExposureStops,
        });
        rows.Slider(SettingsText.WaterWaves, "waterWaves",
            v => Change(s => s with { WaterWavePercent = v }));
        rows.Slider(SettingsText.SeaBlue, "seaBlue",
            v => Change(s => s with { SeaBluePercent = v }));
        rows.Slider(SettingsText.UnderwaterMurk, "underwaterMurk",
            v => Change(s => s with { UnderwaterMurkPercent = v }));
        // Thirds of a stop, as with the exposure bias above.
        rows.Slider(SettingsText.UnderwaterExposure, "underwaterExposure",
            v => Change(s => s with { UnderwaterExposureStops = v / 3f }));
        Section(rows, "Auto exposure", (s, d) => s with
        {
            AutoExposureAdaptationPercent = d.AutoExposureAdaptationPercent,
            AutoExposureHighlightProtectionPercent = d.AutoExposureHighlightProtectionPercent,
            AutoExposureLowestStops = d.AutoExposureLowestStops,
            AutoExposureHighestStops = d.AutoExposureHighestStops,
            AutoExposureBrighterSeconds = d.AutoExposureBrighterSeconds,
            AutoExposureDarkerSeconds = d.AutoExposureDarkerSeconds,
        });
        rows.Slider(SettingsText.AutoExposureAdaptation, "autoExposureAdaptation",
            v => Change(s => s with { AutoExposureAdaptationPercent = v }));
        rows.Slider(SettingsText.AutoExposureHighlightProtection, "autoExposureProtection",
            v => Change(s => s with { AutoExposureHighlightProtectionPercent = v }));
        // Both limits count thirds of a stop: stop -6 stores -2 stops.
        rows.Slider(SettingsText.AutoExposureLowest, "autoExposureLowest",
            v => Change(s => s with { AutoExposureLowestStops = v / 3f }));
        rows.Slider(SettingsText.AutoExposureHighest, "autoExposureHighest",
            v => Change(s => s with { AutoExposureHighestStops = v / 3f }));
        // Tenths of a second: stop 15 stores 1.5 seconds.
        rows.Slider(SettingsText.AutoExposureBrighter, "autoExposureBrighter",
            v => Change(s => s with { AutoExposureBrighterSeconds = v / 10f }));
        rows.Slider(SettingsText.AutoExposureDarker, "autoExposureDarker",
            v => Change(s => s with { AutoExposureDarkerSeconds = v / 10f }));
    }

    private void AddAdvanced(RowLayout rows, RtxSettings settings)
    {
        rows.Column(0);
        // Resets all fourteen light reuse fields, from the library switch to the light distance.
        Section(rows, "Light reuse (RTXDI)", (s, d) => s with
        {
            ReuseLibrary = d.ReuseLibrary,
            ReuseTemporal = d.ReuseTemporal,
            ReuseSpatial = d.ReuseSpatial,
            ReuseHistoryFrames = d.ReuseHistoryFrames,
            ReuseCandidates = d.ReuseCandidates,
            ReuseBrdfCandidate = d.ReuseBrdfCandidate,
            ReuseInitialVisibility = d.ReuseInitialVisibility,
            ReuseBiasRays = d.ReuseBiasRays,
            ReusePermutation = d.ReusePermutation,
            ReuseSpatialSamples = d.ReuseSpatialSamples,
            ReuseSpatialRadius = d.ReuseSpatialRadius,
            ReuseDisocclusionBoost = d.ReuseDisocclusionBoost,
            RegirCellQuarters = d.RegirCellQuarters,
            LightDistance = d.LightDistance,
        });
        rows.Switch(SettingsText.ReuseLibrary, "reuseLibrary",
            on => Change(s => s with { ReuseLibrary = on }));
        rows.Switch(SettingsText.ReuseTemporal, "reuseTemporal",
            on => Change(s => s with { ReuseTemporal = on }));
        rows.Switch(SettingsText.ReuseSpatial, "reuseSpatial",
            on => Change(s => s with { ReuseSpatial = on }));
        rows.Slider(SettingsText.ReuseHistoryFrames, "reuseHistoryFrames",
            v => Change(s => s with { ReuseHistoryFrames = v }));
        rows.Slider(SettingsText.ReuseCandidates, "reuseCandidates",
            v => Change(s => s with { ReuseCandidates = v }));
        rows.Switch(SettingsText.ReuseBrdfCandidate, "reuseBrdfCandidate",
            on => Change(s => s with { ReuseBrdfCandidate = on }));
        rows.Switch(SettingsText.ReuseInitialVisibility, "reuseInitialVisibility",
            on => Change(s => s with { ReuseInitialVisibility = on }));
        rows.Switch(SettingsText.ReuseBiasRays, "reuseBiasRays",
            on => Change(s => s with { ReuseBiasRays = on }));
        rows.Switch(SettingsText.ReusePermutation, "reusePermutation",
            on => Change(s => s with { ReusePermutation = on }));
        rows.Slider(SettingsText.ReuseSpatialSamples, "reuseSpatialSamples",
            v => Change(s => s with { ReuseSpatialSamples = v }));
        rows.Slider(SettingsText.ReuseSpatialRadius, "reuseSpatialRadius",
            v => Change(s => s with { ReuseSpatialRadius = v }));
        rows.Slider(SettingsText.ReuseDisocclusionBoost, "reuseDisocclusionBoost",
            v => Change(s => s with { ReuseDisocclusionBoost = v }));
        rows.Slider(SettingsText.RegirCellSize, "regirCellSize",
            v => Change(s => s with { RegirCellQuarters = v }));
        rows.Slider(SettingsText.LightDistance, "lightDistance",
            v => Change(s => s with { LightDistance = v }));
        // Packs the player's logs and settings into one zip for a bug report.
        rows.Heading("Bug reports");
        // MakeReport sets reportMessage and rebuilds, so the note below first shows progress and
        // then the result.
        rows.Buttons(("Package logs for a bug report", MakeReport));
        // Once a report has been started, its latest message replaces this default text.
        rows.Note(reportMessage
            ?? "One zip of your logs and settings, shown in Explorer to drag into Discord. Your Windows user name is left out. In a world: .vspt report.", 3);

        rows.Column(1);
        Section(rows, "Rays", (s, d) => s with
        {
            PathsPerPixel = d.PathsPerPixel,
            BounceRate = d.BounceRate,
            LightCandidates = d.LightCandidates,
            HistoryMask = d.HistoryMask,
        });
        rows.Slider(SettingsText.PathsPerPixel, "pathsPerPixel",
            v => Change(s => s with { PathsPerPixel = v }));
        rows.DropDown(SettingsText.BounceRate, "bounceRate", settings.BounceRate,
            SettingsText.BounceRateNames, v => Change(s => s with { BounceRate = v }));
        rows.Slider(SettingsText.LightCandidates, "lightCandidates",
            v => Change(s => s with { LightCandidates = v }));
        rows.Switch(SettingsText.HistoryMask, "historyMask",
            on => Change(s => s with { HistoryMask = on }));
        Section(rows, "Lamps and cache", (s, d) => s with
        {
            HeldLampSharePercent = d.HeldLampSharePercent,
            CacheResponsiveLamps = d.CacheResponsiveLamps,
        });
        rows.Slider(SettingsText.HeldLampShare, "heldLampShare",
            v => Change(s => s with { HeldLampSharePercent = v }));
        rows.Switch(SettingsText.CacheResponsiveLamps, "cacheResponsiveLamps",
            on => Change(s => s with { CacheResponsiveLamps = on }));
        Section(rows, "Debug", (s, d) => s with
        {
            DebugView = d.DebugView,
            DenoiserCeilingStops = d.DenoiserCeilingStops,
            TestEffect = d.TestEffect,
            ProfileOneInFour = d.ProfileOneInFour,
        });
        rows.DropDown(SettingsText.DebugView, "debugView", settings.DebugView,
            SettingsText.DebugViewNames, v => Change(s => s with { DebugView = v }));
        rows.Slider(SettingsText.DenoiserCeiling, "denoiserCeiling",
            v => Change(s => s with { DenoiserCeilingStops = v }));
        rows.DropDown(SettingsText.TestEffect, "testEffect", settings.TestEffect,
            SettingsText.TestEffectNames, v => Change(s => s with { TestEffect = v }));
        rows.Switch(SettingsText.ProfileOneInFour, "profileOneInFour",
            on => Change(s => s with { ProfileOneInFour = on }));

        // Last, so the one button that restarts the game is not where the player is clicking.
        rows.Heading("VSPT: Path Tracing");
        // Not part of any reset; no section lists UpdateChecks.
        rows.Switch(SettingsText.UpdateChecks, "updateChecks",
            on => Change(s => s with { UpdateChecks = on }));
        // Asks twice, since the removal restarts the game.
        if (confirmingRemove)
            rows.Buttons(("Remove and restart", RemoveNow), ("Keep it", () => ConfirmRemove(false)));
        else rows.Buttons(("Remove VSPT", () => ConfirmRemove(true)));
        // Stays the same in both removal states; only the buttons above change.
        rows.Note("Puts the game's own engine back and restarts. The mods stay installed; "
            + "your next world offers setup again.", 4);
    }

    private void ConfirmRemove(bool on)
    {
        // Switches between the single remove button and the confirm pair. A rebuild is needed
        // because those buttons are created in AddAdvanced.
        confirmingRemove = on;
        Recompose();
    }

    private void MakeReport()
    {
        // Shown at once, before the export starts.
        reportMessage = Tr.Get("Making the report...");
        Recompose();
        // The callback touches no controls directly. It stores the message, says it in chat and
        // queues a rebuild, so it works with whichever composer is live when it runs.
        ReportExport.Start(capi, message =>
        {
            reportMessage = message;
            // The same line in the chat, so the result outlives the dialog.
            SetupChat.Say(capi, message);
            Recompose();
        });
    }

    private void RemoveNow()
    {
        // Cleared first, so any later rebuild shows the single remove button again.
        confirmingRemove = false;
        SetupLauncher.Remove(capi, ModInventory.OwnFolderOfAssembly() ?? string.Empty);
    }

    /// <summary>
    /// A labelled time-of-day slider and a labelled menu see-through switch, beside the page tabs.
    /// </summary>
    private void AddViewStrip(GuiComposer composer)
    {
        var font = CairoFont.WhiteSmallishText();
        var name = Tr.Get(SettingsText.TimeOfDay.Name);
        var seeThrough = Tr.Get(SettingsText.MenuSeeThrough.Name);
        // Labels are measured so the slider takes whatever room the two labels leave between x 460
        // and the switch at 850.
        var nameWidth = TextWidth(font, name);
        var seeThroughWidth = TextWidth(font, seeThrough);

        const double top = 85;
        const double left = 460;
        const double rightEdge = 850;
        const double textGap = 10;
        var seeThroughOffset = rightEdge - textGap - seeThroughWidth;
        var sliderX = left + nameWidth + textGap;
        // Example with an 80-wide name and a 100-wide see-through label: the label starts at 850 -
        // 10 - 100 = 740, the slider starts at 460 + 80 + 10 = 550, and its width is 740 - 20 -
        // 550 = 170. The width never drops below 60.
        var sliderWidth = Math.Max(60, seeThroughOffset - 2 * textGap - sliderX);

        var timeBounds = ElementBounds.Fixed(left, top, nameWidth, 25);
        composer.AddStaticText(name, font, timeBounds);
        // The hover text covers the same area as the label, through a copy of its bounds.
        composer.AddHoverText(Tr.Get(SettingsText.TimeOfDay.Tooltip), CairoFont.WhiteSmallText(), 320,
            timeBounds.FlatCopy());
        // Release-only triggering is not applied here, so the preview follows the drag; the
        // handler returns true after every move.
        composer.AddSlider(stop =>
        {
            PreviewHour(stop);
            return true;
        }, ElementBounds.Fixed(sliderX, top + 1, sliderWidth, 20), "timeOfDay");

        var seeThroughLabelBounds = ElementBounds.Fixed(seeThroughOffset, top, seeThroughWidth, 25);
        composer.AddStaticText(seeThrough, font, seeThroughLabelBounds);
        composer.AddHoverText(Tr.Get(SettingsText.MenuSeeThrough.Tooltip), CairoFont.WhiteSmallText(),
            320, seeThroughLabelBounds.FlatCopy());
        // The switch sits at x 850, the edge the label is measured back from, at the tab row's top
        // and height. It recomposes so the menu background slider's greying follows it.
        composer.AddSwitch(on => Change(s => s with { MenuSeeThrough = on }, recompose: true),
            ElementBounds.Fixed(rightEdge, FirstRowY, PageTabsHeight, PageTabsHeight), "menuSeeThrough",
            PageTabsHeight, 4);
    }

    /// <summary>Width of <paramref name="text"/>, in the dialog's unscaled pixels.</summary>
    private static double TextWidth(CairoFont font, string text) =>
        Math.Ceiling(font.GetTextExtents(text).Width / RuntimeEnv.GUIScale + 6);

    /// <summary>
    /// Stop 0 hands the clock back to the world; any other stop previews that time of day.
    /// </summary>
    /// <param name="stop">0 for no preview, or one of the 96 steps the slider has.</param>
    private void PreviewHour(int stop)
    {
        // Without a view strip there is nothing to preview.
        if (timePreview is null) return;
        var calendar = capi.World?.Calendar;
        // With no world or calendar, the stop is ignored and the preview is left as it was.
        if (calendar is null) return;
        // Example with 24 hours per day: stop 0 clears the preview, stop 1 sets hour 0, and stop
        // 49 sets 48 * 24 / 96 = 12.
        timePreview.Hour = stop == 0 ? null : HourOfStop(stop, calendar);
    }

    /// <summary>Stop 1 is hour 0 and the 96th is the last quarter hour of the day.</summary>
    private static float HourOfStop(int stop, IGameCalendar calendar) =>
        (stop - 1) * calendar.HoursPerDay / TimeOfDayStops;

    /// <summary>Tab clicks; an index out of range picks the nearest page.</summary>
    private void ShowPage(int index)
    {
        // Example: index 7 clamps to 3, Advanced, and -1 clamps to 0, Quality.
        var page = Pages[Math.Clamp(index, 0, Pages.Length - 1)].Page;
        // A click on the current tab causes no rebuild.
        if (page == this.page) return;
        this.page = page;
        Recompose();
    }

    /// <summary>Picks a page by name; an unknown name picks Quality.</summary>
    /// <param name="name">A <see cref="Page"/> value, by name.</param>
    internal void ShowPage(string name) =>
        page = Enum.TryParse<Page>(name, ignoreCase: true, out var parsed) ? parsed : Page.Quality;

    /// <summary>Sets the values, tooltips and greying of the controls once they exist.</summary>
    public void Composed(GuiComposer composer)
    {
        ArgumentNullException.ThrowIfNull(composer);
        // Stored so later Change calls patch these controls. It must follow AddElements on the
        // same composer, since it looks controls up by the names that pass gave them.
        composed = composer;

        var settings = read();
        var resolved = SettingsResolver.Resolve(settings, capabilities());

        // All three must be present: the preview, a world calendar and the slider from
        // AddViewStrip. Otherwise the clock and the see-through switch are left as they were
        // created.
        if (timePreview is not null &&
            capi.World?.Calendar is { } calendar &&
            composer.GetSlider("timeOfDay") is { } clock)
        {
            // Stop 0's tooltip shows the world's current hour; every other stop shows the hour it
            // previews.
            clock.OnSliderTooltip = v => v == 0
                ? SettingsText.WorldsOwnTime(calendar.HourOfDay)
                : SettingsText.Clock(HourOfStop(v, calendar));
            // Inverse of HourOfStop, with 24 hours per day: hour 12 gives round(0.5 * 96) = 48,
            // plus 1, so stop 49. Hour 23.9 rounds to 96, which the clamp lowers to 95, so stop
            // 96. No preview shows stop 0.
            clock.SetValues(timePreview.Hour is { } hour
                ? 1 + Math.Clamp((int)MathF.Round(hour / calendar.HoursPerDay * TimeOfDayStops), 0, TimeOfDayStops - 1)
                : 0, 0, TimeOfDayStops, 1);
            // Greyed while the effective settings have path tracing off.
            clock.Enabled = resolved.Effective.RayTracing;
            // Set only inside this block, so the switch gets its value only when the clock does.
            composer.GetSwitch("menuSeeThrough").SetValue(settings.MenuSeeThrough);
        }

        switch (page)
        {
            case Page.Quality: ComposedQuality(composer, settings); break;
            case Page.Picture: ComposedPicture(composer, settings, resolved); break;
            case Page.Materials: ComposedMaterials(composer, settings); break;
            default: ComposedAdvanced(composer, settings); break;
        }

        // Runs last, after the page's values are set, so each reset button is judged against the
        // settings this build shows.
        ComposedResets(composer, settings);
    }

    /// <summary>
    /// Greys every section's reset button while resetting that section would change nothing.
    /// </summary>
    private void ComposedResets(GuiComposer composer, RtxSettings settings)
    {
        // Normalise is applied so the test matches what Change would write. Example: if only fog
        // density differs from the preset default, the Path tracing reset yields different
        // settings and stays enabled, while sections that already match are greyed.
        foreach (var (setting, reset) in resets)
            composer.GetButton(setting).Enabled =
                SettingsRules.Normalise(reset(settings)) != settings;
    }

    private void ComposedQuality(GuiComposer composer, RtxSettings settings)
    {
        composer.GetSwitch("rayTracing").SetValue(settings.RayTracing);
        // Range 1 to 8, the same range Change uses when it refreshes this slider in place.
        composer.GetSlider("bounces").SetValues(settings.MaxBounces,
            SettingsRules.MinBounces, SettingsRules.MaxBounces, 1);
        composer.GetSwitch("radianceCache").SetValue(settings.RadianceCache);
        // Only adjustable while the radiance cache is on and light reuse leaves it a part.
        var extraRays = composer.GetSlider("cacheExtraRays");
        extraRays.OnSliderTooltip = v => SettingsText.OffOrCount(v);
        extraRays.SetValues(settings.CacheExtraRays,
            SettingsRules.MinCacheExtraRays, SettingsRules.MaxCacheExtraRays, 1);
        extraRays.Enabled = settings.RadianceCache && settings.LightReuse != LightReuse.RtxdiOnly;
        composer.GetSwitch("fog").SetValue(settings.Fog);
        composer.GetSwitch("waterScattering").SetValue(settings.WaterScattering);

        var foam = composer.GetSlider("oceanFoam");
        foam.OnSliderTooltip = v => SettingsText.Percent(v);
        foam.SetValues(settings.OceanFoamPercent / OceanFoamStep * OceanFoamStep,
            SettingsRules.MinOceanFoamPercent, SettingsRules.MaxOceanFoamPercent, OceanFoamStep);

        var waterSteps = composer.GetSlider("waterSteps");
        waterSteps.OnSliderTooltip = v => v == 0 ? Tr.Get("off") : SettingsText.Percent(v);
        // Stop 0 reads off. The range is 0 to 400 in steps of 25, so a stored 110 shows as 100.
        waterSteps.SetValues(settings.WaterStepsPercent / WaterStepsStep * WaterStepsStep,
            SettingsRules.MinWaterStepsPercent, SettingsRules.MaxWaterStepsPercent, WaterStepsStep);

        var meshLevels = composer.GetSlider("oceanMeshLevels");
        meshLevels.OnSliderTooltip = v => SettingsText.OceanMeshArea(v);
        meshLevels.SetValues(settings.OceanMeshLevels,
            SettingsRules.MinOceanMeshLevels, SettingsRules.MaxOceanMeshLevels, 1);
        // Range 3 to 6, adjustable only in the geometry wave mode.
        meshLevels.Enabled = settings.OceanWaves == OceanWaves.Geometry;

        var fogDensity = composer.GetSlider("fogDensity");
        fogDensity.OnSliderTooltip = v => SettingsText.Percent(v);
        // The lowest stop is one step, 10, and the highest is 400.
        fogDensity.SetValues(settings.FogDensityPercent / FogStep * FogStep,
            FogStep, SettingsRules.MaxFogDensityPercent, FogStep);
        fogDensity.Enabled = settings.Fog;

        composer.GetSwitch("frameGenerationInMenus").SetValue(settings.FrameGenerationInMenus);

        composer.GetSwitch("terrainDetailByDistance").SetValue(settings.TerrainDetailByDistance);
        composer.GetSwitch("worldEdge").SetValue(settings.WorldEdge);

        composer.GetSwitch("cloudLowLayer").SetValue(settings.CloudLowLayer);
        composer.GetSwitch("cloudMiddleLayer").SetValue(settings.CloudMiddleLayer);
        composer.GetSwitch("cloudHighLayer").SetValue(settings.CloudHighLayer);
        composer.GetSwitch("rainCurtains").SetValue(settings.RainCurtains);

        var dlssModeBox = composer.GetDropDown("dlssMode");
        // Checked for null, unlike the sliders. The menu is greyed while no upscaler is chosen.
        if (dlssModeBox is not null) dlssModeBox.Enabled = settings.Upscaler != Upscaler.Off;

        var fgBox = composer.GetDropDown("frameGeneration");
        if (fgBox is not null)
        {
            // Capabilities are read again now. Frame generation needs Windows, an upscaler, and
            // either of the two frame generation capabilities reported available.
            var claimed = capabilities();
            fgBox.Enabled = OperatingSystem.IsWindows() && settings.Upscaler != Upscaler.Off &&
                (claimed.FrameGenerationFsr3.Available || claimed.FrameGenerationDlss.Available);
        }

        var sceneBudget = composer.GetSlider("sceneBudget");
        sceneBudget.OnSliderTooltip = v => SettingsText.GeometryBudget(v);
        // 0 to 64 in steps of 8.
        sceneBudget.SetValues(settings.SceneVertexMillions, 0, SettingsRules.MaxSceneVertexMillions,
            SceneBudgetStep);

        var farDistance = composer.GetSlider("farTerrainDistance");
        farDistance.OnSliderTooltip = v => SettingsText.Blocks(v);
        // 512 to 8192 blocks in steps of 512, greyed while the far terrain shape is off, as is the
        // budget below.
        farDistance.SetValues(settings.FarTerrainDistance, SettingsRules.MinFarTerrainDistance,
            SettingsRules.MaxFarTerrainDistance, SettingsRules.FarTerrainDistanceStep);
        farDistance.Enabled = settings.FarTerrainShape != FarTerrainShape.Off;

        var terrainBudget = composer.GetSlider("terrainBudget");
        terrainBudget.OnSliderTooltip = v => SettingsText.TerrainBudgetSplit(v);
        terrainBudget.SetValues(settings.FarTerrainBudgetPercent, SettingsRules.MinFarTerrainBudgetPercent,
            SettingsRules.MaxFarTerrainBudgetPercent, SettingsRules.FarTerrainBudgetStep);
        terrainBudget.Enabled = settings.FarTerrainShape != FarTerrainShape.Off;

        var cloudDistance = composer.GetSlider("cloudDistance");
        cloudDistance.OnSliderTooltip = v => v == 0
            ? Tr.Get("Off: to the horizon (Volumetric), the game's own (Classic)")
            : SettingsText.Blocks(v);
        // Stop 0 is described by the tooltip above; other stops run in steps of 1024 up to 8192.
        cloudDistance.SetValues(settings.CloudDistance, SettingsRules.MinCloudDistance,
            SettingsRules.MaxCloudDistance, SettingsRules.CloudDistanceStep);

        var cloudHeight = composer.GetSlider("cloudHeight");
        cloudHeight.OnSliderTooltip = v => SettingsText.CloudHeightValue(v);
        // -96 to 384 in steps of 16.
        cloudHeight.SetValues(settings.CloudHeight, SettingsRules.MinCloudHeight,
            SettingsRules.MaxCloudHeight, SettingsRules.CloudHeightStep);

        var cloudCurve = composer.GetSlider("cloudCurve");
        // The tooltip pairs the curve with where the clouds meet the sea at the cloud distance
        // read for this build.
        cloudCurve.OnSliderTooltip = v => SettingsText.CloudCurveValue(v,
            SettingsRules.CloudsMeetSeaAt(v, settings.CloudDistance));
        cloudCurve.SetValues(settings.CloudCurvePercent, SettingsRules.MinCurvePercent,
            SettingsRules.MaxCurvePercent, SettingsRules.CurvePercentStep);

        var worldCurve = composer.GetSlider("worldCurve");
        worldCurve.OnSliderTooltip = v => SettingsText.WorldCurveValue(v);
        worldCurve.SetValues(settings.WorldCurvePercent, SettingsRules.MinCurvePercent,
            SettingsRules.MaxCurvePercent, SettingsRules.CurvePercentStep);
    }

    private static void ComposedMaterials(GuiComposer composer, RtxSettings settings)
    {
        composer.GetSwitch("solidGlass").SetValue(settings.SolidGlass);
        composer.GetSwitch("roughGlass").SetValue(settings.RoughGlass);
        composer.GetSwitch("glassBodyLight").SetValue(settings.GlassBodyLight);

        var normal = composer.GetSlider("normalStrength");
        normal.OnSliderTooltip = v => SettingsText.Percent(v);
        normal.SetValues(settings.NormalStrengthPercent / NormalStrengthStep * NormalStrengthStep,
            SettingsRules.MinNormalStrengthPercent, SettingsRules.MaxNormalStrengthPercent,
            NormalStrengthStep);

        var glassNormal = composer.GetSlider("glassNormalStrength");
        glassNormal.OnSliderTooltip = v => SettingsText.Percent(v);
        glassNormal.SetValues(settings.GlassNormalStrengthPercent / NormalStrengthStep * NormalStrengthStep,
            SettingsRules.MinGlassNormalStrengthPercent, SettingsRules.MaxGlassNormalStrengthPercent,
            NormalStrengthStep);

        var translucency = composer.GetSlider("translucency");
        translucency.OnSliderTooltip = v => SettingsText.Percent(v);
        translucency.SetValues(settings.TranslucencyPercent / TranslucencyStep * TranslucencyStep,
            SettingsRules.MinTranslucencyPercent, SettingsRules.MaxTranslucencyPercent, TranslucencyStep);

        var lamp = composer.GetSlider("lampBrightness");
        lamp.OnSliderTooltip = v => SettingsText.Percent(v);
        lamp.SetValues(settings.LampBrightnessPercent / LampBrightnessStep * LampBrightnessStep,
            SettingsRules.MinLampBrightnessPercent, SettingsRules.MaxLampBrightnessPercent,
            LampBrightnessStep);

        var puddles = composer.GetSlider("puddles");
        puddles.OnSliderTooltip = v => v == 0 ? Tr.Get("off") : SettingsText.Percent(v);
        // Puddles round down to tens, from 0 to 100.
        puddles.SetValues(settings.PuddlesPercent / 10 * 10,
            SettingsRules.MinPuddlesPercent, SettingsRules.MaxPuddlesPercent, 10);

        // One shine slider per block family.
        foreach (var (name, percent) in new[]
        {
            ("shineGround", settings.ShineGroundPercent),
            ("shinePlants", settings.ShinePlantsPercent),
            ("shineWood", settings.ShineWoodPercent),
            ("shineStone", settings.ShineStonePercent),
            ("shineOther", settings.ShineOtherPercent),
        })
        {
            var slider = composer.GetSlider(name);
            slider.OnSliderTooltip = v => v == 0 ? Tr.Get("matte") : SettingsText.Percent(v);
            // All five share 0 to 100 in steps of 5, and stop 0 reads matte.
            slider.SetValues(percent / ShineStep * ShineStep,
                SettingsRules.MinShinePercent, SettingsRules.MaxShinePercent, ShineStep);
        }

        // Own colour is the lowest stop, stored as 0.
        foreach (var (name, kelvin) in new[]
        {
            ("torchKelvin", settings.TorchKelvin),
            ("lanternKelvin", settings.LanternKelvin),
            ("oilLampKelvin", settings.OilLampKelvin),
            ("candleKelvin", settings.CandleKelvin),
            ("fireKelvin", settings.FireKelvin),
        })
        {
            var slider = composer.GetSlider(name);
            slider.OnSliderTooltip = v => v <= OwnLightColourStop
                ? Tr.Get("Its own colour")
                : SettingsText.Kelvin(v);
            // Example: 0 shows at the 900 own-colour stop, and 2750 rounds down to 2700. The range
            // is 900 to 6500 in hundreds.
            var value = kelvin == SettingsRules.OwnLightColour
                ? OwnLightColourStop
                : kelvin / SettingsRules.LightKelvinStep * SettingsRules.LightKelvinStep;
            slider.SetValues(value, OwnLightColourStop, SettingsRules.MaxLightKelvin,
                SettingsRules.LightKelvinStep);
        }
    }

    /// <summary>
    /// The white sliders' lowest stop takes the white from the display, stored as 0.
    /// </summary>
    private static float FromWhiteSlider(int value) =>
        value > WhiteFromDisplayStop ? value : 0;

    private static void ComposedPicture(GuiComposer composer, RtxSettings settings,
        ResolvedSettings resolved)
    {
        var peak = composer.GetSlider("peak");
        peak.OnSliderTooltip = v => v == 0
            ? SettingsText.FromDisplay(resolved.Effective.PeakNits)
            : SettingsText.Nits(v);
        // Rounded to the nearest 25 rather than down: 1010 nits gives 40.4, which rounds to 40, so
        // the slider shows 1000.
        peak.SetValues((int)MathF.Round(settings.PeakNits / PeakStep) * PeakStep, 0, 10000, PeakStep);

        // The white the display would give at the effective peak; it is used only for the tooltip
        // at stop 79.
        var whiteFromDisplay = SettingsRules.WhiteFromPeak(resolved.Effective.PeakNits);
        foreach (var (name, value) in new[]
        {
            ("paperWhite", settings.PaperWhiteNits),
            ("uiWhite", settings.UiWhiteNits),
        })
        {
            var slider = composer.GetSlider(name);
            slider.OnSliderTooltip = v => v == WhiteFromDisplayStop
                ? SettingsText.FromDisplay(whiteFromDisplay)
                : SettingsText.Nits(v);
            // A stored 0 shows as stop 79; any other value is rounded to whole nits, within 79 to
            // 1000.
            slider.SetValues(value == 0 ? WhiteFromDisplayStop : (int)MathF.Round(value),
                WhiteFromDisplayStop, 1000, 1);
        }

        // Only where the view strip is shown; it rebuilds the dialog, so it fires on release.
        if (composer.GetSlider("menuBackground") is { } menuBackground)
        {
            menuBackground.OnSliderTooltip = v => SettingsText.Percent(v);
            menuBackground.SetValues(settings.MenuBackgroundPercent / MenuBackgroundStep * MenuBackgroundStep,
                SettingsRules.MinMenuBackgroundPercent, SettingsRules.MaxMenuBackgroundPercent,
                MenuBackgroundStep);
            menuBackground.Enabled = settings.MenuSeeThrough;
            // Skipped when the reflection lookup found nothing.
            TriggerOnlyOnMouseUp?.Invoke(menuBackground, [true]);
        }

        // Peak and UI white can be adjusted only while the effective HDR output is Auto. Paper
        // white is never greyed here.
        var configurable = resolved.Effective.HdrOutput == HdrOutput.Auto;
        peak.Enabled = configurable;
        composer.GetSlider("uiWhite").Enabled = configurable;

        var exposure = composer.GetSlider("exposureBias");
        exposure.OnSliderTooltip = v => SettingsText.Stops(v / 3f);
        // Example: 0.67 stops times 3 is 2.01, which rounds to stop 2. The range -9 to 9 covers -3
        // to +3 stops.
        exposure.SetValues((int)MathF.Round(settings.ExposureBiasStops * 3), -9, 9, 1);

        var vanillaLook = composer.GetSlider("vanillaLook");
        vanillaLook.OnSliderTooltip = v => v == 0 ? Tr.Get("Off") : SettingsText.Percent(v);
        vanillaLook.SetValues(settings.VanillaLookPercent / VanillaLookStep * VanillaLookStep,
            SettingsRules.MinVanillaLookPercent, SettingsRules.MaxVanillaLookPercent, VanillaLookStep);

        var highlightWhitening = composer.GetSlider("highlightWhitening");
        highlightWhitening.OnSliderTooltip = v => v == 0 ? Tr.Get("Off") : SettingsText.Percent(v);
        highlightWhitening.SetValues(settings.HighlightWhiteningPercent / 10 * 10,
            SettingsRules.MinHighlightWhiteningPercent, SettingsRules.MaxHighlightWhiteningPercent, 10);
        // Greyed under Gt7 and Agx.
        highlightWhitening.Enabled = settings.ToneMapping is not (ToneMapping.Gt7 or ToneMapping.Agx);

        var reduceHarshness = composer.GetSlider("reduceHarshness");
        reduceHarshness.OnSliderTooltip = v => v == 0 ? Tr.Get("Off") : SettingsText.Percent(v);
        reduceHarshness.SetValues(settings.ReduceHarshnessPercent / 10 * 10,
            SettingsRules.MinReduceHarshnessPercent, SettingsRules.MaxReduceHarshnessPercent, 10);
        // Only the Standard curve leaves it adjustable.
        reduceHarshness.Enabled = settings.ToneMapping == ToneMapping.Standard;

        // Must match the condition in AddPicture, since the AgX sliders exist only then.
        if (settings.ToneMapping == ToneMapping.Agx)
        {
            // Both read in stops, in tenths.
            var agxBlack = composer.GetSlider("agxBlackPoint");
            agxBlack.OnSliderTooltip = v => SettingsText.Stops(v / 10f);
            // -200 to -40 tenths is -20 to -4 stops; the white point's 10 to 100 is 1 to 10 stops.
            agxBlack.SetValues(
                (int)MathF.Round(settings.AgxBlackPointStops * 10), -200, -40, 1);
            var agxWhite = composer.GetSlider("agxWhitePoint");
            agxWhite.OnSliderTooltip = v => SettingsText.Stops(v / 10f);
            agxWhite.SetValues(
                (int)MathF.Round(settings.AgxWhitePointStops * 10), 10, 100, 1);
        }

        var vanillaSky = composer.GetSlider("vanillaSky");
        vanillaSky.OnSliderTooltip = v => v == 0 ? Tr.Get("Off") : SettingsText.Percent(v);
        vanillaSky.SetValues(settings.VanillaSkyPercent / 10 * 10,
            SettingsRules.MinVanillaSkyPercent, SettingsRules.MaxVanillaSkyPercent, 10);

        foreach (var (name, percent) in new[]
        {
            ("perceptionWarp", settings.PerceptionWarpPercent),
            ("perceptionRust", settings.PerceptionRustPercent),
            ("perceptionDrunk", settings.PerceptionDrunkPercent),
            ("perceptionPsychedelic", settings.PerceptionPsychedelicPercent),
            ("perceptionFrost", settings.PerceptionFrostPercent),
            ("perceptionDamage", settings.PerceptionDamagePercent),
        })
        {
            var slider = composer.GetSlider(name);
            slider.OnSliderTooltip = v => v == 0 ? Tr.Get("off") : SettingsText.Percent(v);
            slider.SetValues(percent / PerceptionStep * PerceptionStep,
                SettingsRules.MinPerceptionPercent, SettingsRules.MaxPerceptionPercent, PerceptionStep);
        }

        composer.GetSwitch("handsInFront").SetValue(settings.HandsInFront);
        composer.GetSwitch("ownBodyImmersive").SetValue(settings.OwnBodyImmersive);
        composer.GetSwitch("ownBodyPlain").SetValue(settings.OwnBodyPlain);
        composer.GetSwitch("heldItemParticles").SetValue(settings.HeldItemParticles);

        var waterWaves = composer.GetSlider("waterWaves");
        waterWaves.OnSliderTooltip = v => v == 0 ? Tr.Get("flat") : SettingsText.Percent(v);
        waterWaves.SetValues(settings.WaterWavePercent / 10 * 10,
            SettingsRules.MinWaterWavePercent, SettingsRules.MaxWaterWavePercent, 10);

        var murk = composer.GetSlider("underwaterMurk");
        murk.OnSliderTooltip = v => v == 0 ? Tr.Get("off") : SettingsText.Percent(v);
        murk.SetValues(settings.UnderwaterMurkPercent / 10 * 10,
            SettingsRules.MinUnderwaterMurkPercent, SettingsRules.MaxUnderwaterMurkPercent, 10);

        var underwaterExposure = composer.GetSlider("underwaterExposure");
        underwaterExposure.OnSliderTooltip = v => SettingsText.Stops(v / 3f);
        underwaterExposure.SetValues((int)MathF.Round(settings.UnderwaterExposureStops * 3), -9, 9, 1);

        var seaBlue = composer.GetSlider("seaBlue");
        seaBlue.OnSliderTooltip = v => v == 0 ? Tr.Get("the climate's") : SettingsText.Percent(v);
        // Steps of 5, from 0 to 100; stop 0 reads as the climate's own.
        seaBlue.SetValues(settings.SeaBluePercent / 5 * 5,
            SettingsRules.MinSeaBluePercent, SettingsRules.MaxSeaBluePercent, 5);

        var aeAdaptation = composer.GetSlider("autoExposureAdaptation");
        aeAdaptation.OnSliderTooltip = v => SettingsText.Percent(v);
        aeAdaptation.SetValues(settings.AutoExposureAdaptationPercent / 10 * 10,
            SettingsRules.MinAutoExposurePercent, SettingsRules.MaxAutoExposurePercent, 10);

        var aeProtection = composer.GetSlider("autoExposureProtection");
        aeProtection.OnSliderTooltip = v => v == 0 ? Tr.Get("Off") : SettingsText.Percent(v);
        aeProtection.SetValues(settings.AutoExposureHighlightProtectionPercent / 10 * 10,
            SettingsRules.MinAutoExposurePercent, SettingsRules.MaxAutoExposurePercent, 10);

        var aeLow = composer.GetSlider("autoExposureLowest");
        aeLow.OnSliderTooltip = v => SettingsText.Stops(v / 3f);
        // Thirds of a stop: -12 to 12 is -4 to +4 stops. The highest limit's range below, -18 to
        // 9, is -6 to +3 stops.
        aeLow.SetValues((int)MathF.Round(settings.AutoExposureLowestStops * 3), -12, 12, 1);

        var aeHigh = composer.GetSlider("autoExposureHighest");
        aeHigh.OnSliderTooltip = v => SettingsText.Stops(v / 3f);
        aeHigh.SetValues((int)MathF.Round(settings.AutoExposureHighestStops * 3), -18, 9, 1);

        // Tenths of a second.
        var aeBrighter = composer.GetSlider("autoExposureBrighter");
        aeBrighter.OnSliderTooltip = v => SettingsText.Seconds(v / 10f);
        // 1 to 50 tenths is 0.1 to 5 seconds; the darker one below goes up to 10 seconds.
        aeBrighter.SetValues(
            (int)MathF.Round(settings.AutoExposureBrighterSeconds * 10), 1, 50, 1);

        var aeDarker = composer.GetSlider("autoExposureDarker");
        aeDarker.OnSliderTooltip = v => SettingsText.Seconds(v / 10f);
        aeDarker.SetValues(
            (int)MathF.Round(settings.AutoExposureDarkerSeconds * 10), 1, 100, 1);
    }

    private static void ComposedAdvanced(GuiComposer composer, RtxSettings settings)
    {
        composer.GetSwitch("reuseLibrary").SetValue(settings.ReuseLibrary);
        composer.GetSwitch("reuseTemporal").SetValue(settings.ReuseTemporal);
        composer.GetSwitch("reuseSpatial").SetValue(settings.ReuseSpatial);

        var history = composer.GetSlider("reuseHistoryFrames");
        history.OnSliderTooltip = v => v <= 0 ? Tr.Get("off") : SettingsText.Frames(v);
        // 0 to 20 frames; 0 or less reads off.
        history.SetValues(settings.ReuseHistoryFrames,
            SettingsRules.MinReuseHistoryFrames, SettingsRules.MaxReuseHistoryFrames, 1);

        composer.GetSlider("reuseCandidates").SetValues(settings.ReuseCandidates,
            SettingsRules.MinReuseCandidates, SettingsRules.MaxReuseCandidates, 1);

        composer.GetSwitch("reuseBrdfCandidate").SetValue(settings.ReuseBrdfCandidate);
        composer.GetSwitch("reuseInitialVisibility").SetValue(settings.ReuseInitialVisibility);
        composer.GetSwitch("reuseBiasRays").SetValue(settings.ReuseBiasRays);
        composer.GetSwitch("reusePermutation").SetValue(settings.ReusePermutation);

        composer.GetSlider("reuseSpatialSamples").SetValues(settings.ReuseSpatialSamples,
            SettingsRules.MinReuseSpatialSamples, SettingsRules.MaxReuseSpatialSamples, 1);

        var spatialRadius = composer.GetSlider("reuseSpatialRadius");
        spatialRadius.OnSliderTooltip = v => SettingsText.Pixels(v);
        spatialRadius.SetValues(settings.ReuseSpatialRadius,
            SettingsRules.MinReuseSpatialRadius, SettingsRules.MaxReuseSpatialRadius, 1);

        var boost = composer.GetSlider("reuseDisocclusionBoost");
        boost.OnSliderTooltip = v => SettingsText.OffOrCount(v);
        boost.SetValues(settings.ReuseDisocclusionBoost,
            SettingsRules.MinReuseDisocclusionBoost, SettingsRules.MaxReuseDisocclusionBoost, 1);

        var cellSize = composer.GetSlider("regirCellSize");
        cellSize.OnSliderTooltip = v => SettingsText.Blocks(v / 4f);
        // Quarters of a block: 1 to 64 is 0.25 to 16 blocks.
        cellSize.SetValues(settings.RegirCellQuarters,
            SettingsRules.MinRegirCellQuarters, SettingsRules.MaxRegirCellQuarters, 1);

        var lightDistance = composer.GetSlider("lightDistance");
        lightDistance.OnSliderTooltip = v => SettingsText.Blocks(v);
        // 16 to 512 blocks in steps of 16.
        lightDistance.SetValues(settings.LightDistance, SettingsRules.MinLightDistance,
            SettingsRules.MaxLightDistance, SettingsRules.LightDistanceStep);

        var pathsPerPixel = composer.GetSlider("pathsPerPixel");
        pathsPerPixel.OnSliderTooltip = v => SettingsText.PathsPerPixelTooltip(v);
        pathsPerPixel.SetValues(settings.PathsPerPixel,
            SettingsRules.MinPathsPerPixel, SettingsRules.MaxPathsPerPixel, 1);
        composer.GetSlider("lightCandidates").SetValues(settings.LightCandidates,
            SettingsRules.MinLightCandidates, SettingsRules.MaxLightCandidates, 1);
        composer.GetSwitch("historyMask").SetValue(settings.HistoryMask);
        // The update checks switch is on this page, in its last section.
        composer.GetSwitch("updateChecks").SetValue(settings.UpdateChecks);

        var heldLampShare = composer.GetSlider("heldLampShare");
        heldLampShare.OnSliderTooltip = v => SettingsText.Percent(v);
        // 0 to 90 in steps of 5.
        heldLampShare.SetValues(settings.HeldLampSharePercent / HeldLampShareStep * HeldLampShareStep,
            SettingsRules.MinHeldLampSharePercent, SettingsRules.MaxHeldLampSharePercent, HeldLampShareStep);

        composer.GetSwitch("cacheResponsiveLamps").SetValue(settings.CacheResponsiveLamps);
        composer.GetSwitch("profileOneInFour").SetValue(settings.ProfileOneInFour);

        var ceiling = composer.GetSlider("denoiserCeiling");
        ceiling.OnSliderTooltip = v => SettingsText.DenoiserCeilingValue(v);
        // 0 to 15, one stop per step.
        ceiling.SetValues(settings.DenoiserCeilingStops,
            SettingsRules.MinDenoiserCeilingStops, SettingsRules.MaxDenoiserCeilingStops, 1);
    }

    /// <summary>
    /// Writes a setting and, when asked, rebuilds this tab so the menus offer what still works.
    /// </summary>
    /// <param name="recompose">Rebuild the tab from scratch - for settings that add or remove rows.</param>
    private void Change(Func<RtxSettings, RtxSettings> change, bool recompose = false)
    {
        // Always starts from a fresh read, so two quick changes build on each other. Normalise
        // runs before the write, and its result is what the controls are refreshed from.
        var updated = SettingsRules.Normalise(change(read()));
        write(updated);

        // The preset, DLSS mode and bounces can follow from one another, so they are updated in place.
        if (composed is not null && !recompose && page == Page.Quality)
        {
            // Only the Quality page has these three controls, hence the page test. They are
            // skipped when recomposing, since the rebuild sets them anyway.
            composed.GetDropDown("preset")
                .SetSelectedIndex(RowLayout.IndexOf(SettingsText.PresetNames, updated.Preset));
            composed.GetDropDown("dlssMode")
                .SetSelectedIndex(RowLayout.IndexOf(SettingsText.DlssModeNames, updated.DlssMode));
            // Uses the same 1 to 8 range as ComposedQuality.
            composed.GetSlider("bounces").SetValues(updated.MaxBounces,
                SettingsRules.MinBounces, SettingsRules.MaxBounces, 1);
        }

        // The reset buttons follow every change.
        if (composed is not null && !recompose) ComposedResets(composed, updated);

        // Last, after the write, so the rebuild reads the new settings.
        if (recompose) Recompose();
    }

    private void Recompose()
    {
        // Deferred to the main thread, outside the handler of the element being rebuilt.
        var recompose = recomposeTab;
        // The field is copied first, so the queued task calls the action that was current when it
        // was queued. A null action makes the task do nothing, and the name labels the task.
        capi.Event.EnqueueMainThreadTask(() => recompose?.Invoke(), "vsrtx-settings-recompose");
    }
}
