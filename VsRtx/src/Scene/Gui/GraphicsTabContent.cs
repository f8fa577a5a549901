/*
 * Builds the Graphics page of the settings tab while path tracing is effective. It mixes the mod's
 * own settings, read and written whole through the delegates, with the game's ClientSettings. Owns
 * decides whether this content applies, and AddElements lays out two columns of rows and wires
 * each control's callback. Composed must follow once the composer is built, because only then can
 * the controls be fetched by key and given their ranges and values. Toggling path tracing saves at
 * once and queues a recompose of the tab on the main thread.
 */
using System.Globalization;
using System.Linq;
using System.Reflection;
using Vintagestory.API.Client;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.Client;
using Vintagestory.Client.NoObf;
using VsRtx.Settings;

namespace VsRtx.Scene.Gui;

/// <summary>
/// The Graphics side of the settings tab while ray tracing is in effect: the ray tracing switch and the game's
/// own controls that still matter to the traced picture. Toggling ray tracing asks for the tab to be composed
/// again once that lands.
/// </summary>
public sealed class GraphicsTabContent(
    ICoreClientAPI capi,
    Func<RtxSettings> read,
    Action<RtxSettings> write,
    Func<RendererCapabilities> capabilities)
{
    /// <summary>
    /// Dropdown codes are parsed back to ints by ToInt, so each must be a decimal number; the cloud
    /// and border codes line up with their label lists in order.
    /// </summary>
    private static readonly string[] CloudCodes = ["0", "1", "2"];
    private static readonly string[] WindowBorderCodes = ["0", "1", "2"];
    /// <summary>
    /// Optimize RAM modes start at 1, so the selected index is the mode minus one: mode 2 selects
    /// entry 1.
    /// </summary>
    private static readonly string[] OptimizeRamCodes = ["1", "2"];

    /// <summary>
    /// The stored frame rate percent is rounded down to this step for the slider: 137 shows as 130.
    /// </summary>
    private const int GameFrameRateStep = 10;

    /// <summary>
    /// Looked up once by name among the non-public instance methods. When it is absent the value is
    /// null and the slider keeps its own behaviour.
    /// </summary>
    private static readonly MethodInfo? TriggerOnlyOnMouseUp = typeof(GuiElementSlider)
        .GetMethod("TriggerOnlyOnMouseUp", BindingFlags.Instance | BindingFlags.NonPublic, null, [typeof(bool)], null);

    private readonly ICoreClientAPI capi = capi ?? throw new ArgumentNullException(nameof(capi));
    private readonly Func<RtxSettings> read = read ?? throw new ArgumentNullException(nameof(read));
    private readonly Action<RtxSettings> write = write ?? throw new ArgumentNullException(nameof(write));
    private readonly Func<RendererCapabilities> capabilities = capabilities ?? throw new ArgumentNullException(nameof(capabilities));

    /// <summary>
    /// Set by AddElements and read later by ToggleRayTracing and Composed, so AddElements must run
    /// first.
    /// </summary>
    private Action? recomposeTab;
    private int? viewDistanceAlarm;

    /// <summary>Whether ray tracing is in effect on this machine, so this content fills the Graphics side.</summary>
    public bool Owns() =>
        SettingsResolver.Resolve(read(), capabilities()).Effective.RayTracing;

    /// <summary>The rows and the switch, against the controls the engine reads.</summary>
    public void AddElements(GuiComposer composer, Action recompose, int? viewDistanceAlarm)
    {
        ArgumentNullException.ThrowIfNull(composer);

        this.recomposeTab = recompose;
        this.viewDistanceAlarm = viewDistanceAlarm;

        var rows = new RowLayout(composer, top: 82);
        rows.Column(0);
        rows.Heading("Graphics");
        rows.Switch(SettingsText.RayTracing, "rayTracing", ToggleRayTracing);
        // A non-null alarm picks the general hover text, and null the single-player one.
        var distanceTooltip = Lang.Get(viewDistanceAlarm is not null
            ? "setting-hover-viewdist"
            : "setting-hover-viewdist-singleplayer");
        // View distance and particles are preset-governed, so changing either switches the game's
        // preset to Custom; field of view does not.
        rows.Slider(
            (Lang.Get("setting-name-viewdist"), distanceTooltip),
            "viewDistanceSlider",
            value => { ClientSettings.ViewDistance = value; MarkVanillaPresetCustom(); });
        rows.Slider(
            (Lang.Get("setting-name-fov"), Lang.Get("setting-hover-fov")),
            "fovSlider",
            value => ClientSettings.FieldOfView = value);
        rows.Slider(
            (Lang.Get("setting-name-particles"), Lang.Get("setting-hover-particles")),
            "particleSlider",
            value => { ClientSettings.ParticleLevel = value; MarkVanillaPresetCustom(); });
        rows.DropDown(
            (Lang.Get("setting-name-clouds"), Lang.Get("settings-hover-clouds")),
            "clouds",
            CloudCodes,
            [Lang.Get("settings-clouds-off"), Lang.Get("settings-clouds-volumetric"),
                Lang.Get("settings-clouds-classic")],
            GameMath.Clamp(ClientSettings.CloudRenderMode, 0, 2),
            code => ClientSettings.CloudRenderMode = ToInt(code));

        rows.Column(1);
        rows.Heading("Window and performance");
        rows.DropDown(
            (Lang.Get("setting-name-windowmode"), string.Empty),
            "rtxWindowMode",
            WindowModes.Codes,
            WindowModes.Names(),
            WindowModes.Index(),
            code => WindowModes.Set(ToInt(code)));
        rows.DropDown(
            (Lang.Get("setting-name-windowborder"), string.Empty),
            "windowBorder",
            WindowBorderCodes,
            [Lang.Get("windowborder-resizable"), Lang.Get("windowborder-fixed"), Lang.Get("windowborder-hidden")],
            GameMath.Clamp((int)ScreenManager.Platform.WindowBorder, 0, 2),
            OnWindowBorderChanged);
        rows.Slider(
            SettingsText.GameFrameRate,
            "gameFrameRate",
            value => write(read() with { GameFrameRatePercent = value }));
        rows.DropDown(
            (Lang.Get("setting-name-optimizeram"), Lang.Get("setting-hover-optimizeram")),
            "optimizeRamMode",
            OptimizeRamCodes,
            [Lang.Get("Optimize somewhat"), Lang.Get("Aggressively optimize ram")],
            GameMath.Clamp(ClientSettings.OptimizeRamMode - 1, 0, 1),
            code => ClientSettings.OptimizeRamMode = ToInt(code));
        rows.Notes(
            "Path tracing is on, so the game's own renderer's settings are hidden here: its preset, shadows, " +
            "ambient occlusion, bloom, god rays, colour grading, resolution and the like do nothing to the traced " +
            "picture. Path tracing's own quality settings are on the Path Tracing tab. Turn path tracing off to " +
            "see the game's again.",
            lines: 4);
    }

    /// <summary>Sets the controls' current values once the dialog is composed.</summary>
    public void Composed(GuiComposer composer)
    {
        ArgumentNullException.ThrowIfNull(composer);

        // The switch shows the stored request, which can differ from what Owns resolved.
        composer.GetSwitch("rayTracing").SetValue(this.read().RayTracing);

        var distanceSlider = composer.GetSlider("viewDistanceSlider");
        distanceSlider.OnSliderTooltip = value =>
        {
            var text = Lang.Get("createworld-worldheight", value);
            return value > 512 ? text + "\n" + Lang.Get("vram-warning") : text;
        };
        distanceSlider.SetValues(ClientSettings.ViewDistance, 32, 1536, 32, " blocks");
        TriggerOnlyOnMouseUp?.Invoke(distanceSlider, [true]);
        if (this.viewDistanceAlarm is { } distanceAlarm)
        {
            distanceSlider.SetAlarmValue(distanceAlarm);
        }

        composer.GetSlider("fovSlider").SetValues(ClientSettings.FieldOfView, 20, 150, 1, "°");
        composer.GetSlider("particleSlider").SetValues(ClientSettings.ParticleLevel, 0, 100, 2, " %");
        var gameFrameRateSlider = composer.GetSlider("gameFrameRate");
        // The refresh rate is read once per compose and captured by the tooltip. Below 30 Hz the
        // tooltip shows only the multiplier, so 150 reads as 1.5 times.
        var refreshHz = GameFrameCap.DisplayRefreshRate();
        gameFrameRateSlider.OnSliderTooltip = value => refreshHz >= 30
            ? SettingsText.GameFrameRateValue(value / 100f,
                (float)GameFrameCap.RateFor(value / 100.0, refreshHz))
            : SettingsText.GameFrameRateTimes(value / 100f);
        // The slider runs from 10 to 200 percent in steps of 10.
        gameFrameRateSlider.SetValues(
            this.read().GameFrameRatePercent / GameFrameRateStep * GameFrameRateStep,
            GameFrameRateStep, SettingsRules.MaxGameFrameRatePercent, GameFrameRateStep, "");
    }

    private void ToggleRayTracing(bool on)
    {
        write(read() with { RayTracing = on });
        // Copied into a local so the queued task uses the callback that was current at the toggle,
        // even if a later AddElements replaces the field.
        Action? recompose = this.recomposeTab;
        // Queued for the main thread, so the recompose runs after this callback returns rather
        // than during it.
        this.capi.Event.EnqueueMainThreadTask(() =>
        {
            // Once the toggle has landed, restore the window mode and compose the tab again.
            WindowModes.TakeOver();
            recompose?.Invoke();
        }, "vsrtx-graphics-recompose");
    }

    private static void OnWindowBorderChanged(string code)
    {
        var border = ToInt(code);
        ClientSettings.WindowBorder = border;
        // Window mode 2 is kept only together with border code 2, the hidden-border entry; any
        // other border sets the mode to 0.
        if (ClientSettings.GameWindowMode == 2 && border != 2)
        {
            ClientSettings.GameWindowMode = 0;
        }
    }

    /// <summary>
    /// Editing one of the game's own preset-governed settings switches the game's graphics preset to Custom.
    /// </summary>
    private static void MarkVanillaPresetCustom()
    {
        // Does nothing when no preset carries the custom language code.
        var custom = GraphicsPreset.Presets.FirstOrDefault(p => p.Langcode == "preset-custom");
        if (custom is not null)
        {
            ClientSettings.GraphicsPresetId = custom.PresetId;
        }
    }

    /// <summary>
    /// The invariant culture keeps parsing independent of the player's locale, and int.Parse throws
    /// on any code that is not an integer.
    /// </summary>
    private static int ToInt(string code) =>
        int.Parse(code, CultureInfo.InvariantCulture);
}
