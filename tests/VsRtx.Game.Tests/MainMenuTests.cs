/*
 * The main-menu jobs, each run from the game stand-in's start with typed input: menu boot, the HDR
 * menu view, the "needs fixing" notice, the menu question, the update check against the Mod DB
 * stand-in, the overlay warning, the incompatible-mod check, the settings at the menu and the asset
 * prefetch. Runs that show several jobs are shared, and each job keeps its own assertion.
 */
using System.Diagnostics;
using System.IO.Compression;
using Xunit;

namespace VsRtx.Game.Tests;

/// <summary>
/// Most facts share two runs, MenuRun and KeepRun, each started on first use. Each run starts the
/// game once at the menu and once more on the same data folder, so choices made at the menu can be
/// checked at the next start.
/// </summary>
public class MainMenuTests
{
    static string Built(string key) => GameStandIn.Built(key);
    /// <summary>
    /// Data links the mods it is asked for from this folder of the built game.
    /// </summary>
    static readonly string GameMods = Path.Combine(Path.GetDirectoryName(Built("Game"))!, "Mods");

    static string Run(string data, string input, params (string Name, string Value)[] environment)
        => GameStandIn.Run(["--dataPath", data], input, environment);

    /// <summary>A data folder, with the incompatible mod (one asset) in its Mods/, or loading only the named mods of the build.</summary>
    static string Data(bool incompatible = false, params string[] only)
    {
        string data = Directory.CreateTempSubdirectory("mainmenu-").FullName;
        if (incompatible)
        {
            // The incompatible mod lives in Mods/ff with one empty asset. Its modinfo gives it the
            // modid frameforgetsr, which the add-on's incompatible-mod check reports.
            string mod = Directory.CreateDirectory(Path.Combine(data, "Mods", "ff", "assets", "game", "blocktypes")).FullName;
            File.WriteAllText(Path.Combine(mod, "a.json"), "{}");
            File.WriteAllText(Path.Combine(data, "Mods", "ff", "modinfo.json"), """{ "type": "code", "modid": "frameforgetsr", "name": "FrameForge TSR", "version": "1.0.0" }""");
        }
        if (only.Length > 0)
        {
            // Each named mod is linked from the build into data/m, and modPaths is set to that
            // folder alone, so the game loads only these mods. For example, Data(false, "vspt",
            // "vsptruntimelinux") leaves out vsptmaterials, which the missing-companion test then
            // reports.
            string mods = Directory.CreateDirectory(Path.Combine(data, "m")).FullName;
            foreach (string id in only) Directory.CreateSymbolicLink(Path.Combine(mods, id), Path.Combine(GameMods, id));
            File.WriteAllText(Path.Combine(data, "clientsettings.json"), $$"""{ "modPaths": ["{{mods}}"] }""");
        }
        return data;
    }

    /// <summary>
    /// Loopback port 1, where nothing answers, so the update check fails to connect.
    /// </summary>
    static readonly (string, string) ModDbDown = ("VSPT_MOD_DB", "http://127.0.0.1:1/");

    /// <summary>The menu with the incompatible mod disabled, a world and back, then the HDR output set to off; and the next start.</summary>
    static readonly Lazy<(string Data, string Menu, string Next)> MenuRun = new(() =>
    {
        string data = Data(incompatible: true);
        // The input clicks confirm on the incompatible-mod question, enters and leaves a world,
        // opens the add-on's settings, and sets the HDR output to ForceSdr before quitting.
        string menu = Run(data, "frames 3\nclick confirm\nlist\nworld\nframes 300\nleave\nframes 3\nsettings\nlist\nclick vspt\nlist\nclick mouse\nlist\nclick vspt\nset pages 1\nset hdr ForceSdr\nframes 2\nquit\n",
            ("VSPT_OVERLAY_MODULE", "/opt/Overwolf/owclient.dll"), ModDbDown);
        // The second start reuses the data folder, so the disabled mod and the saved settings are
        // read back.
        return (data, menu, Run(data, "frames 3\nquit\n", ModDbDown));
    });

