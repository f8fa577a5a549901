/*
 * Far terrain, the slab room and the background jobs, each run from the game stand-in's start with
 * typed input. One world with the terrain sampler stand-in (and the slab room), the same save again
 * (the region cache, the ledger switched off), and one world without the sampler.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace VsRtx.Game.Tests;

/// <summary>
/// Each test reads one of two shared runs: the Lazy below starts its game once, on first read, and
/// every later read gets the same data folder and output.
/// </summary>
public class FarTerrainAndWorldStartTests
{
    static string Built(string key) => GameStandIn.Built(key);

    /// <summary>
    /// The environment pairs pass through unchanged, so their names carry the full VS_RTX_ prefix;
    /// --addModPath is added only when a mod folder is given.
    /// </summary>
    static string Run(string data, string input, string? mods = null, params (string Name, string Value)[] environment)
        => GameStandIn.Run(["--dataPath", data, .. mods is null ? Array.Empty<string>() : ["--addModPath", mods]], input, environment);

    /// <summary>
    /// Takes the first capture group of the first match, e.g. "12 from cache" gives 12; with no
    /// match the group is empty and int.Parse throws, which fails the test.
    /// </summary>
    static int Number(string output, string pattern) => int.Parse(Regex.Match(output, pattern).Groups[1].Value);

    /// <summary>The sampler's world with far terrain on and the slab room, then the same save again.</summary>
    static readonly Lazy<(string Data, string First, string Again, int LedgersBefore)> FarRun = new(() =>
    {
        string data = Directory.CreateTempSubdirectory("farterrain-").FullName;
        string mods = Directory.CreateDirectory(Path.Combine(data, "extra")).FullName;
        // The sampler's build output is linked into the mod folder rather than copied, so this
        // needs permission to create symbolic links.
        Directory.CreateSymbolicLink(Path.Combine(mods, "sampler"), Built("Sampler"));
        Directory.CreateDirectory(Path.Combine(data, "ModConfig"));
        // Written before the first run, so the game reads this config when it starts.
        File.WriteAllText(Path.Combine(data, "ModConfig", "vspt.json"), """{ "Version": 16, "FarTerrainShape": 1 }""");
        // The second ".vspt farfaces", with no argument, prints the current faces, which the
        // client test expects to read "lit".
        string first = Run(data, "world\nframes 300\n.vspt farterrain 8\nframes 120\n.vspt farfaces lit\n.vspt farfaces\nframes 400\nquit\n", mods, ("VS_RTX_SHOWCASE", "slabs"));
        // Counted between the two runs, so the ledger test can show that the second run, with
        // VS_RTX_RAM_LEDGER=0, adds no file.
        int ledgers = Directory.GetFiles(Path.Combine(data, "Logs"), "vspt-ram-*.csv").Length;
        // The second run uses the same data folder, so the regions the first run wrote are there
        // to be read from the cache.
        return (data, first, Run(data, "world\nframes 200\n.vspt farterrain\nframes 60\nquit\n", mods, ("VS_RTX_RAM_LEDGER", "0")), ledgers);
    });

    /// <summary>A world without the sampler, over seven older ledgers.</summary>
    static readonly Lazy<(string Data, string Output)> PlainRun = new(() =>
    {
        string data = Directory.CreateTempSubdirectory("farterrain-").FullName;
        Directory.CreateDirectory(Path.Combine(data, "Logs"));
        // Seven empty ledgers with older timestamps in their names; with the one this run writes
        // there are eight, and the ledger test expects six to remain.
        for (int i = 0; i < 7; i++) File.WriteAllText(Path.Combine(data, "Logs", $"vspt-ram-2020-01-0{i + 1}_00-00-00.csv"), "");
        // No mod folder is given here, so the run has no sampler.
        return (data, Run(data, "world\nframes 200\nquit\n"));
    });

    [Fact]
    public void FarTerrainServerSamplesCachesReusesAndProbes()
    {
        var (data, first, again, _) = FarRun.Value;
        Assert.Contains("[vspt] Far terrain ready: algernonsterrainsampler 0.1.0, region 512", first);
        Assert.NotEmpty(Directory.GetFiles(Path.Combine(data, "vspt", "farterrain", "standin-world"), "r*.vsrtxfar"));
        // The slab room's roof stands over the generated ground in the player's column, which the probe compares.
        Assert.Matches(@"height differs by -\d+ blocks", first);
        Assert.True(Number(again, @"(\d+) from cache") > 0, again);
        // Regions cached with 3x3 taps a point are sampled anew with 2x2.
        string resampled = Run(data, "world\nframes 200\n.vspt farterrain\nframes 60\nquit\n", Path.Combine(data, "extra"),
            ("VS_RTX_RAM_LEDGER", "0"), ("VS_RTX_FAR_TERRAIN_SUPERSAMPLE", "2"));
        // This third run reuses the cache the earlier runs left, but with a different supersample
        // nothing is counted as taken from it.
        Assert.Equal(0, Number(resampled, @"(\d+) from cache"));
        Assert.Contains("[vspt] Far terrain unavailable: Algernon's Terrain Sampler is not installed.", PlainRun.Value.Output);
    }

    [Fact]
    public void FarTerrainClientWatchesHoldsRegionsAndChangesFaces()
    {
        string first = FarRun.Value.First;
        Assert.True(Number(first, @"\[Chat\] Far terrain: .* (\d+) regions held") > 0, first);
        // "[1-9]" requires the text after "meshed: " to begin with a non-zero digit.
        Assert.True(Number(first, @"\[Chat\] Far terrain: .* (\d+) meshed: [1-9]") > 0, first);
        Assert.Contains("[Chat] Far terrain faces: lit; baking", first);
        Assert.Contains("[Chat] Far terrain faces: lit. Use vanilla, lit or plain.", first);
    }

    [Fact]
    public void SlabRoomIsBuiltAtTheJoiningPlayerAndTheCameraTurnsToTheTorch()
    {
        string first = FarRun.Value.First;
        Assert.Contains("[vspt] Showcase slabs at 16400, 128, 16400, looking along +Z", first);
        Assert.Contains("[vspt] Showcase slabs: looking at the torch from 16400, 128, 16400", first);
    }

    [Fact]
    public void RamLedgerWritesRowsKeepsSixAndItsSwitchTurnsItOff()
    {
        string[] ledgers = Directory.GetFiles(Path.Combine(PlainRun.Value.Data, "Logs"), "vspt-ram-*.csv");
        Assert.Equal(6, ledgers.Length);
        // Names differ only by timestamp, so the greatest name is the newest ledger, this run's;
        // more than two lines means a header and at least two rows.
        Assert.StartsWith("seconds,", File.ReadLines(ledgers.Max()!).First());
        Assert.True(File.ReadLines(ledgers.Max()!).Count() > 2);
        var (data, _, _, before) = FarRun.Value;
        // An unchanged count shows the second run of the save wrote no ledger.
        Assert.Equal(before, Directory.GetFiles(Path.Combine(data, "Logs"), "vspt-ram-*.csv").Length);
    }

    [Fact]
    public void ParticleAndTextureChangesRunAtTheWorldStart()
    {
        string output = PlainRun.Value.Output;
        Assert.Contains("[vspt] Torch particles: 1 torch blocks.", output);
        Assert.Contains("[vspt] Particle light: 1 blocks with a listed light of their own", output);
        Assert.Contains("[vspt] Chandelier flames: 1 chandeliers' flames glow", output);
        Assert.Contains("[vspt] Plaques: 1 of 13 metals have a face of their own", output);
        Assert.DoesNotContain("[vspt] Fire particles:", output);
    }

    [Fact]
    public void AtlasPagesAreCappedBeforeTheyAreMade()
        => Assert.Contains("[vspt] The block texture atlas: the game's limit is 8192x4096 (clientsettings.json); VSPT makes its pages 4096x4096", PlainRun.Value.Output);
}
