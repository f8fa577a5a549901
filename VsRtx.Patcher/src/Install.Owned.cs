/*
 * The part of the front end that runs once the one-setup-at-a-time lock is held: it sends patch,
 * setup, restore and status to their pieces, writes every line it says to the patcher's log as well
 * as to the console, and afterwards does what the launcher asked for (wait for the game, start it
 * again, keep the window open on a failure). The log is what a bug report later collects.
 */
using System.Globalization;
using System.Runtime.InteropServices;

namespace VsRtx.Patcher;

internal static partial class Install
{
    private static int RunOwned(string command, Dictionary<string, string> options)
    {
        var paths = new Paths(Required(options, "game"), Required(options, "data"));
        Directory.CreateDirectory(Path.GetDirectoryName(paths.Log)!);
        using var log = new StreamWriter(paths.Log, append: true) { AutoFlush = true };
        void Say(string line)
        {
            Console.WriteLine(line);
            log.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " " + line);
        }

        Say("vspt patcher " + command + ", game " + paths.Game + ", data " + paths.Data);
        var code = Guarded(() =>
        {
            // The game that started this is still closing; its engine file is locked until it has.
            if (options.TryGetValue("wait-pid", out var pid))
            {
                WaitForExit(int.Parse(pid, CultureInfo.InvariantCulture), Say);
            }

            return command switch
            {
                "patch" => PatchEngine(paths, Required(options, "hooks"), Say),
                "setup" => Setup.Run(options, Say, hooks => PatchEngine(paths, hooks, Say)),
                "restore" => Restore(paths, Say),
                _ => Status(paths, Say),
            };
        }, Say);

        // A setup pauses on its own failure, with its own prompt.
        if (code != 0 && command != "setup")
        {
            PauseOnError(options);
        }

        if (options.TryGetValue("relaunch-args", out var argumentsFile))
        {
            Relaunch(paths, options, argumentsFile, Say);
        }

        RestartFromLauncher(command, options, Say);
        return code;
    }
}

/// <summary>
/// The patcher started by the game with --own-window runs detached from any console on Windows, so
/// it opens one to show what it does and to ask for Enter; elsewhere the caller gives it a terminal.
/// </summary>
internal static class OwnConsole
{
    [DllImport("kernel32.dll")]
    private static extern IntPtr GetConsoleWindow();

    [DllImport("kernel32.dll")]
    private static extern bool AllocConsole();

    public static void Take()
    {
        if (!OperatingSystem.IsWindows() || GetConsoleWindow() != IntPtr.Zero || !AllocConsole())
        {
            return;
        }

        Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
        Console.SetIn(new StreamReader(Console.OpenStandardInput()));
    }
}
