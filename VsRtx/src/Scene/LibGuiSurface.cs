/*
 * Makes LibGUI redraw its windows at the right size each frame by writing -1 into its renderer's
 * private width field through reflection. For returns null unless the "gui" mod is enabled, so
 * callers must check for null. Rewrap binds on first use. A failed bind sets a latch, so the
 * reflection and the warning happen only once.
 */
using System.Reflection;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace VsRtx.Scene;

// LibGUI's whole-window wrapper textures are sized for the SURFACE, not for the window, and a
// window's own skia surface is exactly as large as the window - so the wrapper draws twice, once
// too small to the wrongly-sized surface and once cut off by it.
//
// The fix: give LibGUI's renderer a width of -1 every frame, as LibGUI itself does when the
// display changes, so its windows re-render at the right size over the popup layer.
internal sealed class LibGuiSurface
{
    private const string LogPrefix = "[vspt] ";
    private const string ModId = "gui";
    private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    private readonly ICoreClientAPI api;
    private object renderer;
    private FieldInfo width;
    /// <summary>
    /// Once set, Rewrap returns at once for the rest of this object's life.
    /// </summary>
    private bool unavailable;

    private LibGuiSurface(ICoreClientAPI api) => this.api = api;

    public static LibGuiSurface For(ICoreClientAPI api)
        => api.ModLoader.IsModEnabled(ModId) ? new LibGuiSurface(api) : null;

    public void Rewrap()
    {
        // Never available: LibGUI's own renderer still works, its windows just keep their size
        // problem.
        if (unavailable || renderer == null && !Bind()) return;
        width.SetValue(renderer, -1);
    }

    // Finds the GuiModSystem's SkiaRenderer and its _width field; warns once and gives up where
    // this LibGUI build does not have them.
    private bool Bind()
    {
        string version = api.ModLoader.GetMod(ModId)?.Info?.Version ?? "?";
        var libGui = api.ModLoader.GetModSystem("Gui.GuiModSystem");
        object found = libGui?.GetType().GetProperty("SkiaRenderer", Members)?.GetValue(libGui);
        var field = found?.GetType().GetField("_width", Members);
        // The int type check keeps SetValue(renderer, -1) from throwing on a changed field.
        if (found == null || field == null || field.FieldType != typeof(int))
        {
            unavailable = true;
            api.Logger.Warning(LogPrefix + "LibGUI " + version + " is loaded, but its renderer is not where " +
                "LibGUI 3.1 keeps it, so its windows may not show over the ray traced view.");
            return false;
        }
        // Both are stored together and only on success, so a non-null renderer always has a usable
        // width field.
        renderer = found;
        width = field;
        api.Logger.Notification(LogPrefix + "LibGUI " + version + ": its windows follow the GUI layer.");
        return true;
    }
}
