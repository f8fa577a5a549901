/*
 * Loads the settings from the mod config folder when the client starts, wires the settings,
 * graphics and mouse page builders into the static hooks the settings dialog calls, and registers
 * the time preview on the ortho stage. Every change, whether from a page or from code, goes
 * through Apply, which normalises the value, stores it, saves it, and then raises Saved and
 * Changed in that order. SettingsTest acts only when an environment variable asks for it, opening
 * a chosen page after the level loads.
 */
namespace VsRtx.Scene;

using System;
using System.Linq;
using VsRtx.Engine;
using VsRtx.Scene.Gui;
using VsRtx.Settings;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.Client.NoObf;
using ClientSettings = Vintagestory.Client.NoObf.ClientSettings;

/// <summary>
/// Loads the settings and shows them, like the other options, in the game's own settings
/// dialog rather than a window of its own. The first run also puts the game's clouds to
/// classic once.
/// </summary>
public sealed class SettingsModSystem : ModSystem
{
	private ICoreClientAPI? api;
	private RtxSettingsTabContent? tab;
	private GraphicsTabContent? graphicsTab;
	private string path = string.Empty;

	public RtxSettings Current { get; private set; } = RtxSettings.Defaults;

	/// <summary>The time-of-day preview, registered once the client starts and driven by the
	/// path-tracing rows. Null before then.</summary>
	public TimePreview? TimePreview { get; private set; }

	private RendererCapabilities capabilities = new();

	/// <summary>The renderer's capabilities, recorded when its backend comes up. The graphics
	/// tab reads it.</summary>
	public RendererCapabilities Capabilities
	{
		get => capabilities;
		// The value is mirrored into MenuSettings, so code that reads it there sees the same
		// capabilities.
		set { capabilities = value; MenuSettings.Capabilities = value; }
	}

	/// <summary>Fires when a change matters to the engine, with the old values, the new ones and
	/// how the change applies.</summary>
	public event RtxSettingsChangedHandler? Changed;

	/// <summary>Fires on every adopted change, with the old values first, whether or not
	/// <see cref="Changed"/> follows.</summary>
	public event Action<RtxSettings, RtxSettings>? Saved;

	/// <summary>
	/// Loads only on the client, and only when EngineState.IsPatched is true; otherwise none of the
	/// hooks are set.
	/// </summary>
	public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Client && EngineState.IsPatched;

	/// <summary>
	/// A low order, so this system starts before systems with larger orders and Current is already
	/// loaded for them.
	/// </summary>
	public override double ExecuteOrder() => 0.05;

	public override void StartClientSide(ICoreClientAPI api)
	{
		ArgumentNullException.ThrowIfNull(api);
		this.api = api;
		// The path has to be set before anything calls Apply, because Apply saves to it, and
		// CloudsToClassicOnce below already calls Apply.
		path = System.IO.Path.Combine(GamePaths.ModConfig, "vspt.json");

		SettingsLoadResult loaded = SettingsFile.Load(path);
		Current = loaded.Settings;
		// Load problems are only logged; whatever settings Load returned are used anyway.
		foreach (string message in loaded.Messages) api.Logger.Warning("[vspt] settings: {0}", message);
		CloudsToClassicOnce();

		// The time preview: own it, and register it on the ortho stage.
		TimePreview = new TimePreview(api);
		api.Event.RegisterRenderer(
			TimePreview,
			EnumRenderStage.Ortho,
			"vsrtx-time-preview");

		// The page gets getters rather than values, so it always reads the latest Current and
		// Capabilities, and it writes back through Apply.
		tab = new RtxSettingsTabContent(api, () => Current, Apply, () => Capabilities, TimePreview);
		RtxSettingsTab.AddElements = tab.AddElements;
		RtxSettingsTab.Composed = tab.Composed;
		RtxSettingsTab.Title = Tr.Get("Path Tracing");
		// A see-through backdrop for the page at the chosen percentage; off leaves the dialog
		// to its own usual backdrop.
		RtxSettingsTab.AddBackground = (composer, bounds) =>
		{
			if (!Current.MenuSeeThrough) return false;
			composer.AddStaticElement(new SeeThroughBackground(api, bounds, Current.MenuBackgroundPercent / 100.0));
			return true;
		};
		graphicsTab = new GraphicsTabContent(api, () => Current, Apply, () => Capabilities);
		WindowModes.Use(graphicsTab.Owns);
		RtxSettingsTab.AddGraphicsElements = graphicsTab.AddElements;
		RtxSettingsTab.GraphicsComposed = graphicsTab.Composed;
		RtxSettingsTab.OwnsGraphics = graphicsTab.Owns;

		// The mouse tab's own rows. Whether nomousesmoothing is enabled is decided once, here.
		MouseTabContent mouse = new(() => Current, Apply,
			api.ModLoader.IsModEnabled("nomousesmoothing"));
		RtxSettingsTab.AddMouseRows = mouse.AddRows;
		RtxSettingsTab.MouseComposed = mouse.Composed;
		// Does nothing unless the test variable is set.
		SettingsTest.Watch(api, tab, TimePreview);
	}

