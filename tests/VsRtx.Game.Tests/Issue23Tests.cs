/*
 * Swimming on waves, run from the game stand-in's start: the test walk on a circle of 6 blocks puts the player into the pool
 * beside the spawn (its first step is on the circle, 6 blocks along +X) and moves it less than a block round, a wind drives
 * the waves, the probe reads the sea there and a capture where the player's eyes are.
 */
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using Xunit;

namespace VsRtx.Game.Tests;

public class Issue23Tests
{
    [Fact]
    public void PlayerInThePoolFloatsAtTheWavesSurfaceAndTheProbeReportsTheSea()
    {
        string data = Directory.CreateTempSubdirectory("issue23-").FullName;
        string output = GameStandIn.Run(["--dataPath", data], "world\nframes 100\n.vspt waves 1\nframes 500\n.vspt probe\n.vspt capture float\nframes 400\nquit\n",
            [("VS_RTX_LIVE_TEST_MOVE", "1"), ("VS_RTX_LIVE_TEST_MOVE_AFTER", "1"), ("VS_RTX_LIVE_TEST_MOVE_SECONDS", "1"), ("VS_RTX_LIVE_TEST_MOVE_HEADING", "90"),
             ("VS_RTX_LIVE_TEST_MOVE_CIRCLE", "6")]);
        var probe = Regex.Match(output, @"\[Chat\] At x 1640\d, z 1640[01]: the game's oceanity 1\.00, .* the surface at y (\d+\.\d\d)\.");
        Assert.True(probe.Success, output);
        var scene = Assembly.LoadFrom(Path.Combine(Path.GetDirectoryName(GameStandIn.Built("Game"))!, "Mods", "vspt", "VsRtx.Scene.dll"));
        string file = Path.Combine(data, "vspt", "captures", "float.vsrtxcap");
        object capture;
        using (var stream = File.OpenRead(file)) capture = scene.GetType("VsRtx.Capture.CaptureFormat")!.GetMethod("Read")!.Invoke(null, [stream])!;
        File.Delete(file);
        object camera = capture.GetType().GetProperty("Camera")!.GetValue(capture)!;
        // A wind of 1 moves the surface a quarter block either way of the sea level 110; the player (its eyes at its feet here)
        // floats within that, not on the pool's floor at 107 nor on the rock at 128.
        double feet = (double) camera.GetType().GetProperty("Y")!.GetValue(camera)!, surface = double.Parse(probe.Groups[1].Value, CultureInfo.InvariantCulture);
        Assert.InRange(surface, 109.75, 110.25);
        Assert.InRange(feet, 109.75, 110.25);
    }
}
