/*
 * The pure half of SetupLauncher: where the patcher is beside the add-on, and the command line
 * that starts its setup or restore, as the patcher's usage gives them. It needs nothing of the
 * game, so it builds and is tested with the Settings files; the half that starts the patcher and
 * closes the game is Scene/SetupLauncher.cs.
 */
using VsRtx.Settings;

namespace VsRtx.Scene;

public static partial class SetupLauncher
{
    /// <summary>The patcher program, shipped in the add-on's patcher folder.</summary>
    public static string PatcherPath(string folder, bool windows) =>
        Path.Combine(folder, "patcher", windows ? "VsRtx.Patcher.exe" : "VsRtx.Patcher");

    /// <summary>
    /// The patcher's arguments for <paramref name="plan"/>'s setup, or for a restore when the plan is
    /// null. The patcher waits for this process to end, so the engine file is free, and then starts
    /// the game again the way it was started, or, where the host can't be restarted, says to start
    /// it from the launcher. The hooks it patches with are the add-on's own, in <paramref name="folder"/>.
    /// </summary>
    public static IReadOnlyList<string> Arguments(
        GameHost host, string folder, string dataPath, string? modsFolder, SetupPlan? plan,
        int processId, string relaunchFile, bool windows)
    {
        ArgumentNullException.ThrowIfNull(host);
        List<string> args = [plan is null ? "restore" : "setup", "--game", host.GameFolder, "--data", dataPath];
        if (plan is not null)
        {
            args.AddRange(["--hooks", Path.Combine(folder, "VsRtx.Hooks.dll"), "--game-version", SetupPlan.SupportedGameVersion]);
            if (plan.Fetch.Length > 0) args.AddRange(["--fetch", plan.Fetch]);
            if (modsFolder is not null) args.AddRange(["--mods", modsFolder]);
            if (!plan.Patch) args.AddRange(["--no-patch", "yes"]);
            args.AddRange(["--pause-on-error", "yes"]);
        }
        args.AddRange(["--wait-pid", processId.ToString(System.Globalization.CultureInfo.InvariantCulture)]);
        if (host.RelaunchExe is { } exe) args.AddRange(["--relaunch-args", relaunchFile, "--relaunch-exe", exe]);
        else args.AddRange(["--restart-from-launcher", "yes"]);
        // Started from the game, the patcher has no console of its own on Windows.
        if (windows) args.AddRange(["--own-window", "yes"]);
        return args;
    }
}