	/// <summary>One pass of the clouds' own option to Classic, while the new clouds are
	/// unfinished; run once then never again, so setting Volumetric back keeps it there.</summary>
	private void CloudsToClassicOnce()
	{
		// Once the flag has been saved, later starts return here and leave the cloud option alone.
		if (Current.CloudsSetToClassic) return;
		// Only mode 1 is moved, to 2. Any other mode stays as it is, but the flag below is still
		// set, so this step never runs again.
		if (ClientSettings.CloudRenderMode == 1)
		{
			ClientSettings.CloudRenderMode = 2;
			api?.Logger.Notification(
				"[vspt] settings: the game's Clouds setting is now Classic, once, while the new clouds are unfinished; Volumetric gives them.");
		}
		Apply(Current with { CloudsSetToClassic = true });
	}

	/// <summary>Adopts a settings value, from the page or anywhere else: stores it, writes the
	/// file, and reports what moved, earlier values first. A change of
	/// <see cref="ApplyKind.Nothing"/> is not reported through <see cref="Changed"/>.</summary>
	public void Apply(RtxSettings settings)
	{
		RtxSettings previous = Current;
		RtxSettings normalised = SettingsRules.Normalise(settings);
		// After normalising, an unchanged value returns early: nothing is written and neither
		// event fires.
		if (normalised == previous) return;
		Current = normalised;
		try { SettingsFile.Save(path, normalised); }
		// A file that can't be written is logged; the settings still apply.
		catch (Exception exc) when (exc is System.IO.IOException or UnauthorizedAccessException)
		{
			api?.Logger.Warning("[vspt] settings: could not save {0} ({1}).", path, exc.Message);
		}
		// Saved fires for every adopted value before Compare decides whether Changed follows, so a
		// listener on both events always sees Saved first.
		Saved?.Invoke(previous, normalised);
		ApplyKind kind = SettingsRules.Compare(previous, normalised);
		if (kind != ApplyKind.Nothing) Changed?.Invoke(previous, normalised, kind);
	}

	public override void Dispose()
	{
		RtxSettingsTab.AddBackground = null;
		// The backdrop hook is cleared so the dialog stops calling into this system's closure.
		MenuSettings.Reclaim();
		tab = null;
		graphicsTab = null;
		base.Dispose();
	}

}

