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
        using var game = new Session(arguments, environment);
        foreach (string line in input.Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
            if (line.StartsWith('~')) game.Until(seen => seen.Contains(line[1..]));
            else game.Type(line + "\n");
        return game.Finish(180);
    }

    /// <summary>A running game whose output is gathered as it comes, typed to while it runs.</summary>
    public sealed class Session : IDisposable
    {
        readonly Process process;
        readonly System.Text.StringBuilder output = new();

        public Session(IEnumerable<string> arguments, IEnumerable<(string Name, string Value)> environment)
        {
            process = Start(arguments, environment);
            process.OutputDataReceived += (_, line) => { lock (output) output.AppendLine(line.Data); };
            process.BeginOutputReadLine();
        }

        /// <summary>What the game has printed so far.</summary>
        public string Output { get { lock (output) return output.ToString(); } }

        public void Type(string input)
        {
            process.StandardInput.Write(input);
            process.StandardInput.Flush();
        }

        /// <summary>Types <paramref name="frames"/> every <paramref name="pauseMs"/> ms until the output passes the check or the seconds are up: the game's timers count wall time.</summary>
        public void Until(Func<string, bool> seen, int seconds = 60, string frames = "frames 10\n", int pauseMs = 200)
        {
            for (var waited = Stopwatch.StartNew(); !seen(Output) && waited.Elapsed.TotalSeconds < seconds; Thread.Sleep(pauseMs)) Type(frames);
        }

        /// <summary>Ends the input, waits that many seconds for the game to exit with 0 and returns what it printed.</summary>
        public string Finish(int seconds)
        {
            process.StandardInput.Close();
            Assert.True(process.WaitForExit(seconds * 1000), "the game stand-in did not exit");
            process.WaitForExit(); // the last output lines arrive only after this
            Assert.True(process.ExitCode == 0, Output);
            return Output;
        }

        public void Dispose() => process.Dispose();
    }
}
