/*
 * A scene capture through its file format, and the material-pack tool run the way its users run it.
 */
using VsRtx.Capture;
using Xunit;

namespace VsRtx.Scene.Tests;

/// <summary>
/// Round-trips one SceneCapture through CaptureFormat, then drives PackTool.Program.Main through
/// new, build, split and compile, checking exit codes and the JSON it prints.
/// </summary>
public sealed class CaptureTests
{
    /// <summary>
    /// Every part of the capture gets a value other than its default, so a field that Write skips
    /// or Read drops shows up as a mismatch.
    /// </summary>
    [Fact]
    public void CaptureReadsBackAsWrittenAndSummarisesByPass()
    {
        // Camera is set through a nested initializer, which assigns into the Camera object the
        // capture already holds.
        var capture = new SceneCapture
        {
            CreatedUtc = new DateTime(2026, 12, 15, 10, 0, 0, DateTimeKind.Utc), GameVersion = "1.22.7",
            Camera = { X = 1.5, Yaw = 0.25f }, SeaLevel = 110, BlockTextureSizeX = 32,
        };
        capture.ColourMaps.Add(new CaptureColourMap { Code = "climatePlantTint", AtlasNumber = 1, Width = 0.5f });
        capture.AtlasPages.Add(new CaptureAtlasPage { Width = 1, Height = 1, Rgba = [1, 2, 3, 4] });
        capture.AtlasEntries.Add(new CaptureAtlasEntry { SubId = 7, X2 = 0.5f, Location = "game:block/stone" });
        var region = new CaptureRegion { OriginX = 32, Dimension = 1, Edge = true };
        // Seven indices is not a multiple of three, and Frost uses both byte extremes, 0 and 255.
        region.Meshes.Add(new CaptureMesh { RenderPass = 0, Lod = LodBucket.Far, VertexCount = 3, Xyz = new float[9], Frost = [0, 9, 255], Indices = [0, 1, 2, 2, 1, 0, 0] });
        // The -1 in CustomShorts checks that the sign of a short survives the round trip.
        region.Meshes.Add(new CaptureMesh { RenderPass = 3, VertexCount = 2, CustomShorts = [-1, 5], Indices = [0, 1, 1] });
        // A second pass-0 mesh, so the summary for pass 0 has to add up two meshes.
        region.Meshes.Add(new CaptureMesh { RenderPass = 0, VertexCount = 1, Indices = [0, 0, 0] });
        capture.Regions.Add(region);
        capture.BlendedLayerSubIds.UnionWith([9, 4]);

        var stream = new MemoryStream();
        // Write leaves the stream at its end, so Position goes back to 0 before Read.
        CaptureFormat.Write(capture, stream);
        stream.Position = 0;
        var read = CaptureFormat.Read(stream);
        // SeaLevel and BlockTextureSizeX are compared as floats, although integers were assigned.
        Assert.Equal((capture.CreatedUtc, "1.22.7", 1.5, 0.25f, 110f, 32f), (read.CreatedUtc, read.GameVersion, read.Camera.X, read.Camera.Yaw, read.SeaLevel, read.BlockTextureSizeX));
        Assert.Equal(("climatePlantTint", 1, 0.5f), (read.ColourMaps[0].Code, read.ColourMaps[0].AtlasNumber, read.ColourMaps[0].Width));
        Assert.Equal(new byte[] { 1, 2, 3, 4 }, read.AtlasPages[0].Rgba);
        Assert.Equal((7, 0.5f, "game:block/stone"), (read.AtlasEntries[0].SubId, read.AtlasEntries[0].X2, read.AtlasEntries[0].Location));
        var meshes = read.Regions[0].Meshes;
        // Mesh 0 set Lod explicitly; the other meshes keep their default bucket.
        Assert.Equal((32, true, 3, LodBucket.Far), (read.Regions[0].OriginX, read.Regions[0].Edge, meshes.Count, meshes[0].Lod));
        Assert.Equal(new byte[] { 0, 9, 255 }, meshes[0].Frost);
        Assert.Equal(new short[] { -1, 5 }, meshes[1].CustomShorts);
        Assert.Equal(new[] { 4, 9 }, read.BlendedLayerSubIds.Order());
        // Summarise is keyed by render pass. For pass 0, meshes 0 and 2 give 2 meshes, 3+1=4
        // vertices and 7+3=10 indices, which gives 3. For pass 3, one mesh gives 2 vertices and 1
        // from its 3 indices.
        var summary = CaptureFormat.Summarise(read);
        Assert.Equal((2, 4L, 3L), summary[0]);
        Assert.Equal((1, 2L, 1L), summary[3]);

        // Another magic, or a version this reader does not know, is refused.
        var bytes = stream.ToArray();
        // ToArray copies every written byte whatever Position is, so changing the copy leaves the
        // stream that was read untouched.
        bytes[8] = 99;
        Assert.Throws<InvalidDataException>(() => CaptureFormat.Read(new MemoryStream(bytes)));
        // Eight bytes with no body must fail as InvalidDataException exactly, since Assert.Throws
        // rejects derived or other exception types.
        Assert.Throws<InvalidDataException>(() => CaptureFormat.Read(new MemoryStream("VSRTXCAQ"u8.ToArray())));
    }