    /// <summary>The incompatible mod kept, with a damaged Mod DB answer and the prefetch off; and the next start.</summary>
    static readonly Lazy<(string Data, string Menu, string Next)> KeepRun = new(() =>
    {
        string data = Data(incompatible: true);
        string answer = Path.Combine(data, "answer.json");
        // The answer is cut off mid-object, so the update check gets JSON it cannot finish
        // reading.
        File.WriteAllText(answer, """{ "data": { "vspt@0.2.0": """);
        // Cancel keeps the incompatible mod, and VS_RTX_PREFETCH=0 turns the asset prefetch off
        // for this run.
        string menu = Run(data, "frames 3\nlist\nclick cancel\nlist\nframes 10\nquit\n", ("VSPT_UPDATE_ANSWER", answer), ("VS_RTX_PREFETCH", "0"));
        return (data, menu, Run(data, "frames 3\nquit\n", ModDbDown));
    });

    [Fact]
    public void MenuBootLoadsTheEnabledAddOnOnly()
    {
        Assert.Contains("[vspt] Settings tab at the main menu", MenuRun.Value.Menu);
        string data = Data();
        // A fresh folder that disables vspt, so no add-on line may appear at all.
        File.WriteAllText(Path.Combine(data, "clientsettings.json"), """{ "disabledMods": ["vspt"] }""");
        Assert.DoesNotContain("[vspt]", Run(data, "frames 3\nquit\n"));
    }

    [Fact]
    public void HdrMenuRunsAndStepsAsideForTheWorldAndForSdr()
    {
        string menu = MenuRun.Value.Menu;
        Assert.Contains("[vspt] HDR menu: running.", menu);
        Assert.Contains("HDR menu: stopped", menu);
        Assert.Contains("[vspt] HDR menu: off (HDR output is set to off).", menu);
    }

    [Fact]
    public void MissingCompanionGivesTheNoticeInsteadOfTheMenuView()
    {
        string output = Run(Data(false, "vspt", "vsptruntimelinux"), "frames 3\nquit\n", ModDbDown);
        Assert.Contains("[vspt] VSPT is off: VSPT: Materials is missing or too old.", output);
        // This machine has no RTX card, so the plan has nothing to ask.
        Assert.Contains("[vspt] Menu notice: nothing to offer (UnsupportedMachine).", output);
        Assert.DoesNotContain("HDR menu", output);
    }

    [Fact]
    public void MenuQuestionRunsEitherAnswersCallback()
    {
        Assert.Contains("Question FrameForge TSR does not work with VSPT", KeepRun.Value.Menu);
        Assert.Contains("confirm TextButton = Disable it", KeepRun.Value.Menu);
        Assert.Contains("[vspt] Incompatible mod: frameforgetsr@1.0.0 disabled.", MenuRun.Value.Menu);
        Assert.Contains("\"IncompatibleModsKept\": \"frameforgetsr@1.0.0\"", File.ReadAllText(Path.Combine(KeepRun.Value.Data, "ModConfig", "vspt.json")));
    }

