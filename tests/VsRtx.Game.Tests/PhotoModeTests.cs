/*
 * Photo mode run from the game stand-in's start: one world in which F12 enters photo
 * mode, the panel is driven, a click focuses, a photo is taken with the vanilla comparison on and
 * Esc leaves. The comparison waits for the world to be meshed again in wall time, so a few frames
 * at a time are typed until the chat says it is written, and no backlog is left. Each job keeps
 * its own assertion.
 */
using System.Buffers.Binary;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace VsRtx.Game.Tests;

public class PhotoModeTests
{
    /// <summary>The data folder and what the game printed.</summary>
    static readonly Lazy<(string Data, string Output)> PhotoRun = new(() =>
    {
        string data = Directory.CreateTempSubdirectory("photo-").FullName;
        using var game = new GameStandIn.Session(["--dataPath", data], []);
        game.Type("world\nframes 30\nkey Shift+F12\nkey F12\nlist\nkey Tab\nlist\nkey Tab\nmouse 100 700\nlist\n"
            + "set paths 8\nset settle 2\nset compare on\nkey Enter\nframes 3\nlist\n");
        game.Until(said => said.Contains("-compare.jpg."), 240, "frames 20\n", 100);
        Assert.True(game.Output.Contains("-compare.jpg."), game.Output);
        game.Type("key Escape\nkey Escape\nleave\nkey F12\nquit\n");
        return (data, game.Finish(60));
    });

    static string Out => PhotoRun.Value.Output;

    /// <summary>The one photo's files by suffix.</summary>
    static string Photo(string suffix) => Directory.GetFiles(Path.Combine(PhotoRun.Value.Data, "vspt", "photos"), "*" + suffix).Single(f => Regex.IsMatch(Path.GetFileName(f), @"^[\d_-]{19}" + Regex.Escape(suffix) + "$"));

    /// <summary>Width and height from a PNG's, a baseline JPEG's or a Radiance HDR's header, checked against the data it holds.</summary>
    static (int, int) ImageSize(string path)
    {
        byte[] b = File.ReadAllBytes(path);
        if (b[..4].SequenceEqual<byte>([0x89, (byte) 'P', (byte) 'N', (byte) 'G']) && Encoding.ASCII.GetString(b, 12, 4) == "IHDR" && Encoding.ASCII.GetString(b, b.Length - 8, 4) == "IEND")
            return (BinaryPrimitives.ReadInt32BigEndian(b.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(b.AsSpan(20)));
        if (b[0] == 0xFF && b[1] == 0xD8 && b[^2] == 0xFF && b[^1] == 0xD9)
            for (int i = 2; b[i] == 0xFF; i += 2 + BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(i + 2)))
                if (b[i + 1] is 0xC0 or 0xC2) return (BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(i + 7)), BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(i + 5)));
        Match header = Regex.Match(Encoding.ASCII.GetString(b, 0, Math.Min(b.Length, 256)), "^#\\?RADIANCE\n(?:[^\n]+\n)*\n-Y (\\d+) \\+X (\\d+)\n");
        Assert.True(header.Success, path + " is no image");
        (int w, int h) = (int.Parse(header.Groups[2].Value), int.Parse(header.Groups[1].Value));
        Assert.Equal(header.Length + w * h * 4, b.Length);
        return (w, h);
    }

    [Fact]
    public void F12EntersPhotoModeEscLeavesAndTheScreenshotMovesToShiftF12Meanwhile()
    {
        string world = Out[..Out.IndexOf("Left the world")];
        Assert.True(world.IndexOf("Screenshot saved to") is >= 0 and var shot && shot < world.IndexOf("[vspt] Photo mode opened."), "Shift+F12 in the world took no screenshot");
        Assert.Contains("[Chat] vspt: Photo mode: the view is held as it is.", world);
        Assert.Matches(@"Photo mode closed: \d+ game frames", world);
        Assert.Contains("Screenshot saved to", Out[Out.IndexOf("Left the world")..]);
        Assert.Equal(2, Directory.GetFiles(Path.Combine(PhotoRun.Value.Data, "Screenshots"), "*.png").Length);
    }

    [Fact]
    public void ThePanelShowsTheGameFovTabTogglesItAndItsSettingsAndClicksReachThePhoto()
    {
        Assert.Contains("fov Slider = 70 (20..150)", Out);
        int opened = Out.IndexOf("Dialog vsrtx-photo"), closed = Out.IndexOf("No dialog is open.", opened);
        Assert.True(opened >= 0 && closed > opened && Out.IndexOf("Dialog vsrtx-photo", closed) > closed, "Tab did not close and open the panel");
        Assert.Matches(@"status DynamicText = Focused at [\d.]+ blocks, on rock-granite\.", Out);
        // 2 × 30 settle frames and 8 paths a pixel: the capture's 68 frames.
        Assert.Matches(@"status DynamicText = Taking the photo: \d+ of 68 frames", Out);
    }

    [Fact]
    public void TakingAPhotoWritesThePngAndHdrThenTheGainMapJpeg()
    {
        Assert.Matches(@"\[Chat\] vspt: Saved [\d_-]{19}\.png, \.hdr and \.jpg \(gain map HDR\) in vspt/photos\.", Out);
        foreach (string suffix in new[] { ".png", ".hdr", ".jpg" }) Assert.Equal((1280, 720), ImageSize(Photo(suffix)));
    }

    [Fact]
    public void TheVanillaComparisonWritesTheGameFrameAndTheSideBySide()
    {
        Assert.Contains("with -vanilla.png and the vanilla / path traced -compare.png and -compare.jpg.", Out);
        foreach (string suffix in new[] { "-vanilla.png", "-compare.png", "-compare.jpg" }) Assert.Equal((1280, 720), ImageSize(Photo(suffix)));
    }
}
