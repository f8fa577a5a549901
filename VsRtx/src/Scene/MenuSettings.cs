/*
 * Loads the display and tone settings from vspt.json in the mod config folder, keeps them as
 * Current, and connects tab content objects to the static hooks on RtxSettingsTab so the menu tabs
 * can read and edit them. Every edit goes through Apply, which normalises the value, ignores
 * changes that make no difference, saves the file and raises Changed with the old and new
 * settings. Attach must run first. Until it has, Reclaim only clears the hooks.
 */
using System;
using System.IO;
using Vintagestory.API.Client;
using Vintagestory.API.Config;
using VsRtx.Engine;
using VsRtx.Scene.Gui;
using VsRtx.Settings;

namespace VsRtx.Scene;

internal static class MenuSettings
{
    private static ICoreClientAPI? menuApi;
    private static string path = string.Empty;
    private static RtxSettingsTabContent? tab;
    private static GraphicsTabContent? graphicsTab;

    /// <summary>
    /// Handlers receive the settings from before the change and the normalised settings after it.
    /// The event is raised only when the two differ.
    /// </summary>
    public static event Action<RtxSettings, RtxSettings>? Changed;

    /// <summary>
    /// Holds the defaults until Attach loads the file. After that, it is only ever replaced by
    /// normalised values.
    /// </summary>
    public static RtxSettings Current { get; private set; } = RtxSettings.Defaults;

    /// <summary>
    /// The tabs read this through a delegate, so a display peak stored after the tabs were built
    /// still reaches them.
    /// </summary>
    public static RendererCapabilities Capabilities { get; set; } = new();

    public static void Attach(ICoreClientAPI api)
    {
        menuApi = api;
        path = Path.Combine(GamePaths.ModConfig, "vspt.json");

        // Problems reported by Load are logged as warnings and do not stop startup.
        SettingsLoadResult load = SettingsFile.Load(path);
        Current = load.Settings;
        foreach (string message in load.Messages)
        {
            api.Logger.Warning("[vspt] settings: {0}", message);
        }

        // The tabs get getters rather than copies, so they always see the latest Current and
        // Capabilities. Every edit they make comes back through Apply.
        tab = new RtxSettingsTabContent(api, () => Current, Apply, () => Capabilities);
        graphicsTab = new GraphicsTabContent(api, () => Current, Apply, () => Capabilities);
        WindowModes.Use(graphicsTab.Owns);

        Install();

        api.Logger.Notification(
            "[vspt] Settings tab at the main menu: peak {0}, paper white {1}, UI white {2} nits, exposure {3} stops, HDR output {4}.",
            Current.PeakNits,
            Current.PaperWhiteNits,
            Current.UiWhiteNits,
            Current.ExposureBiasStops,
            Current.HdrOutput);
    }

    /// <summary>
    /// Without Attach, every hook is set to null so no tab is offered. Otherwise the settings are
    /// read again from disk and the hooks are installed again.
    /// </summary>
    public static void Reclaim()
    {
        if (tab is null)
        {
            RtxSettingsTab.Title = null;
            RtxSettingsTab.AddElements = null;
            RtxSettingsTab.Composed = null;
            RtxSettingsTab.OwnsGraphics = null;
            RtxSettingsTab.AddGraphicsElements = null;
            RtxSettingsTab.GraphicsComposed = null;
            RtxSettingsTab.AddMouseRows = null;
            RtxSettingsTab.MouseComposed = null;

            return;
        }

        Current = SettingsFile.Load(path).Settings;
        Install();
    }

    private static void Install()
    {
        // Both tab objects exist only after Attach, so before that this leaves the hooks as they
        // are.
        if (tab is null || graphicsTab is null)
        {
            return;
        }

        RtxSettingsTab.AddElements = tab.AddElements;
        RtxSettingsTab.Composed = tab.Composed;
        RtxSettingsTab.Title = Tr.Get("Path Tracing");

        RtxSettingsTab.AddGraphicsElements = graphicsTab.AddElements;
        RtxSettingsTab.GraphicsComposed = graphicsTab.Composed;
        RtxSettingsTab.OwnsGraphics = graphicsTab.Owns;

        // A new mouse tab object is made on every Install, whereas the other two tabs are built
        // once in Attach.
        MouseTabContent mouse = new(() => Current, Apply, menuApi?.ModLoader?.IsModEnabled("nomousesmoothing") ?? false);
        RtxSettingsTab.AddMouseRows = mouse.AddRows;
        RtxSettingsTab.MouseComposed = mouse.Composed;
    }

    /// <summary>
    /// The change function receives the current settings and returns the settings it wants. Its
    /// result goes through the same normalise, save and notify path that the tabs use.
    /// </summary>
    public static void Update(Func<RtxSettings, RtxSettings> change)
    {
        ArgumentNullException.ThrowIfNull(change);
        Apply(change(Current));
    }

    /// <summary>
    /// Applying a value that normalises to the current settings does nothing: nothing is written
    /// and no event is raised.
    /// </summary>
    private static void Apply(RtxSettings settings)
    {
        RtxSettings before = Current;
        RtxSettings normalised = SettingsRules.Normalise(settings);
        if (normalised == before)
        {
            return;
        }

        // Current is updated before the save, so a failed save still leaves the new settings in
        // effect for this session, and Changed is still raised.
        Current = normalised;
        try
        {
            SettingsFile.Save(path, normalised);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            menuApi?.Logger.Warning("[vspt] settings: could not save {0} ({1}).", path, exception.Message);
        }

        Changed?.Invoke(before, normalised);
    }
}
