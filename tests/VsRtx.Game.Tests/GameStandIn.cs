/*
 * Starts the built game stand-in the way the README does, for every test of this project: input and
 * output redirected, and the add-on's update check pointed at a port of this machine where nothing
 * answers, unless a run names its own Mod DB.
 */
using System.Diagnostics;
using System.Reflection;
using Xunit;

namespace VsRtx.Game.Tests;

static class GameStandIn
{
    /// <summary>A build output whose path this project's build records by key: Game, ModDb, Sampler.</summary>
    public static string Built(string key) => typeof(GameStandIn).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == key).Value!;

    /// <summary>Starts the game with the arguments after the program and the environment over the update check's.</summary>
    public static Process Start(IEnumerable<string> arguments, IEnumerable<(string Name, string Value)> environment)
    {
        var start = new ProcessStartInfo("dotnet", [Built("Game"), .. arguments]) { RedirectStandardInput = true, RedirectStandardOutput = true };
        start.Environment["VSPT_MOD_DB"] = "http://127.0.0.1:1/";
        foreach (var (name, value) in environment) start.Environment[name] = value;
        return Process.Start(start)!;
    }

    /// <summary>Types all the input at once, waits for the game to exit with 0 and returns what it printed.</summary>
    public static string Run(IEnumerable<string> arguments, string input, IEnumerable<(string Name, string Value)> environment)
    {
        using var process = Start(arguments, environment);
        var output = process.StandardOutput.ReadToEndAsync();
        process.StandardInput.Write(input);
        process.StandardInput.Close();
        Assert.True(process.WaitForExit(120_000), "the game stand-in did not exit");
        Assert.True(process.ExitCode == 0, output.Result);
        return output.Result;
    }

    /// <summary>
    /// Types the lines one by one, a line "~text" running frames until the output holds that text (the game's timers count wall
    /// time); waits for the game to exit with 0 and returns what it printed.
    /// </summary>
    public static string Typed(IEnumerable<string> arguments, string input, IEnumerable<(string Name, string Value)> environment)
    {
        using var process = Start(arguments, environment);
        var output = new System.Text.StringBuilder();
        process.OutputDataReceived += (_, line) => { lock (output) output.AppendLine(line.Data); };
        process.BeginOutputReadLine();
        string Seen() { lock (output) return output.ToString(); }
        foreach (string line in input.Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            if (!line.StartsWith('~')) { process.StandardInput.WriteLine(line); continue; }
            var waited = Stopwatch.StartNew();
            while (!Seen().Contains(line[1..]) && waited.Elapsed.TotalSeconds < 60) { process.StandardInput.WriteLine("frames 10"); Thread.Sleep(200); }
        }
        process.StandardInput.Close();
        Assert.True(process.WaitForExit(180_000), "the game stand-in did not exit");
        process.WaitForExit(); // the last output lines arrive only after this
        Assert.True(process.ExitCode == 0, Seen());
        return Seen();
    }
}
