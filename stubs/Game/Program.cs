/*
 * The game stand-in program (see ../../README.md), named Vintagestory as the patcher's Relaunch
 * starts it and AssertNotRunning looks for it. It takes the data folder (--dataPath, with Mods,
 * ModConfig and Logs), starts the client on the patched stand-in engine, and between frames reads
 * one typed command a line from stdin, for the engine's screen manager to carry out. Chat and log
 * lines go to stdout.
 */
using Vintagestory.API.Config;
using Vintagestory.Client;
using Vintagestory.Client.NoObf;
using Vintagestory.Common;

namespace Vintagestory;

public static class Program
{
    const string Usage = """
        Vintagestory [--dataPath <folder>] [--addModPath <folder>]...
        Input, one a line: .cmd or /cmd (chat commands), say <text>, world, leave, settings, escape,
        key <F8|Alt+PageUp|...>, list, set <key> <value>, click <key>, mouse <x> <y> [button],
        frames <n>, quit
        """;

    public static int Main(string[] args)
    {
        var parsed = new ClientProgramArgs();
        for (int i = 0; i < args.Length; i += 2)
        {
            if (i + 1 >= args.Length || args[i] is not ("--dataPath" or "--addModPath"))
            {
                Console.Error.WriteLine(Usage);
                return 1;
            }
            if (args[i] == "--dataPath") parsed.DataPath = GamePaths.DataPath = Path.GetFullPath(args[i + 1]);
            else parsed.AddModPath = [.. parsed.AddModPath, Path.GetFullPath(args[i + 1])];
        }
        // The game runs in its own folder; relative mod paths start there.
        Directory.SetCurrentDirectory(GamePaths.Binaries);
        foreach (string folder in new[] { GamePaths.DataPathMods, GamePaths.ModConfig, GamePaths.Logs }) Directory.CreateDirectory(folder);
        // Each start begins new log files, as the game's do.
        foreach (string log in Directory.GetFiles(GamePaths.Logs, "client-*.log").Concat(Directory.GetFiles(GamePaths.Logs, "server-*.log"))) File.Delete(log);
        ClientSettings.Load();
        // Cairo comes in with the machine's older Brotli library among its own, loaded for all;
        // one round trip first binds the runtime's Brotli calls to the runtime's own copy, which
        // would otherwise reach the older one and crash.
        System.IO.Compression.BrotliDecoder.TryDecompress(new byte[] { 0x3B }, new byte[1], out _);
        ScreenManager.ConsoleInput = Read;
        var client = new ClientProgram(new FileLogger("client-main.log"));
        try
        {
            client.Start(parsed, args);
        }
        catch (Exception e)
        {
            // As the game does, a crash is written to its own log, and the game ends.
            new FileLogger("client-crash.log").Log("Fatal", "The game crashed: {0}", e);
            return 1;
        }
        // The window is closed, by quit or by a mod: the world is left and the settings kept.
        client.screenManager.LeaveWorld();
        ClientSettings.Save();
        return 0;
    }

    /// <summary>Carries out one typed line; returns the frames to run before the next. The end of input quits.</summary>
    static int Read(ScreenManager screens)
    {
        string line = Console.ReadLine()?.Trim();
        string error = null;
        switch (line?.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries))
        {
            case null or ["quit"]: screens.Quit(); break;
            case []: break;
            case [var chat, ..] when chat[0] is '.' or '/': screens.Chat(line); break;
            case ["say", ..]: screens.Chat(line[3..].Trim()); break;
            case ["world"]: screens.StartWorld(); break;
            case ["leave"]: screens.LeaveWorld(); break;
            case ["settings"]: screens.OpenSettings(); break;
            case ["escape"]: screens.Escape(); break;
            case ["key", var keys]: error = screens.PressKey(keys) ? null : "No key " + keys; break;
            case ["list"]: foreach (string element in screens.ListDialog()) Console.WriteLine(element); break;
            case ["set", var key, var value]: error = screens.SetValue(key, value); break;
            case ["click", var key]: error = screens.Click(key); break;
            case ["mouse", var x, var rest] when int.TryParse(x, out int px) && rest.Split(' ') is [var y, ..] and var more && int.TryParse(y, out int py):
                screens.MouseClick(px, py, more.Length > 1 && int.TryParse(more[1], out int button) ? button : 0);
                break;
            case ["frames", var n] when int.TryParse(n, out int frames) && frames > 0: return frames;
            default: error = Usage; break;
        }
        if (error != null) Console.WriteLine(error);
        return 1;
    }
}