/// <summary>
/// A test hook for hand checks: with <c>VS_RTX_TEST_SETTINGS</c> set to a page name, that page
/// of the settings opens through the escape menu ten seconds after the level is finalised.
/// <c>VS_RTX_TEST_TIME</c>, a time of day in hours, pins the preview's clock just before.
/// </summary>
internal static class SettingsTest
{
	public static void Watch(
		ICoreClientAPI api,
		RtxSettingsTabContent tab,
		TimePreview? timePreview)
	{
		// Set by the test hook, unset in normal use; trimmed and lower-cased for the comparison
		// with the page names.
		string? wanted = System.Environment.GetEnvironmentVariable("VS_RTX_TEST_SETTINGS")?.Trim().ToLowerInvariant();
		// An unset or blank variable means a normal run, and no handler is attached.
		if (string.IsNullOrEmpty(wanted)) return;
		float parsedHour;
		// Parsed with the invariant culture, so "18.5" means half past six in the evening whatever
		// the system locale. An unset or unparsable value leaves the hour null and the clock
		// unpinned.
		float? hour = float.TryParse(
			System.Environment.GetEnvironmentVariable("VS_RTX_TEST_TIME"),
			System.Globalization.NumberStyles.Float,
			System.Globalization.CultureInfo.InvariantCulture, out parsedHour) ? parsedHour : null;
		api.Event.LevelFinalize += () =>
		{
			api.World.RegisterCallback(_ =>
			{
				// Pinning the clock needs both a parsed hour and a preview; if either is missing,
				// the page is just opened.
				if (hour is { } t && timePreview is not null)
				{
					timePreview.Hour = t;
					api.Logger.Notification("[vspt] settings test: time of day {0}.", t.ToString(System.Globalization.CultureInfo.InvariantCulture));
				}
				Open(api, tab, wanted);
			}, 10000);
		};
	}

	/// <summary>Opens the escape menu and, on its settings dialog, the graphics page through the
	/// game's own handler or any other page through the engine's options handler.</summary>
	private static void Open(ICoreClientAPI api, RtxSettingsTabContent tab, string wanted)
	{
		// Selects private instance members, for the escape menu's field and the dialog's graphics
		// handler.
		const System.Reflection.BindingFlags Instance = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
		try
		{
			// The escape menu is found by its type name among the loaded dialogs. If it is missing
			// or refuses to open, the test logs and stops.
			GuiDialog? escapeMenu = api.Gui.LoadedGuis.FirstOrDefault(static d => d.GetType().Name == "GuiDialogEscapeMenu");
			if (escapeMenu is null || !escapeMenu.TryOpen()) { api.Logger.Warning("[vspt] settings test: the escape menu would not open."); return; }
			object? dialog = escapeMenu.GetType().GetField("gameSettingsMenu", Instance)?.GetValue(escapeMenu);
			if (dialog is null) { api.Logger.Warning("[vspt] settings test: no settings dialog in the escape menu."); return; }
			// The name was lower-cased, so any casing of graphics in the variable matches here.
			if (wanted == "graphics")
			{
				typeof(GuiCompositeSettings).GetMethod("OnGraphicsOptions", Instance)?.Invoke(dialog, new object[] { true });
			}
			else
			{
				// The page is chosen before the options handler opens the dialog.
				tab.ShowPage(wanted);
				System.Reflection.MethodInfo? handler = typeof(GuiCompositeSettings).Assembly.GetType("VsRtx.Engine.RtxScreenSites")
					?.GetMethod("OptionsHandler", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
				// The engine's handler is looked up by name in the client assembly and called with
				// the dialog. It must return an Action<bool>; otherwise the test logs and stops.
				if (handler?.Invoke(null, new[] { dialog }) is not Action<bool> open)
				{
					api.Logger.Warning("[vspt] settings test: the engine has no RtxScreenSites.OptionsHandler.");
					return;
				}
				open(true);
			}
			api.Logger.Notification("[vspt] settings test: opened the settings on {0}.", wanted);
		}
		catch (Exception exc) when (exc is System.Reflection.TargetInvocationException or System.MemberAccessException or System.InvalidOperationException)
		{
			// For reflection failures, the inner exception is logged when there is one, since it
			// carries the error thrown by the invoked member.
			api.Logger.Error("[vspt] settings test: {0}", exc.InnerException ?? exc);
		}
	}
}
