/*
 * The in-world jobs, each run from the game stand-in's start with typed input: bring-up and
 * teardown, the live view through the native stand-in and its modes, the handover, the hot keys,
 * the .vspt subcommands and the frame graphs. One long world run shows most of them; each job keeps
 * its own assertion.
 */
using System.Reflection;
using System.Text.Json;
using Xunit;

namespace VsRtx.Game.Tests;

public class InWorldTests
{
    /// <summary>
    /// Build paths come from assembly metadata recorded by the build; here the Game key is used to
    /// find the add-on's Scene assembly in the Mods folder next to the built game.
    /// </summary>
    static string Built(string key) => GameStandIn.Built(key);

    /// <summary>Types the lines one by one, as GameStandIn.Typed does, in a new data folder.</summary>
    static (string Data, string Output) Run(string input, params (string Name, string Value)[] environment)
    {
        // Each run gets a fresh temporary data folder, so settings, logs, screenshots and captures
        // from one run cannot leak into another run's assertions.
        string data = Directory.CreateTempSubdirectory("inworld-").FullName;
        return (data, GameStandIn.Typed(["--dataPath", data], input, environment));
    }

    /// <summary>A world with the core started late and only the player's column needed, so the shaders still compile when the scene is in.</summary>
    static readonly Lazy<(string Data, string Output)> World = new(() => Run("""
        world
        ~[vspt] Handover: the traced view has the screen
        frames 30
        .vspt live
        mouse 640 700
        ~figures posed
        key Alt+F3
        frames 5
        key F7
        .vspt live
        key F6
        key Alt+PageUp
        key Alt+PageUp
        key Alt+PageDown
        .vspt capture bad/name
        ~That name cannot be used
        .vspt capture c1
        frames 60
        .vspt stats
        ~Wrote
        key F8
        key F12
        .vspt farterrain 4
        .vspt farfaces plain
        .vspt farfaces weird
        .vspt materials all
        .vspt waves 2
        .vspt waves 5
        .vspt clouds kind stratus
        .vspt clouds kind fog
        .vspt clouds dump
        ~Cloud dump:
        .vspt probe
        .vspt exposure
        .vspt highlight 3
        .vspt highlight 0
        leave
        key F12
        quit

        """, ("VS_RTX_LIVE_EARLY", "0"), ("VS_RTX_LIVE_NEAR_CHUNKS", "0")));

    /// <summary>
    /// The first read of Out starts the shared world run, once for every fact in this class. Later
    /// reads return the same captured text, so facts share one process and one data folder.
    /// </summary>
    static string Out => World.Value.Output;

    /// <summary>
    /// Returns the text after the first ordinal match of the marker. For example, After("+0.7
    /// stops") lets a check require that the +0.3 message came later in the run.
    /// </summary>
    static string After(string marker) => Out[(Out.IndexOf(marker, StringComparison.Ordinal) + marker.Length)..];

    [Fact]
    public void BringUpStartsHelpersInOrderAndTeardownGivesF12Back()
    {
        string[] order = ["[vspt] GC latency", "[vspt] System memory ledger", "[vspt] Scene layer active", "[vspt] Mod materials", "[vspt] Live view started"];
        // Zip with Skip(1) pairs each marker with the next, so four pairs check that the five
        // markers appear in this order. A missing first marker fails the >= 0 test. A missing
        // second one gives -1, which fails the < test.
        Assert.All(order.Zip(order.Skip(1)), pair => Assert.True(Out.IndexOf(pair.First) >= 0 && Out.IndexOf(pair.First) < Out.IndexOf(pair.Second), pair.ToString()));
        // In the world with the view off F12 falls to the screenshot (moved to Shift+F12); after leaving, F12 is the screenshot's again.
        Assert.Equal(2, Directory.GetFiles(Path.Combine(World.Value.Data, "Screenshots")).Length);
        // Only the text after leaving is searched, so a screenshot taken inside the world cannot
        // satisfy this check.
        Assert.Contains("Screenshot saved", After("Left the world"));
    }

    [Fact]
    public void LiveViewHoldsTheChunksTheEngineTesselated()
    {
        // Group 1 is the unit count and group 2 the vertex count. The vertex count may carry
        // thousands separators, which are stripped before it is parsed as a long. The pattern also
        // requires zero dropped units.
        var live = System.Text.RegularExpressions.Regex.Match(Out, @"\[Chat\] overlay on, (\d+) chunk units \(\d+ pending, 0 dropped\), ([\d,]+) vertices");
        Assert.True(live.Success, Out);
        Assert.True(int.Parse(live.Groups[1].Value) > 0 && long.Parse(live.Groups[2].Value.Replace(",", "")) > 0);
        Assert.Contains("[vspt] Atlas, materials and tint handed to the native core", Out);
        Assert.Contains("Materials from ", Out);
    }

    [Theory]
    [InlineData("off", "The live view is not running")]
    [InlineData("window", "Live view started (window)")]
    [InlineData("game", "Live view started (game)")]
    public void LiveModesDoWhatTheCodeSays(string mode, string said)
    {
        string output = Run("world\nframes 20\n.vspt live\nquit\n", ("VS_RTX_LIVE", mode)).Output;
        Assert.Contains(said, output);
        // With mode off, no "chunk units" line may appear; with window or game, one must. Tying
        // both sides into one equality makes either mismatch fail.
        Assert.Equal(mode == "off", output.Contains("chunk units") == false);
    }

