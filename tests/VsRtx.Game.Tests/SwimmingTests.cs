/*
 * Swimming on waves, run from the game stand-in's start: /tp puts the player into the pool west of the spawn, a wind
 * drives the waves, the probe reads the sea there and a capture where the player's eyes are.
 */
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using Xunit;

namespace VsRtx.Game.Tests;

public class SwimmingTests
{
    [Fact]
    public void PlayerInThePoolFloatsAtTheWavesSurfaceAndTheProbeReportsTheSea()
    {
        string data = Directory.CreateTempSubdirectory("swimming-").FullName;
        string output = GameStandIn.Run(["--dataPath", data], "world\nframes 100\n/tp 16378 110 16400\n.vspt waves 1\nframes 500\n.vspt probe\n.vspt capture float\nframes 400\nquit\n", []);
        var probe = Regex.Match(output, @"\[Chat\] At x 1637\d, z 1640[01]: the game's oceanity 1\.00, .* the surface at y (\d+\.\d\d)\.");
        Assert.True(probe.Success, output);
        var scene = Assembly.LoadFrom(Path.Combine(Path.GetDirectoryName(GameStandIn.Built("Game"))!, "Mods", "vspt", "VsRtx.Scene.dll"));
        string file = Path.Combine(data, "vspt", "captures", "float.vsrtxcap");
        object capture;
        using (var stream = File.OpenRead(file)) capture = scene.GetType("VsRtx.Capture.CaptureFormat")!.GetMethod("Read")!.Invoke(null, [stream])!;
        File.Delete(file);
        object camera = capture.GetType().GetProperty("Camera")!.GetValue(capture)!;
        // A wind of 1 moves the surface a quarter block either way of the sea level 110; the player floats
        // within that, not on the pool's floor at 107; the capture's camera is at its eyes, 1.7 above its feet.
        double feet = (double) camera.GetType().GetProperty("Y")!.GetValue(camera)! - 1.7, surface = double.Parse(probe.Groups[1].Value, CultureInfo.InvariantCulture);
        Assert.InRange(surface, 109.75, 110.25);
        Assert.InRange(feet, 109.75, 110.25);
    }
}