    /// <summary>
    /// Main writes its results to Console.Out, so the test captures it in a StringWriter. Console
    /// is shared by the whole process, so the finally block puts the old writer back.
    /// </summary>
    [Fact]
    public void PackToolMakesBuildsSplitsAndCompilesAProject()
    {
        var root = Directory.CreateTempSubdirectory("vspt-pack-").FullName;
        var output = new StringWriter();
        var stdout = Console.Out;
        Console.SetOut(output);
        try
        {
            string project = Path.Combine(root, "My Pack"), mod = Path.Combine(root, "mod");
            Assert.Equal(0, PackTool.Program.Main(["new", project]));
            Assert.Equal("mypack", MaterialPackProject.Load(project).ModId);
            string block = Path.Combine(project, "textures", "game", "block");
            Directory.CreateDirectory(block);
            // Sixteen RGBA pixels with grey levels 0, 16, … 240 and full alpha, which exactly
            // fills a 4x4 image.
            var grey = Enumerable.Range(0, 16).SelectMany(i => new byte[] { (byte)(i * 16), (byte)(i * 16), (byte)(i * 16), 255 }).ToArray();
            PngWriter.Write(new RgbaImage(4, 4, grey), Path.Combine(block, "stone.height.png"), PngWriter.Channels.Grey);
            PngWriter.Write(new RgbaImage(4, 4, grey), Path.Combine(block, "plank.albedo.png"));
            // A 1x1 gloss map with a capital G in its suffix, next to a 4x4 albedo of the same
            // texture.
            PngWriter.Write(new RgbaImage(1, 1, [200, 0, 0, 255]), Path.Combine(block, "plank.Gloss.png"), PngWriter.Channels.Grey);

            // The captured output is never cleared, so later Contains checks search the text of
            // every earlier command as well.
            Assert.Equal(0, PackTool.Program.Main(["build", project, mod]));
            // Two textures are counted, stone and plank, although three files were written.
            Assert.Contains("\"Textures\": 2", output.ToString());
            string maps = Path.Combine(mod, "assets", "game", "materials", "textures", "block");
            // The albedo becomes the game texture plank.png in the built mod.
            Assert.True(File.Exists(Path.Combine(mod, "modinfo.json")) && File.Exists(Path.Combine(mod, "assets", "game", "textures", "block", "plank.png")));
            // Gloss 200 is roughness 55, spread over the plank's 4x4.
            var surface = PngReader.Read(Path.Combine(maps, "plank_m.png"));
            // Byte 60 is the red channel of the sixteenth and last pixel, and byte 63 is its
            // alpha. Reading the far corner shows the map covers the whole 4x4.
            Assert.Equal((4, 55, 255), (surface.Width, surface.Pixels[60], surface.Pixels[63]));

            // Split reads the built mod back into the project. The height map written earlier must
            // come back byte for byte, and a normal map must appear beside it.
            Assert.Equal(0, PackTool.Program.Main(["split", Path.Combine(mod, "assets"), "game:block/stone", project]));
            Assert.Equal(grey, PngReader.Read(Path.Combine(block, "stone.height.png")).Pixels);
            Assert.True(File.Exists(Path.Combine(block, "stone.normal.png")));

            Assert.Equal(0, PackTool.Program.Main(["compile", Path.Combine(root, "pack.bin"), mod]));
            Assert.Contains("\"Decoded\": 1", output.ToString());
            // A build from a project folder that does not exist must return 1, not throw.
            Assert.Equal(1, PackTool.Program.Main(["build", Path.Combine(root, "none"), mod]));
        }
        finally
        {
            Console.SetOut(stdout);
            Directory.Delete(root, true);
        }
    }
}