    /// <summary>
    /// [1-9]\d* requires a positive shown count, so a run where no figure reaches the core fails.
    /// </summary>
    [Fact]
    public void PlayersOwnBodyReachesTheCore()
        => Assert.Matches(@"\[vspt\] Entities: .* figures posed .*, [1-9]\d* shown \(was", Out);

    /// <summary>A left click below the view's centre breaks the block ahead; its chunk reaches the core again, tesselated anew.</summary>
    [Fact]
    public void ClickBreaksTheBlockAndTheCoreGetsItsChunkAgain()
    {
        // The shared run types .vspt live before the click at 640,700 and again after it. The
        // first two overlay lines must therefore report different vertex counts, which shows that
        // the broken block's chunk was tesselated anew.
        var vertices = System.Text.RegularExpressions.Regex.Matches(Out, @"\[Chat\] overlay on, \d+ chunk units \(\d+ pending, 0 dropped\), ([\d,]+) vertices").Select(m => m.Groups[1].Value).ToList();
        Assert.True(vertices.Count >= 2 && vertices[0] != vertices[1], Out);
        Assert.Contains("Break 1 at ", File.ReadAllText(Path.Combine(World.Value.Data, "Logs", "client-main.log")));
    }

    [Fact]
    public void HandoverCoversWithCompileProgressAndPausesUntilDone()
    {
        // [0-3] of 4 accepts only progress lines from before compiling finished, so the cover must
        // have been shown while the shaders were still compiling.
        Assert.Matches(@"\[vspt\] Loading cover: Compiling the path tracing shaders, once after an update: [0-3] of 4", Out);
        // Searching only after the pause line makes the resume line's order part of the check.
        Assert.Contains("[vspt] Handover: the world resumed after", After("[vspt] Handover: the world paused"));
    }

    [Fact]
    public void HotKeysSwitchTheViewAndSaveSettings()
    {
        Assert.Contains(", materials off,", Out);
        Assert.Contains("[Chat] vspt: accumulating reference", Out);
        Assert.Contains("[Chat] vspt: exposure +0.7 stops", Out);
        Assert.Contains("[Chat] vspt: exposure +0.3 stops", After("+0.7 stops"));
        Assert.Contains("[Chat] vspt: path traced view off", Out);
        using var settings = JsonDocument.Parse(File.ReadAllText(Path.Combine(World.Value.Data, "ModConfig", "vspt.json")));
        Assert.False(settings.RootElement.GetProperty("RayTracing").GetBoolean());
        // The saved bias is compared to one third at three decimal places, matching the +0.3 stops
        // the chat shows last, so float rounding in the file still passes.
        Assert.Equal(1f / 3f, settings.RootElement.GetProperty("ExposureBiasStops").GetSingle(), 3);
    }

    [Fact]
    public void CaptureWritesAReadableFileAndRefusesABadName()
    {
        // The refused name bad/name contains a path separator; the run then writes c1 under the
        // same command.
        Assert.Contains("[Chat] That name cannot be used as a file name.", Out);
        string file = Path.Combine(World.Value.Data, "vspt", "captures", "c1.vsrtxcap");
        // The capture reader is loaded by reflection from the add-on's Mods/vspt folder, so this
        // test project needs no compile-time reference to VsRtx.Scene.
        var scene = Assembly.LoadFrom(Path.Combine(Path.GetDirectoryName(Built("Game"))!, "Mods", "vspt", "VsRtx.Scene.dll"));
        using (var stream = File.OpenRead(file))
        {
            // Read is static, so it is invoked with a null target and the open file stream as its
            // one argument.
            object capture = scene.GetType("VsRtx.Capture.CaptureFormat")!.GetMethod("Read")!.Invoke(null, [stream])!;
            var regions = (System.Collections.ICollection)capture.GetType().GetProperty("Regions")!.GetValue(capture)!;
            Assert.True(regions.Count > 0);
        }
        File.Delete(file);
    }

    [Fact]
    public void SubcommandsAnswerAndRefuseWrongArguments()
    {
        Assert.Matches(@"\[Chat\] [1-9]\d* chunk regions, [1-9]\d* meshes", Out);
        Assert.Contains("a comparison over 9 blocks either way", Out);
        Assert.Contains("[vspt] Far terrain probe:", Out);
        Assert.Contains("[Chat] Far terrain faces: plain; baking", Out);
        Assert.Contains("[Chat] Far terrain faces are vanilla (the game's shading per facing, baked)", Out);
        Assert.Contains("[Chat] Mod materials, read in", Out);
        Assert.Contains("[Chat] The sea's waves are driven by a wind of 2 until", Out);
        Assert.Contains("[Chat] A wind from 0 (calm) to 4", Out);
        Assert.Contains("[Chat] '.vspt clouds kind' takes mixed", Out);
        // The dump must report all three of its files as written.
        Assert.Matches(@"\[Chat\] \[vspt\] Cloud dump: 3 of 3 files written", Out);
        Assert.Contains("the waves have no sea: the game's oceanity there none", Out);
        Assert.Contains("stops = setting +0.33", Out);
        Assert.Contains("[Chat] 27 blocks highlighted.", Out);
        Assert.Contains("[Chat] Highlight cleared.", Out);
    }

    [Fact]
    public void FpsGraphKeyIsTakenOverForTheCharts()
    {
        Assert.Contains("[vspt] Alt+F3 cycles the frame graphs: alone, with the charts, off", Out);
        // If the add-on did not take over Alt+F3, the game would answer "No key Alt+F3".
        Assert.DoesNotContain("No key Alt+F3", Out);
    }
}
