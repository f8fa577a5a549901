/*
 * The screen sites: the add-on's tab and pages in the game's settings dialog, the menu's backdrop
 * and GUI pass, the profiled event, entity, system and tick listener calls, borderless fullscreen
 * as a window mode, the game's start and the window bind that stands in for the blit while the
 * world draws are skipped. The settings pages are built the way the dialog builds its own: a
 * header from ComposerHeader, the page's elements, then the composed page handed to the dialog's
 * handler. All run on the main thread.
 */
using System;
using OpenTK.Graphics.OpenGL;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.Client;
using Vintagestory.Client.NoObf;
using Vintagestory.Common;

namespace VsRtx.Engine;

/// <summary>
/// Hooks the patched settings dialog, menus, screen manager and event loops call.
/// </summary>
internal static class RtxScreenSites
{
    /// <summary>The settings dialog's key for the add-on's page, and the key of its tab.</summary>
    const string Tab = "vspt";

    /// <summary>Space between the settings dialog's tab buttons.</summary>
    const double TabSpacing = 5;

    /// <summary>The add-on's rows below the mouse wheel slider, or the composer as it is.</summary>
    internal static GuiComposer MouseRows(GuiComposer composer, ref ElementBounds text, ref ElementBounds control)
        => RtxSettingsTab.AddMouseRows is { } rows ? rows(composer, ref text, ref control) : composer;

    internal static void MouseComposed(GuiComposer composer) => RtxSettingsTab.MouseComposed?.Invoke(composer);

    /// <summary>One handler of a client event, timed under the event's name.</summary>
    internal static void InvokeTimed<T>(Action<T> handler, T value, string label)
    {
        long start = RtxProfile.StartStep();
        handler(value);
        RtxProfile.EndStep(start, label, handler);
    }

    /// <summary>One entity's tick, timed for that entity.</summary>
    internal static void TickEntity(Entity entity, float dt)
    {
        long start = RtxProfile.StartEntity();
        entity.OnGameTick(dt);
        RtxProfile.EndEntity(entity, start);
    }

    /// <summary>One client system's level finalisation, timed for that system.</summary>
    internal static void FinalizeSystem(ClientSystem system)
    {
        long start = RtxProfile.StartStep();
        system.OnLevelFinalize();
        RtxProfile.EndStep(start, "levelfinalize", system);
    }

    /// <summary>One tick listener, timed against the handler it runs.</summary>
    internal static void TickListener(GameTickListener listener, long ellapsedMilliseconds)
    {
        long start = RtxProfile.Start();
        listener.OnTriggered(ellapsedMilliseconds);
        RtxProfile.End(listener.Handler, start);
    }

    /// <summary>The main menu's backdrop, unless the add-on drew its own in its place.</summary>
    internal static void MenuBackground(IRenderAPI render, int textureId, float x, float y, float width, float height, float z, Vec4f color)
    {
        if (RtxMenu.Background?.Invoke(textureId, x, y, width, height) == true) return;
        render.Render2DTexture(textureId, x, y, width, height, z, color);
    }

    /// <summary>The fourth window mode: kept for the next start and entered now.</summary>
    internal static void EnterBorderless()
    {
        ClientSettings.GameWindowMode = 4;
        if (ScreenManager.Platform is ClientPlatformWindows { window: { } window })
            RtxWindow.EnterBorderlessFullscreen(window);
    }

    /// <summary>A click's profile, reported like a frame's but marked as no frame.</summary>
    internal static void ClickEnded() => RtxProfile.Profiled?.Invoke(ScreenManager.FrameProfiler.PrevRootEntry, false);

    /// <summary>
    /// The game is starting: the add-on is looked for once the init stage has set up the API,
    /// so its start is queued behind the stage.
    /// </summary>
    internal static void EnqueueStartGame(ScreenManager screens)
        => screens.EnqueueMainThreadTask(() => RtxMenu.StartGame(screens.api,
            ClientSettings.ModPaths, screens.extraModPaths, ClientSettings.DisabledMods));

    /// <summary>What the skipped blit would have left: the window's framebuffer bound, the viewport its size.</summary>
    internal static void BindWindow(int width, int height)
    {
        ScreenManager.Platform.CurrentFrameBuffer = null;
        GL.Viewport(0, 0, width, height);
    }

    /// <summary>Starts the add-on's menu GUI pass on any screen but the running game; returns whether it did.</summary>
    internal static bool GuiBegin(GuiScreen screen)
    {
        if (screen is GuiScreenRunningGame || RtxMenu.GuiBegin is not { } begin) return false;
        begin();
        return true;
    }

    internal static void GuiEnd(bool began)
    {
        if (began) RtxMenu.GuiEnd?.Invoke();
    }

    /// <summary>What the add-on's tab does when toggled on: opens its page.</summary>
    internal static Action<bool> OptionsHandler(GuiCompositeSettings dialog) => on =>
    {
        if (!on) return;
        var composer = dialog.ComposerHeader("gamesettings-vspt", Tab);
        RtxSettingsTab.AddElements?.Invoke(composer, () => OptionsHandler(dialog)(true));
        Show(dialog, composer);
        RtxSettingsTab.Composed?.Invoke(composer);
    };

    /// <summary>The in-game dialog's backdrop, unless the add-on drew its own.</summary>
    internal static GuiComposer SettingsBackground(GuiComposer composer, ElementBounds bounds, bool withTitleBar, double strokeWidth, float alpha)
        => RtxSettingsTab.AddBackground?.Invoke(composer, bounds) == true
            ? composer
            : composer.AddShadedDialogBG(bounds, withTitleBar, strokeWidth, alpha);

    /// <summary>
    /// Places the add-on's tab after the interface tab, as wide; without a tab, in the interface
    /// tab's slot, so that the buttons after it stand where they always did.
    /// </summary>
    internal static void PlaceSettingsTab(ElementBounds tab, ElementBounds interfaceButton)
    {
        (tab.fixedX, tab.fixedY, tab.fixedWidth, tab.fixedHeight) = (interfaceButton.fixedX, interfaceButton.fixedY, interfaceButton.fixedWidth, interfaceButton.fixedHeight);
        if (RtxSettingsTab.Title is not null) tab.FixedRightOf(interfaceButton, TabSpacing);
    }

    /// <summary>Builds the graphics page from the add-on's rows while it owns that page; false lets the game build its own.</summary>
    internal static bool ComposeGraphics(GuiCompositeSettings dialog)
    {
        if (RtxSettingsTab.OwnsGraphics?.Invoke() != true || RtxSettingsTab.AddGraphicsElements is not { } add) return false;
        var composer = dialog.ComposerHeader("gamesettings-graphics", "graphics");
        // The game's own view distance slider carries no alarm either. Composed again, the page is
        // the game's own once path tracing is off, through its private graphics page handler.
        add(composer, () => typeof(GuiCompositeSettings).GetMethod("OnGraphicsOptions",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.Invoke(dialog, [true]), null);
        Show(dialog, composer);
        RtxSettingsTab.GraphicsComposed?.Invoke(composer);
        return true;
    }

    /// <summary>A built page becomes the dialog's, as its own pages do.</summary>
    static void Show(GuiCompositeSettings dialog, GuiComposer composer)
    {
        dialog.composer = composer.Compose();
        dialog.handler.LoadComposer(dialog.composer);
    }
}
