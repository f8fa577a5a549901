/*
 * Scans the game's own process once, off the main thread, for the modules of a known
 * screen-blanking overlay, and warns the player from the main menu. MainMenuStarted starts a
 * background scan of the loaded module paths, then returns to the main thread to log the result
 * and show the warning. A found result is cached, so later main-menu visits warn again without
 * scanning. Three static flags keep scans from overlapping and stop the warning once it has been
 * shown or turned off.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading.Tasks;
using Vintagestory.API.Client;
using VsRtx.Settings;

namespace VsRtx.Scene;

/// <summary>
/// Looks once per session for an overlay injected into the game's process and warns the player about it
/// from the main menu, unless the player asked not to be warned again.
/// </summary>
internal static class OverlayCheck
{
    private const string LogPrefix = "[vspt] ";

    /// <summary>
    /// True while a background scan runs. It is set before Task.Run and cleared inside the queued
    /// main-thread task, so a second MainMenuStarted call in between returns early.
    /// </summary>
    private static bool looking;
    private static bool shown;
    /// <summary>
    /// Cached scan result. It stays null when nothing was found, so each later main-menu start
    /// scans again.
    /// </summary>
    private static InjectedOverlays.Found? found;

    private static string Title => Tr.Get("Overwolf is running inside Vintage Story");

    public static void MainMenuStarted(ICoreClientAPI api)
    {
        if (!OperatingSystem.IsWindows() || shown || looking)
        {
            return;
        }

        if (found is not null)
        {
            // Copied to a local so the queued lambda captures the result as it is now.
            InjectedOverlays.Found earlier = found;
            api.Event.EnqueueMainThreadTask(() => Warn(api, earlier), "vspt-overlay-warning");
            return;
        }

        looking = true;
        Task.Run(() =>
        {
            // Only this scan runs on the worker thread; the static fields below are written only
            // inside the queued task.
            InjectedOverlays.Found? overlay = InjectedOverlays.Overwolf(ModulePaths(api));
            api.Event.EnqueueMainThreadTask(() =>
            {
                looking = false;
                if (overlay is null)
                {
                    return;
                }

                found = overlay;
                api.Logger.Notification(LogPrefix + "Overlay: " + overlay.Name + " is in the game's process ("
                                        + string.Join(", ", overlay.Modules)
                                        + "); its in-game overlay has given players a black screen.");
                Warn(api, overlay);
            }, "vspt-overlay-check");
        });
    }

    /// <summary>
    /// Collects the file path of every module loaded in the current process. If listing fails with
    /// one of the three caught exceptions, the failure is logged and the list may be partial or
    /// empty. The VSPT_OVERLAY_MODULE path, when set, is appended either way.
    /// </summary>
    private static List<string> ModulePaths(ICoreClientAPI api)
    {
        List<string> paths = new();
        try
        {
            using Process process = Process.GetCurrentProcess();
            foreach (ProcessModule module in process.Modules)
            {
                paths.Add(module.FileName);
                // Each ProcessModule is disposed after its path is read; the Process itself is
                // released by the using declaration.
                module.Dispose();
            }
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException or NotSupportedException)
        {
            api.Logger.Notification(LogPrefix + "Overlay: the game's modules could not be listed (" + e.Message + ").");
        }

        string? extra = Environment.GetEnvironmentVariable("VSPT_OVERLAY_MODULE");
        if (!string.IsNullOrEmpty(extra))
        {
            paths.Add(extra);
        }

        return paths;
    }

    private static void Warn(ICoreClientAPI api, InjectedOverlays.Found overlay)
    {
        // When the setting is already off, the warning counts as handled without showing a dialog.
        if (!MenuSettings.Current.OverlayWarning)
        {
            shown = true;
            return;
        }

        string text = Tr.Format("{0}'s in-game overlay is in the game ({1}). Players with it have had a black screen in place of the traced view.",
                          new object[] { overlay.Name, string.Join(", ", overlay.Modules) })
                      + "\n\n"
                      + Tr.Get("If the world stays black, turn off Overwolf's in-game overlay for Vintage Story in Overwolf's settings, or quit Overwolf (the CurseForge app may have started it) before you start the game.");
        // shown is set only when Show returns true; otherwise it stays false and the next
        // main-menu start warns again from the cached result. The callback turns OverlayWarning
        // off, which sends later calls through the early return above.
        if (MenuConfirm.Show(api, Title, text, Tr.Get("OK"), Tr.Get("Don't warn again"),
                () => MenuSettings.Update(s => s with { OverlayWarning = false }), true, true, null))
        {
            shown = true;
        }
    }
}
