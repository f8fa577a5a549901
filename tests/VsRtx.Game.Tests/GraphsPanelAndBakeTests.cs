/*
 * What a running game does that the stand-in left out, run from the game
 * stand-in's start: one world in which Alt+F3 is pressed twice with the OpenGL inventory logging its
 * sweeps, the photo panel's Leave button is clicked, then a scene capture is taken, which the
 * material-pack tool bakes as its users run it. The sweeps and the capture come in wall time, so
 * frames are typed until the output says so; a chat line marks each press's end.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using Xunit;

namespace VsRtx.Game.Tests;

public class GraphsPanelAndBakeTests
{
    /// <summary>The data folder and what the game printed.</summary>
    static readonly Lazy<(string Data, string Output)> World = new(() =>
    {
        string data = Directory.CreateTempSubdirectory("graphs-").FullName;
        using var game = new GameStandIn.Session(["--dataPath", data], [("VS_RTX_GL_INVENTORY", "1")]);
        game.Type("world\n");
        game.Until(said => said.Contains("[vspt] Handover: the traced view has the screen"), 120);
        // A chat line before each press, then two sweeps, so the last sweep before the next line saw what the press showed.
        foreach (string shown in new[] { "alone", "charts" })
        {
            game.Type($"say {shown}\nkey Alt+F3\n");
            game.Until(said => said.IndexOf("[Chat] Player: " + shown) is >= 0 and var at && Regex.Count(said[at..], @"OpenGL inventory: \d+ textures") >= 2, 120);
        }
        game.Type("say done\n");
        // The panel sits at the window's right; its Leave button is at 1200,482 in the 1280x720 window.
        game.Type("frames 30\nkey F12\nmouse 1200 482\nframes 3\nkey F12\nlist\nkey Escape\nkey Escape\n.vspt capture c1\n");
        game.Until(said => said.Contains("[Chat] Wrote"), 120);
        game.Type("quit\n");
        return (data, game.Finish(60));
    });

    [Fact]
    public void AltF3ShowsTheGraphsAloneFirstThenWithTheCharts()
    {
        string output = World.Value.Output;
        int Textures(string next) => int.Parse(Regex.Matches(output[..output.IndexOf("[Chat] Player: " + next)], @"OpenGL inventory: (\d+) textures")[^1].Groups[1].Value);
        // The charts' texts (status lines, pie legends) come only with the second press, on top of the graphs' titles.
        Assert.True(Textures("done") > Textures("charts"), output);
    }

    [Fact]
    public void ThePhotoPanelsLeaveButtonLeavesWithoutRefocusing()
    {
        string output = World.Value.Output;
        int reopened = output.IndexOf("[vspt] Photo mode opened.", output.IndexOf("[vspt] Photo mode closed:"));
        Assert.True(reopened > 0, output);
        // A click the panel took leaves the status as it was: no focus was set.
        Assert.Matches(new Regex(@"^status DynamicText = $", RegexOptions.Multiline), output[reopened..].Replace("\r", ""));
    }

    [Fact]
    public void ThePackToolBakesACaptureFromTheGameFindingItsEntriesByName()
    {
        string capture = Path.Combine(World.Value.Data, "vspt", "captures", "c1.vsrtxcap"), root = Directory.CreateTempSubdirectory("graphs-pack-").FullName;
        string tool = GameStandIn.Built("Game").Replace("/stubs/Game/bin/", "/VsRtx/tool/bin/").Replace("Vintagestory.dll", "vspt-pack.dll");
        string Pack(params string[] arguments)
        {
            using var process = Process.Start(new ProcessStartInfo("dotnet", [tool, .. arguments]) { RedirectStandardOutput = true, WorkingDirectory = root })!;
            string said = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            Assert.True(process.ExitCode == 0, said);
            return said;
        }
        Pack("new", "granite");
        // A 2x2 height map for the world's rock, game:block/stone/rock/granite1.
        string maps = Directory.CreateDirectory(Path.Combine(root, "granite", "textures", "game", "block", "stone", "rock")).FullName;
        File.WriteAllBytes(Path.Combine(maps, "granite1.height.png"), Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAIAAAACCAAAAABX3VL4AAAADElEQVR4nGNg+A+EAAYAAf+T0eSJAAAAAElFTkSuQmCC"));
        Pack("build", "granite", "granite-mod");
        // A rule file that is JSON but no object, and a colour with a word in it, are reported; the bake goes on.
        string rules = Directory.CreateDirectory(Path.Combine(root, "granite-mod", "assets", "game", "materials")).FullName;
        File.WriteAllText(Path.Combine(rules, "list.json"), "[]");
        File.WriteAllText(Path.Combine(rules, "colour.json"), """{ "materials": { "block/stone/rock/granite1": { "emissiveColor": [1, "red", 0] } } }""");
        string baked = Pack("bake", capture, "side.bin", "granite-mod");
        Assert.Contains("\"WithNormalMap\": 1", baked);
        Assert.Contains("list.json: ", baked);
        Assert.Contains("game:block/stone/rock/granite1: emissiveColor wants three numbers; it is not used", baked);
    }
}
