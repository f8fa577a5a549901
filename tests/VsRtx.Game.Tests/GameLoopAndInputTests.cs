/*
 * What a running game does that the stand-in left out, each read from the game stand-in's start with
 * typed input: the Done stage closing each frame, the block change a click makes, the block under
 * the mouse as the aimed block, the camera turned through the input's yaw and pitch, and the /tp the
 * test walk sends.
 */
using Xunit;

namespace VsRtx.Game.Tests;

public class GameLoopAndInputTests
{
    static (string Data, string Output) Run(string input, params (string Name, string Value)[] environment)
    {
        string data = Directory.CreateTempSubdirectory("gameloop-").FullName;
        return (data, GameStandIn.Run(["--dataPath", data], input, environment.Select(e => ("VS_RTX_" + e.Name, e.Value))));
    }

    /// <summary>
    /// The view held turned to +X from the world's first second, then a click that breaks the block ahead and leaves the mouse
    /// there, and ten seconds for the decal showcase (which waits for an aimed block; none lies up the screen's corner before).
    /// </summary>
    static readonly Lazy<(string Data, string Output)> Aimed = new(() => Run("world\nframes 120\nmouse 640 700\nframes 600\nquit\n",
        ("TRACE_CHANGES", "1"), ("SHOWCASE_DECALS", "1"), ("FAR_TERRAIN_VIEW", "0,90")));

    [Fact]
    public void DoneStageWritesTheFrameTimes()
        => Assert.True(File.ReadLines(Directory.GetFiles(Path.Combine(Aimed.Value.Data, "Logs"), "vspt-game-frames-*.csv").Single()).Count() > 100);

    [Fact]
    public void BrokenBlockReachesTheChangeTrace()
    {
        string trace = File.ReadAllText(Directory.GetFiles(Path.Combine(Aimed.Value.Data, "Logs"), "vsrtx-changes-*.csv").Single());
        Assert.Matches(@",emptied,\d+,96,\d+,0,\d+,127,\d+,game:rock-granite,", trace);
    }

    [Fact]
    public void DecalShowcaseMarksTheAimedBlock()
        => Assert.Matches(@"\[vspt\] VS_RTX_SHOWCASE_DECALS: put a stage 6 decal on \d+, 127, \d+ \(try 1\)\.", Aimed.Value.Output);

    /// <summary>
    /// The viewpoint's yaw of 90 degrees turns the camera from +Z to +X: the click broke the block two along +X from the player at
    /// x 16400, and the mouse then aims at the next one.
    /// </summary>
    [Fact]
    public void FarTerrainViewTurnsTheCamera()
        => Assert.Contains("decal on 16403, 127, ", Aimed.Value.Output);

    [Fact]
    public void TestWalkTeleportsFirst()
    {
        string output = Run("world\nframes 200\nquit\n", ("LIVE_TEST_MOVE", "4"), ("LIVE_TEST_MOVE_AFTER", "1"), ("LIVE_TEST_MOVE_SECONDS", "1"),
            ("LIVE_TEST_MOVE_TP", "16410 128 16395"), ("LIVE_TEST_MOVE_HEADING", "90")).Output;
        Assert.Contains("[Chat] Teleported to 16410, 128, 16395", output);
        // Heading 90 is west, -X.
        Assert.Contains("[vspt] Test move: from 16410.0, 128.0, 16395.0 towards (-1.00, 0.00)", output);
    }
}
