/*
 * The add-on's slips, run from the game stand-in with typed input: the setup reminder's
 * command on the game's own (unpatched) engine, in a copy of the game with the stand-in engine as
 * built before the patch; and one world run with the simulated cold compile, a spawn code given with
 * its domain and the change trace on, whose CSV is tried while the game still runs after leaving.
 * Each job keeps its own assertion.
 */
using System.Diagnostics;
using Xunit;

namespace VsRtx.Game.Tests;

public class SetupReminderAndWorldRunTests
{
    /// <summary>What the GL stand-in names as the device: a supported card and driver, so the setup plan gets past the machine check.</summary>
    static readonly (string, string)[] Rtx = [("VS_STANDIN_GL_VENDOR", "NVIDIA Corporation"),
        ("VS_STANDIN_GL_RENDERER", "NVIDIA GeForce RTX 4070/PCIe/SSE2"), ("VS_STANDIN_GL_VERSION", "4.6.0 NVIDIA 560.35.03")];

    /// <summary>The world run: its output, and what opening the change CSV alone said after leaving, while the game still ran.</summary>
    static readonly Lazy<(string Output, string? CsvOpen)> World = new(() =>
    {
        string data = Directory.CreateTempSubdirectory("reminder-").FullName;
        using var game = new GameStandIn.Session(["--dataPath", data],
            [("VS_RTX_LIVE_TEST_COLD_COMPILE", "30"), ("VS_RTX_LIVE_TEST_SPAWN", "game:sheep,2,1"), ("VS_RTX_TRACE_CHANGES", "1")]);
        game.Type("world\n");
        game.Until(seen => seen.Contains("the world resumed"));
        game.Until(seen => seen.Contains("2 of 2 arrived"));
        game.Type("leave\n");
        game.Until(seen => seen.Contains("Left the world"));
        // A writer still open holds the file, so it cannot be opened alone.
        string? csvOpen = null;
        try { using (File.Open(Directory.GetFiles(Path.Combine(data, "Logs"), "vsrtx-changes-*.csv").Single(), FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { } }
        catch (IOException e) { csvOpen = e.Message; }
        game.Type("quit\n");
        return (game.Finish(120), csvOpen);
    });

    [Fact]
    public void SetupReminderCommandRunsSetupOnTheGamesOwnEngine()
    {
        // A copy of the game whose engine is the stand-in as built, before the patch; the big folders are linked.
        string built = Path.GetDirectoryName(GameStandIn.Built("Game"))!, root = Directory.CreateTempSubdirectory("reminder-").FullName;
        string game = Directory.CreateDirectory(Path.Combine(root, "game")).FullName;
        foreach (string file in Directory.GetFiles(built)) File.Copy(file, Path.Combine(game, Path.GetFileName(file)));
        foreach (string dir in Directory.GetDirectories(built)) Directory.CreateSymbolicLink(Path.Combine(game, Path.GetFileName(dir)), dir);
        File.Copy(Path.Combine(built.Replace("/stubs/Game/bin/", "/stubs/VintagestoryLib/bin/"), "VintagestoryLib.dll"), Path.Combine(game, "VintagestoryLib.dll"), true);
        var start = new ProcessStartInfo("dotnet", [Path.Combine(game, "Vintagestory.dll"), "--dataPath", Path.Combine(root, "data")]) { RedirectStandardInput = true, RedirectStandardOutput = true };
        start.Environment["VSPT_MOD_DB"] = "http://127.0.0.1:1/";
        foreach (var (name, value) in Rtx) start.Environment[name] = value;
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEndAsync();
        // The setup window's "Not now", then the command the reminder names.
        process.StandardInput.Write("world\nframes 3\nmouse 643 426\n.vspt setup\nlist\nquit\n");
        process.StandardInput.Close();
        Assert.True(process.WaitForExit(120_000), "the game stand-in did not exit");
        string seen = output.Result;
        Assert.Contains("Type .vspt setup to set it up.", seen);
        Assert.DoesNotContain("No such command", seen);
        // The command offers the setup window again, as on the patched engine.
        Assert.Contains("[Chat] VSPT needs setting up", seen);
        Assert.Contains("@468,426 TextButton = Set up and restart", seen[seen.IndexOf("[Chat] VSPT needs setting up")..]);
    }

    [Fact]
    public void ColdCompileKeepsTheCoverAndPausesTheWorldUntilItEnds()
    {
        string seen = World.Value.Output;
        int paused = seen.IndexOf("Handover: the world paused while the path tracing shaders compile");
        Assert.True(paused > 0, seen);
        Assert.True(paused < seen.IndexOf("Handover: the traced view has the screen"), seen);
        Assert.Contains("Handover: the world resumed after", seen);
    }

    [Fact]
    public void SpawnCodeWithItsDomainLogsEachArrival()
    {
        Assert.Contains("[vspt] Test spawn: game:sheep 2 of 2 arrived", World.Value.Output);
    }

    [Fact]
    public void LeavingTheWorldClosesTheChangeTrace()
    {
        Assert.Null(World.Value.CsvOpen);
    }
}
