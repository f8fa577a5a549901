/*
 * Starts the game stand-in as the README does, with typed input on stdin, and reads what it prints.
 */
using Xunit;

namespace VsRtx.Game.Tests;

public class GameTests
{
    static (int Exit, string Output) Run(string dataPath, string input)
    {
        using var process = GameStandIn.Start(["--dataPath", dataPath], []);
        var output = process.StandardOutput.ReadToEndAsync();
        process.StandardInput.Write(input);
        process.StandardInput.Close();
        Assert.True(process.WaitForExit(120_000), "the game stand-in did not exit");
        return (process.ExitCode, output.Result);
    }

    /// <summary>With the add-on disabled in the settings, a world starts, a server command answers in the chat, and quit leaves cleanly.</summary>
    [Fact]
    public void ServerCommandAnswersInChatAndQuitLeavesCleanly()
    {
        string data = Directory.CreateTempSubdirectory("game-").FullName;
        File.WriteAllText(Path.Combine(data, "clientsettings.json"), """{ "disabledMods": ["vspt"] }""");
        var (exit, output) = Run(data, "world\n/nosuchcommand\nframes 3\nquit\n");
        Assert.Equal(0, exit);
        Assert.Contains("Mod vspt 0.1.0 (vspt), disabled", output);
        Assert.Contains("[Chat] No such command: nosuchcommand", output);
        Assert.Contains("Left the world", output);
        Assert.True(File.Exists(Path.Combine(data, "Logs", "server-main.log")));
    }
}