    [Fact]
    public void UpdateCheckOffersANewerReleaseAndUpdateRunsTheSetup()
    {
        string releases = Directory.CreateTempSubdirectory("mainmenu-releases-").FullName;
        // Each release is a zip holding only a modinfo.json with the given version.
        static void Release(string folder, string version)
        {
            using var zip = ZipFile.Open(Path.Combine(folder, $"vspt_{version}.zip"), ZipArchiveMode.Create);
            using var info = new StreamWriter(zip.CreateEntry("modinfo.json").Open());
            info.Write($$"""{ "type": "code", "modid": "vspt", "version": "{{version}}" }""");
        }
        Release(releases, "0.1.0");
        using var modDb = Process.Start(new ProcessStartInfo("dotnet", [Built("ModDb"), releases]) { RedirectStandardOutput = true })!;
        try
        {
            // The fifth space-separated word of the server's first output line is taken as its
            // address.
            var address = ("VSPT_MOD_DB", modDb.StandardOutput.ReadLine()!.Split(' ')[4]);
            string data = Data(false, "vspt", "vsptruntimelinux", "vsptmaterials");
            // With only 0.1.0 published, the check finds nothing newer; adding 0.2.0 next makes it
            // offer the update.
            Assert.Contains("[vspt] Update check: everything is up to date.", Run(data, "frames 40\nquit\n", address));
            Release(releases, "0.2.0");
            string output = Run(data, "frames 40\nlist\nclick confirm\nframes 5\n", address);
            Assert.Contains("cancel TextButton = Not now", output);
            Assert.Contains("[vspt] Setup: the patcher runs (setup)", output);
            Assert.Contains("\"vspt 0.2.0\"", File.ReadAllText(Path.Combine(data, "vspt", "setup-result.json")));
            // The downloaded zip lands in data/m, the only mod path Data set up.
            Assert.True(File.Exists(Path.Combine(data, "m", "vspt_0.2.0.zip")));
        }
        finally { modDb.Kill(); }
    }

    [Fact]
    public void UpdateCheckThatFailsSurfacesNothingAndIsTriedAtTheNextMenu()
    {
        string menu = MenuRun.Value.Menu;
        // Splitting on the message and subtracting one counts its occurrences. Two are expected,
        // one for each visit to the menu in MenuRun, before and after the world.
        Assert.Equal(2, menu.Split("[vspt] Update check: the Mod DB could not be asked").Length - 1);
        Assert.Contains("[vspt] Update check: the Mod DB could not be asked (", KeepRun.Value.Menu);
        Assert.DoesNotContain("Question VSPT has an update", menu + KeepRun.Value.Menu);
    }

    [Fact]
    public void OverlayWarningStaysSilentOffWindows()
    {
        // VSPT_OVERLAY_MODULE names an overlay module, yet on this machine neither the warning nor
        // the module's name may be printed.
        Assert.DoesNotContain("Overlay", MenuRun.Value.Menu);
        Assert.DoesNotContain("Overwolf", MenuRun.Value.Menu);
    }

    [Fact]
    public void IncompatibleModChoicesHoldAtTheNextStart()
    {
        Assert.Contains("Mod frameforgetsr 1.0.0 (ff), disabled", MenuRun.Value.Next);
        // The newline right after the mod's folder means no ", disabled" follows, so the kept mod
        // loads at the next start.
        Assert.Contains("Mod frameforgetsr 1.0.0 (ff)\n", KeepRun.Value.Next);
        Assert.DoesNotContain("Incompatible mod", MenuRun.Value.Next + KeepRun.Value.Next);
    }

    [Fact]
    public void SettingsAtTheMenuShowTheAddOnsRowsAndSaveAChange()
    {
        string menu = MenuRun.Value.Menu;
        Assert.Contains("pages HorizontalTabs = *Quality|Picture|Materials|Advanced", menu);
        Assert.Contains("rtxWindowMode DropDown", menu);
        Assert.Contains("vsptRawMouseInputSwitch Switch", menu);
        // The saved HdrOutput reflects the ForceSdr choice made at the menu.
        Assert.Contains("\"HdrOutput\": 1", File.ReadAllText(Path.Combine(MenuRun.Value.Data, "ModConfig", "vspt.json")));
    }

    [Fact]
    public void AssetPrefetchReadsTheEnabledModsAssetsUnlessSwitchedOff()
    {
        Assert.Contains("[vspt] Asset prefetch: 18 files", MenuRun.Value.Menu);
        // KeepRun set VS_RTX_PREFETCH to 0, so no prefetch line may appear there.
        Assert.DoesNotContain("Asset prefetch", KeepRun.Value.Menu);
    }
}
