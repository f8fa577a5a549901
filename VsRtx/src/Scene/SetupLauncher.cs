/*
 * Starts the patcher (001) from the game for a setup or a removal, then closes the game so the
 * patcher can change the engine; the patcher starts the game again afterwards where the host can
 * be restarted. Host asks where the game runs from. The command line itself is built in
 * Settings/SetupLauncher.Arguments.cs, which needs nothing of the game.
 */
using System.Diagnostics;
using System.Text.Json;
using Vintagestory.API.Client;
using Vintagestory.API.Config;
using Vintagestory.Client;
using Vintagestory.Client.NoObf;
using VsRtx.Settings;

namespace VsRtx.Scene;

/// <summary>Hands setup and removal to the patcher, which can change the engine only once the game has closed.</summary>
public static partial class SetupLauncher
{
    private const string LogPrefix = "[vspt] ";

    /// <summary>Where this game runs from and how it was started, from this process.</summary>
    public static GameHost Host() => GameHost.Check(
        Environment.ProcessPath, typeof(ScreenManager).Assembly.Location, Environment.GetCommandLineArgs());

    /// <summary>Runs the plan's setup: fetches its mods, patches the engine if it says so, and restarts.</summary>
    public static void Setup(ICoreClientAPI api, string folder, SetupPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        Launch(api, folder, plan);
    }

    /// <summary>Puts the game's own engine back and restarts; the mods stay installed.</summary>
    public static void Remove(ICoreClientAPI api, string ownFolder) => Launch(api, ownFolder, null);

    private static void Launch(ICoreClientAPI api, string folder, SetupPlan? plan)
    {
        ArgumentNullException.ThrowIfNull(api);
        GameHost host = Host();
        if (host.Refusal is { } refusal)
        {
            SetupChat.Say(api, refusal);
            return;
        }

        bool windows = OperatingSystem.IsWindows();
        string data = Path.GetFullPath(GamePaths.DataPath);
        string patcher = PatcherPath(folder, windows);
        try
        {
            // The arguments the game was started with, for the patcher's restart.
            string relaunch = Path.Combine(data, "vspt", "relaunch-args.json");
            Directory.CreateDirectory(Path.GetDirectoryName(relaunch)!);
            File.WriteAllText(relaunch, JsonSerializer.Serialize(host.RelaunchArguments));

            ProcessStartInfo start = new(patcher) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(patcher)! };
            foreach (string argument in Arguments(host, folder, data, ModInventory.OwnModsFolder(), plan, Environment.ProcessId, relaunch, windows))
                start.ArgumentList.Add(argument);
            using Process? started = Process.Start(start);
            if (started is null) throw new InvalidOperationException("the patcher did not start");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            SetupChat.Say(api, Tr.Format("VSPT could not start its setup ({0}): {1}", patcher, e.Message));
            return;
        }

        api.Logger.Notification(LogPrefix + "Setup: the patcher runs ({0}); the game closes for it.", plan is null ? "restore" : "setup");
        // The patcher waits for this process to end before it touches the engine.
        api.Event.EnqueueMainThreadTask(() =>
        {
            if (ScreenManager.Platform is ClientPlatformWindows { window: { } window }) window.Close();
            else Environment.Exit(0);
        }, "vspt-setup-close");
    }
}
