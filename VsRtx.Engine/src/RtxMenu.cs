/*
 * Finds and boots an optional scene assembly, either at game start through StartGame or at the
 * main menu through StartMainMenu, whichever finds it first. The shared loaded flag limits this to
 * one attempt per process. Load reflects into the assembly's MenuEntry.Boot, and a failure is
 * logged and leaves the public delegates as they were.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.Common;

namespace VsRtx.Engine;

/// <summary>
/// Loads the optional scene assembly that draws an HDR main menu, and holds
/// the delegates it hooks into the menu's drawing. Every failure leaves the
/// game's own menu as it is.
/// </summary>
public static class RtxMenu
{
    /// <summary>
    /// Offered once per menu frame; return true for a frame when a renderer
    /// has been drawn in place of the game's backdrop.
    /// </summary>
    public static Func<int, float, float, float, float, bool>? Background;

    /// <summary>
    /// Called at the start of the menu's GUI drawing.
    /// </summary>
    public static Action? GuiBegin;

    /// <summary>
    /// Called at the end of the menu's GUI drawing.
    /// </summary>
    public static Action? GuiEnd;

    /// <summary>
    /// Called once the scene assembly has been loaded at game start.
    /// </summary>
    public static Action<ICoreClientAPI>? GameStarting;

    /// <summary>
    /// The client is about to paint the main menu; tells whether this mod
    /// has a menu of its own to serve instead.
    /// </summary>
    public static Action<ICoreClientAPI, bool>? MainMenuStarted;

    static bool loaded;

    internal static void StartGame(
        ICoreClientAPI api,
        IEnumerable<string> modPaths,
        IEnumerable<string> extraModPaths,
        IEnumerable<string> disabledMods)
    {
        // A disabled entry that is exactly vspt, or that starts with vspt@, stops the search.
        if (loaded || disabledMods.Any(mod => mod == "vspt"
            || mod.StartsWith("vspt@", StringComparison.Ordinal))) return;
        // Both lists: the client's ModPaths and ExtraModPaths.
        foreach (string root in modPaths.Concat(extraModPaths ?? Array.Empty<string>()))
        {
            // Only the first root that contains the file is tried; later roots are never looked
            // at.
            string path = Path.GetFullPath(Path.Combine(root, "vspt", "VsRtx.Scene.dll"));
            if (!File.Exists(path)) continue;
            // Tried once, whatever the outcome.
            loaded = true;
            // GameStarting runs only when Load succeeded.
            if (Load(api, path)) GameStarting?.Invoke(api);
            return;
        }
    }

    internal static void StartMainMenu(ICoreClientAPI api, IEnumerable<ModContainer> mods)
    {
        // A zipped mod without a folder is unpacked first, so its folder holds
        // the scene assembly. Every failure leaves the game's own menu alone.
        var mod = mods.FirstOrDefault(mod => mod.Info?.ModID == "vspt" && mod.Enabled);
        if (mod != null && mod.FolderPath == null && mod.SourceType == EnumModSourceType.ZIP)
        {
            mod.Unpack(Path.Combine(GamePaths.Cache, "unpack"));
        }
        // A mod that still has no folder after unpacking, or that reports an error, is treated as
        // absent.
        if (mod?.FolderPath == null || mod.Error.HasValue) mod = null;
        if (!loaded && mod != null)
        {
            loaded = true;
            string path = Path.Combine(mod.FolderPath!, "VsRtx.Scene.dll");
            // A missing file still leaves loaded set, so no later call tries again.
            if (File.Exists(path)) Load(api, path);
        }
        // Consulted even without a menu assembly.
        MainMenuStarted?.Invoke(api, mod != null);
    }

    static bool Load(ICoreClientAPI api, string path)
    {
        try
        {
            // A missing MenuEntry type or Boot method is not an error: Load still returns true
            // without booting anything.
            var entry = Assembly.UnsafeLoadFrom(path).GetType("VsRtx.Scene.MenuEntry");
            entry?.GetMethod("Boot", BindingFlags.Public | BindingFlags.Static)?.Invoke(null, null);
            return true;
        }
        catch (Exception ex)
        {
            api.Logger.Warning("[vspt] The HDR main menu could not start, the menu stays as it is: {0}",
                ex.InnerException?.Message ?? ex.Message);
            return false;
        }
    }
}
