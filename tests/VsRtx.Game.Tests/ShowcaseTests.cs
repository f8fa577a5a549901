/*
 * The showcases on the blocks the stand-in world now loads from assets, each run from the game
 * stand-in's start with typed input: the builders showcase with its tour and the next session in the
 * same world, and the slab room in a world with a mod in the game's layout whose material maps,
 * rule files and problems the materials report lists.
 */
using Xunit;

namespace VsRtx.Game.Tests;

public class ShowcaseTests
{
    /// <summary>Types the lines one by one, as GameStandIn.Typed does, in a new data folder, with the mods of a folder added.</summary>
    static (string Data, string Output) Run(string input, string? mods, params (string Name, string Value)[] environment)
    {
        string data = Directory.CreateTempSubdirectory("showcase-").FullName;
        return (data, GameStandIn.Typed(["--dataPath", data, .. mods is null ? Array.Empty<string>() : ["--addModPath", mods]], input, environment));
    }

    [Fact]
    public void BuildersShowcaseBuildsOnTheFirstJoinAndShowcaseTours()
    {
        var (data, output) = Run("""
            world
            ~Showcase builders built at
            /showcase list
            /showcase 2
            /showcase next
            /showcase prev
            /showcase 99
            leave
            world
            ~left alone
            /showcase 3
            quit
            """, null, ("VS_RTX_SHOWCASE", "builders"));
        Assert.Matches(@"\[vspt\] Showcase builders built at 16400, \d+, 16400: 7 creative blocks in 39 bays, 64 camera spots; \d+ blocks and 54 decors set, 144 chunks sent whole\.", output);
        Assert.DoesNotContain("Showcase builders: not placed", output);
        Assert.Contains("[Chat] 1  Tinted glass blocks: colours across, pale, medium and deep down", output);
        // 2, then next and prev.
        Assert.Matches(@"(?s)\[Chat\] Bay 2: Tinted glass slabs, standing: half the thickness\s.*\[Chat\] Bay 2b: .*\[Chat\] Bay 2: ", output);
        Assert.Contains("[Chat] No bay 99; /showcase lists them.", output);
        // The spots stored in the save reach the next session in the world.
        Assert.True(File.Exists(Path.Combine(data, "Saves", "standin-world", "vsptbuilders-showcase-spots")));
        Assert.Contains("[Chat] Bay 3: Tinted glass panes", output);
    }

    [Fact]
    public void SlabRoomStandsBuiltAndTheMaterialsReportReadsAModInTheGameLayout()
    {
        string mods = Directory.CreateTempSubdirectory("showcase-mods-").FullName;
        string assets = Directory.CreateDirectory(Path.Combine(mods, "paint", "assets", "paint")).FullName;
        File.WriteAllText(Path.Combine(mods, "paint", "modinfo.json"), """{ "type": "content", "modid": "paint", "version": "1.0.0" }""");
        Directory.CreateDirectory(Path.Combine(assets, "textures", "block"));
        Directory.CreateDirectory(Path.Combine(assets, "materials", "textures", "block"));
        byte[] png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR4nGP4z8DwHwAFAAH/iZk9HQAAAABJRU5ErkJggg==");
        File.WriteAllBytes(Path.Combine(assets, "textures", "block", "tile.png"), png);
        File.WriteAllBytes(Path.Combine(assets, "materials", "textures", "block", "tile_n.png"), png);
        File.WriteAllBytes(Path.Combine(assets, "materials", "textures", "block", "ghost_n.png"), png);
        File.WriteAllText(Path.Combine(assets, "materials", "tile.json"), "{}");
        string output = Run("world\n~looking at the torch\n.vspt materials all\nquit\n", mods, ("VS_RTX_SHOWCASE", "slabs")).Output;
        Assert.Contains("[vspt] Showcase slabs at ", output);
        Assert.DoesNotContain("Showcase slabs: no such block", output);
        Assert.Contains("[vspt] Showcase slabs: looking at the torch from ", output);
        Assert.Contains("[Chat] Mod materials, read in", output);
        Assert.Contains("  paint (paint): 2 maps, 1 rule files", output);
        Assert.Contains("paint (paint): assets/paint/materials/tile.json: has no \"materials\" object", output);
        Assert.Contains("paint (paint): assets/paint/materials/textures/block/ghost_n.png: a normal map for paint:block/ghost, but no mod and not the game has a texture there", output);
        Assert.DoesNotContain("paint:block/tile, but", output);
    }
}
