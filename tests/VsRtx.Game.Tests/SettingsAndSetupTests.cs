/*
 * The settings and setup jobs, run from the game stand-in with typed input: four game runs, each job
 * its own assertion. The first runs the built game with a damaged settings file; the second a copy
 * of it, so that Remove's restore changes only the copy, and then that copy marked as an Optimum
 * install; the last the built game without the materials companion, on a GL stand-in that names an
 * RTX card, so that the setup plan gets past the machine check.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Xunit;

namespace VsRtx.Game.Tests;

public class SettingsAndSetupTests(SettingsAndSetupTests.Runs runs) : IClassFixture<SettingsAndSetupTests.Runs>
{
    public sealed class Runs
    {
        public static readonly string Game = GameStandIn.Built("Game");
        public readonly Lazy<(string Output, string Data)> Settings = new(RunSettings);
        public readonly Lazy<(string Output, string Game, string Original, string Optimum)> Setup = new(RunSetup);
        public readonly Lazy<(string Output, string Data)> Offer = new(RunOffer);

        /// <summary>What the GL stand-in names as the device: a supported card and driver by MachineCheck's rules.</summary>
        static readonly (string, string)[] Rtx = [("VS_STANDIN_GL_VENDOR", "NVIDIA Corporation"),
            ("VS_STANDIN_GL_RENDERER", "NVIDIA GeForce RTX 4070/PCIe/SSE2"), ("VS_STANDIN_GL_VERSION", "4.6.0 NVIDIA 560.35.03")];

        /// <summary>Starts the game with the input, HOME set to <paramref name="home"/>; the output of every process that inherits it.</summary>
        static string Run(string game, string data, string home, string input, params (string Name, string Value)[] environment)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
            start.ArgumentList.Add(game);
            start.ArgumentList.Add("--dataPath");
            start.ArgumentList.Add(data);
            start.Environment["HOME"] = home;
            start.Environment["VSPT_MOD_DB"] = "http://127.0.0.1:1/";
            foreach (var (name, value) in environment) start.Environment[name] = value;
            using var process = Process.Start(start)!;
            var output = process.StandardOutput.ReadToEndAsync();
            process.StandardInput.Write(input);
            process.StandardInput.Close();
            Assert.True(output.Wait(180_000), "the game stand-in did not exit");
            return output.Result;
        }

        static (string, string) RunSettings()
        {
            string home = Directory.CreateTempSubdirectory("setup-").FullName, data = Path.Combine(home, "d");
            Directory.CreateDirectory(Path.Combine(data, "ModConfig"));
            File.WriteAllText(Path.Combine(data, "ModConfig", "vspt.json"), "{ broken");
            File.WriteAllText(Path.Combine(data, "clientsettings.json"), """{"viewDistance": 256}""");
            // An earlier session's long log, which the report reads line by line, so the first report is still being made when the second is asked for.
            Directory.CreateDirectory(Path.Combine(data, "Logs", "Archive", "2026-01-01_00-00-00"));
            File.WriteAllLines(Path.Combine(data, "Logs", "Archive", "2026-01-01_00-00-00", "client-main.log"), Enumerable.Range(0, 200_000).Select(i => $"1.1.2026 00:00:00 [Notification] line {i}"));
            Directory.CreateDirectory(Path.Combine(data, "Mods", "nomousesmoothing"));
            File.WriteAllText(Path.Combine(data, "Mods", "nomousesmoothing", "modinfo.json"), """{"modid":"nomousesmoothing","version":"1.0.0"}""");
            return (Run(Game, data, home, """
                world
                frames 3
                .vspt setup
                .vspt report
                .vspt report
                frames 20
                settings
                set viewDistanceSlider 512
                set gameFrameRate 250
                click mouse
                list
                click vspt
                set fogDensity 200
                list
                click reset-0
                frames 1
                list
                set menuSeeThrough on
                set timeOfDay 49
                set pages 1
                list
                escape
                frames 2
                settings
                click vspt
                list
                set pages 3
                mouse 210 699
                frames 20
                list
                click graphics
                set rayTracing off
                frames 1
                list
                quit

                """), data);
        }

        /// <summary>A copy of the game whose engine is recorded as patched from the stand-in original, as `patch` records it, without the materials companion.</summary>
        static (string, string, string, string) RunSetup()
        {
            string root = Directory.CreateTempSubdirectory("setup-").FullName, copy = Path.Combine(root, "game");
            string built = Path.GetDirectoryName(Game)!;
            foreach (string dir in Directory.GetDirectories(built, "*", SearchOption.AllDirectories).Where(d => !d.Contains("/runtimes")))
                Directory.CreateDirectory(dir.Replace(built, copy));
            foreach (string file in Directory.GetFiles(built, "*", SearchOption.AllDirectories).Where(f => !f.Contains("/runtimes/")))
                File.Copy(file, file.Replace(built, copy));
            Directory.CreateSymbolicLink(Path.Combine(copy, "runtimes"), Path.Combine(built, "runtimes"));
            string original = Path.Combine(built.Replace("/stubs/Game/bin/", "/stubs/VintagestoryLib/bin/"), "VintagestoryLib.dll");
            string vanilla = Hash(original), backup = Path.Combine(copy, "vspt", "backup", vanilla);
            Directory.CreateDirectory(backup);
            File.Copy(original, Path.Combine(backup, "VintagestoryLib.dll"));
            File.WriteAllText(Path.Combine(copy, "vspt", "patch.json"),
                $$"""{"Vanilla":"{{vanilla}}","Patched":"{{Hash(Path.Combine(copy, "VintagestoryLib.dll"))}}","Version":"","Hooks":"","Time":""}""");
            Directory.Delete(Path.Combine(copy, "Mods", "vsptmaterials"), true);
            string output = Run(Path.Combine(copy, "Vintagestory.dll"), Path.Combine(root, "data"), root,
                "world\nframes 3\n.vspt setup\nsettings\nclick vspt\nset pages 3\nmouse 670 708\nmouse 561 708\nframes 5\n");
            Directory.CreateDirectory(Path.Combine(copy, ".optimum"));
            string optimum = Run(Path.Combine(copy, "Vintagestory.dll"), Path.Combine(root, "data"), root, "world\nframes 3\n.vspt setup\n", Rtx);
            return (output, copy, vanilla, optimum);
        }

        /// <summary>
        /// The built game loading only the add-on and its runtime: the menu's question, then the setup window, declined,
        /// a next world, and the command's window accepted: the patcher copies the materials from a folder and restarts.
        /// </summary>
        static (string, string) RunOffer()
        {
            string home = Directory.CreateTempSubdirectory("setup-").FullName, data = Path.Combine(home, "d");
            string mods = Directory.CreateDirectory(Path.Combine(home, "m")).FullName, source = Directory.CreateDirectory(Path.Combine(home, "s")).FullName;
            foreach (string id in new[] { "vspt", "vsptruntimelinux" })
                Directory.CreateSymbolicLink(Path.Combine(mods, id), Path.Combine(Path.GetDirectoryName(Game)!, "Mods", id));
            ZipFile.CreateFromDirectory(Path.Combine(Path.GetDirectoryName(Game)!, "Mods", "vsptmaterials"), Path.Combine(source, "vsptmaterials_0.2.7.zip"));
            Directory.CreateDirectory(data);
            File.WriteAllText(Path.Combine(data, "clientsettings.json"), $$"""{ "modPaths": ["{{mods}}"] }""");
            return (Run(Game, data, home, "frames 3\nlist\nclick cancel\nworld\nframes 3\nlist\nmouse 643 417\nframes 1\nleave\nworld\nframes 3\n.vspt setup\nlist\nmouse 468 417\nframes 5\n",
                [.. Rtx, ("VSPT_SETUP_SOURCE", source)]), data);
        }

        public static string Hash(string path) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))).ToLowerInvariant();
    }

    string Output => runs.Settings.Value.Output;
    string Data => runs.Settings.Value.Data;
    string Saved => File.ReadAllText(Path.Combine(Data, "ModConfig", "vspt.json"));

    /// <summary>Job 11: a damaged file gives the defaults and a log line; each change is saved.</summary>
    [Fact]
    public void SettingsStoreReadsADamagedFileAsDefaultsAndSavesChanges()
    {
        Assert.Contains("vspt.json could not be read", Output);
        Assert.Contains("\"RayTracing\": false", Saved);
    }

    /// <summary>Job 12: the tab's pages, its notes, normalised values and a section's reset.</summary>
    [Fact]
    public void SettingsTabNormalisesResetsAndNotesWhatThisMachineCannotRun()
    {
        Assert.Contains("pages HorizontalTabs = *Quality|Picture|Materials|Advanced", Output);
        Assert.Contains("= DLSS Ray Reconstruction is not available: there is no GPU here", Output);
        Assert.Contains("\"GameFrameRatePercent\": 200", Saved);
        Assert.Contains("reset-0 TextButton = Reset", Output);
        Assert.True(Output.IndexOf("fogDensity Slider = 200") < Output.LastIndexOf("fogDensity Slider = 10 (10..400)"));
    }

    /// <summary>Job 13: the previewed hour holds while the menu is open and is gone once it closes; see-through frees its backdrop slider.</summary>
    [Fact]
    public void TimePreviewHoldsWhileTheMenuIsOpenAndSeeThroughIsSaved()
    {
        int held = Output.IndexOf("timeOfDay Slider = 49 (0..96)");
        Assert.True(held > 0 && Output.IndexOf("timeOfDay Slider = 0 (0..96)", held) > held);
        Assert.Contains("menuBackground Slider = 50", Output);
    }

    /// <summary>Job 14: the graphics page writes the game's settings, and is the game's own once path tracing is off.</summary>
    [Fact]
    public void GraphicsTabWritesTheGamesSettingsAndHandsBackWhenTracingIsOff()
    {
        Assert.Contains("\"viewDistance\": 512", File.ReadAllText(Path.Combine(Data, "clientsettings.json")));
        Assert.Contains("windowModeSwitch DropDown", Output[Output.LastIndexOf("Dialog gamesettings-graphics")..]);
    }

    /// <summary>Job 15: off Windows the switch is greyed off with the saved value kept, and the reader stops at its check.</summary>
    [Fact]
    public void RawMouseSwitchIsGreyedHereAndTheReaderStopsAtItsCheck()
    {
        Assert.Contains("vsptRawMouseInputSwitch Switch (disabled) = off", Output);
        Assert.Contains("mouseSmoothingSlider Slider (disabled)", Output);
        Assert.Contains("Mouse look: the cursor's, as vanilla (this system gives no raw mouse input).", Output);
        Assert.Contains("\"RawMouseInput\": true", Saved);
    }

    /// <summary>Job 16: the report zip, redacted, from the command and the page; a second request meanwhile is refused.</summary>
    [Fact]
    public void BugReportZipsTheLogsRedactedAndRefusesASecondRequest()
    {
        Assert.Contains("[Chat] A report is already being made.", Output);
        Assert.Matches(new Regex(@"@\d+,\d+ += Saved vspt-report-"), Output);
        string zip = Directory.GetFiles(Path.Combine(Data, "vspt", "reports"), "*.zip").First();
        using var archive = ZipFile.OpenRead(zip);
        using var summary = new StreamReader(archive.GetEntry("summary.txt")!.Open());
        Assert.Contains("Data folder: %USERPROFILE%/d", summary.ReadToEnd());
        foreach (string entry in new[] { "Logs/client-main.log", "ModConfig/vspt.json", "clientsettings-extract.txt" })
            Assert.NotNull(archive.GetEntry(entry));
        Assert.Contains(archive.Entries, e => e.FullName.EndsWith(".csv"));
    }

    /// <summary>Job 17: Remove, confirmed, restores the original engine through the patcher, which starts the game again; the mods stay.</summary>
    [Fact]
    public void RemoveRestoresTheOriginalEngineAndRestarts()
    {
        var (output, game, original, _) = runs.Setup.Value;
        Assert.Contains("Setup: the patcher runs (restore)", output);
        Assert.Contains("Starting the game again.", output);
        Assert.Equal(2, Regex.Matches(output, "Client starting").Count);
        Assert.Equal(original, Runs.Hash(Path.Combine(game, "VintagestoryLib.dll")));
        Assert.True(Directory.Exists(Path.Combine(game, "Mods", "vspt")));
    }

    /// <summary>Job 18: set up, the command finds nothing to do; with a companion missing, this machine is refused.</summary>
    [Fact]
    public void SetupCommandFindsNothingToDoOrRefusesThisMachine()
    {
        Assert.Contains("[Chat] VSPT is set up. There is nothing to do.", Output);
        // Once when the world loads and once for the command.
        Assert.Equal(2, Regex.Matches(runs.Setup.Value.Output, @"\[Chat\] VSPT needs an NVIDIA GeForce RTX graphics card, and this computer has no GPU\.").Count);
    }

    /// <summary>Job 18 past the machine check: the window offers setup; Not now is saved and said, the next world only reminds, and the command offers it again.</summary>
    [Fact]
    public void SetupOffersItsWindowRemembersNotNowAndTheCommandOffersItAgain()
    {
        string output = runs.Offer.Value.Output;
        const string declined = "[Chat] VSPT is installed but not set up. Type .vspt setup to set it up.";
        int offered = output.IndexOf("Dialog vspt-prompt"), requested = output.IndexOf("[Chat] VSPT needs setting up");
        Assert.True(offered > 0 && output.IndexOf("TextButton = Set up and restart", offered) > offered);
        Assert.Contains("= Download VSPT: Materials from the Mod DB (about 59 MB).", output);
        // Once for Not now, once for the next world's reminder, and no window between them.
        Assert.Equal(2, Regex.Matches(output[..requested], Regex.Escape(declined)).Count);
        Assert.Equal(offered, output.LastIndexOf("Dialog vspt-prompt", requested));
        Assert.True(output.IndexOf("Dialog vspt-prompt", requested) > requested);
    }

    /// <summary>Job 18: Set up and restart clears the decline and runs the plan: the patcher fetches the missing companion and the game starts again with it.</summary>
    [Fact]
    public void SetupAndRestartFetchesTheMissingCompanionAndStartsAgain()
    {
        var (output, data) = runs.Offer.Value;
        Assert.Contains("[vspt] Setup: the patcher runs (setup)", output);
        Assert.Contains("Mod vsptmaterials 0.2.7 (vsptmaterials_0.2.7.zip)", output[output.IndexOf("Starting the game again.")..]);
        Assert.Contains("\"Ok\": true", File.ReadAllText(Path.Combine(data, "vspt", "setup-result.json")));
        Assert.Contains("\"SetupDeclined\": false", File.ReadAllText(Path.Combine(data, "ModConfig", "vspt.json")));
    }

    /// <summary>The main menu's companion notice on a supported card: with a companion missing the main menu asks to fix it.</summary>
    [Fact]
    public void MissingCompanionOnASupportedCardAsksAtTheMainMenu()
    {
        string output = runs.Offer.Value.Output;
        Assert.Contains("Question VSPT needs fixing: VSPT is off: VSPT: Materials is missing or too old.", output);
        Assert.Contains("confirm TextButton = Fix and restart", output);
    }

    /// <summary>Job 18: an Optimum install refuses setup with its reason, on a supported card.</summary>
    [Fact]
    public void SetupRefusesAnOptimumInstall()
        => Assert.Contains("[Chat] VSPT cannot set up here: this is an Optimum install", runs.Setup.Value.Optimum);
}
