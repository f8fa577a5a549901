/*
 * The rules setup runs on: which outcome it picks, whether the machine and the game's host can be
 * set up, how it reads back its own result, and which known incompatible mods are still on.
 */
using VsRtx.Settings;
using Xunit;

namespace VsRtx.Scene.Tests;

public sealed class SetupRulesTests
{
    /// <summary>
    /// The last number given to Runtime is (2 &lt;&lt; 20) + 1 = 2,097,153, one byte over 2 MiB,
    /// which the dialog line further down shows as about 3 MB, so the extra byte moves the size up
    /// to the next whole MB.
    /// </summary>
    static readonly Companion Pack = new("pack", "Pack", "pack", "0.2.7", 1), Runtime = new("rt", "Runtime", "rt", "1.0", (2 << 20) + 1);
    static readonly FoundMod[] Installed = [new("PACK", "0.2.7-beta"), new("rt", "0.9")];

    /// <summary>
    /// Unset arguments fall back to a supported machine, the supported game version, no decline, no
    /// request and a null host, so each case below changes only what it tests.
    /// </summary>
    static SetupPlan Decide(EngineKind engine, MachineSupport? machine = null, bool declined = false, string version = SetupPlan.SupportedGameVersion,
        bool requested = false, GameHost? host = null)
        => SetupPlan.Decide(engine, Installed, [Pack, Runtime], machine ?? MachineSupport.Yes, declined, version, requested, host!);

    [Fact]
    public void DecidePicksOneOutcomeInOrder()
    {
        // Pack 0.2.7-beta counts as 0.2.7 and its id matches in any case; rt 0.9 is below 1.0.
        var plan = Decide(EngineKind.Vanilla);
        // Only rt is fetched, since Pack already counts as installed, and the vanilla engine still
        // needs patching.
        Assert.Equal((SetupAction.Dialog, "rt@1.0", true, SetupPlan.DialogFooter), (plan.Action, plan.Fetch, plan.Patch, plan.Message));
        Assert.Equal("Download Runtime from the Mod DB (about 3 MB).", plan.Lines[0]);
        Assert.Equal(2, plan.Lines.Count);

        // This host gives no way to restart the game.
        var noRelaunch = new GameHost(null, "/game", null, []);
        // A patched but outdated engine on a host that cannot restart gets the launcher footer
        // instead of the dialog footer.
        Assert.Equal(SetupPlan.LauncherFooter, Decide(EngineKind.PatchedOutdated, host: noRelaunch).Message);
        // With the engine patched and every companion present, nothing happens, even on an
        // unsupported machine with a wrong game version.
        Assert.Equal(SetupAction.Nothing, SetupPlan.Decide(EngineKind.Patched, Installed, [Pack], MachineSupport.No("x"), true, "0").Action);
        // Once Runtime is missing too, the machine is checked before the game version, so the
        // machine result wins.
        Assert.Equal(SetupAction.UnsupportedMachine, Decide(EngineKind.Patched, MachineSupport.No("x"), version: "0").Action);
        // The game version must match exactly, and a suffix alone makes it unsupported.
        Assert.Equal(SetupAction.UnsupportedGame, Decide(EngineKind.Vanilla, version: SetupPlan.SupportedGameVersion + "-rc").Action);
        // A host refusal is reported before the reminder about an earlier decline.
        Assert.Equal(SetupAction.UnsupportedLauncher, Decide(EngineKind.Vanilla, declined: true, host: noRelaunch with { Refusal = "no" }).Action);
        Assert.Equal(SetupAction.DeclinedReminder, Decide(EngineKind.Vanilla, declined: true).Action);
        // An explicit request brings the dialog back after a decline.
        Assert.Equal(SetupAction.Dialog, Decide(EngineKind.Vanilla, declined: true, requested: true).Action);
        // An installed version that cannot be read counts as missing, even though the id matches.
        Assert.Equal(new[] { Pack }, SetupPlan.Missing([new("pack", "garbage")], [Pack]));
        Assert.True(SetupPlan.AtLeast("3", "2.9"));
        // A short version is the same as one with its missing parts 0.
        Assert.True(SetupPlan.AtLeast("0.2", "0.2.0"));
    }

    [Fact]
    public void MachineCheckStopsAtTheFirstMissingNeed()
    {
        // With the first flag false, the check fails even for an RTX card.
        Assert.False(MachineCheck.Evaluate(false, "NVIDIA", "RTX 4090", "").Supported);
        // The reason names the renderer with its surrounding spaces trimmed.
        Assert.Equal("VSPT needs an NVIDIA GeForce RTX graphics card, and this computer has Radeon RX 7900.",
            MachineCheck.Evaluate(true, "AMD", " Radeon RX 7900 ", "4.6 NVIDIA 600.1").Reason);
        // The vendor matches in any case, but a GTX card still fails.
        Assert.False(MachineCheck.Evaluate(true, "nvidia corporation", "NVIDIA GeForce GTX 1080", "").Supported);
        // The driver number comes from the end of the version string, and 535.54 is below 535.68.
        Assert.Equal("VSPT needs NVIDIA driver 535.68 or newer, and this computer has 535.54. Update the driver to use it.",
            MachineCheck.Evaluate(true, "NVIDIA", "GeForce RTX 3080", "4.6.0 NVIDIA 535.54").Reason);
        Assert.True(MachineCheck.Evaluate(true, "NVIDIA", "GeForce RTX 3080", "4.6.0 NVIDIA 535.68").Supported);
        // What the game could not tell stops nothing.
        Assert.True(MachineCheck.Evaluate(true, "", " ", "Mesa").Supported);
    }

    [Fact]
    public void GameHostRefusesForeignEnginesAndKnowsHowToRestart()
    {
        // The game folder is made absolute so that it compares equal to the paths built from it.
        string game = Path.GetFullPath("/games/vs"), engine = Path.Combine(game, GameHost.EngineFile);
        // The first folder test never matches, and the second matches only the game folder.
        GameHost Check(string? image, string? at, params string[] args) =>
            GameHost.Check(image, at, args, folder => false, folder => folder == game);
        Assert.NotNull(Check(null, null).Refusal);
        // The Optimum folder is recognised whatever its case.
        Assert.Equal(GameHost.OptimumRefusal, Check(null, Path.Combine(game, GameHost.OptimumFolder.ToUpperInvariant(), "x.dll")).Refusal);
        // An engine loaded from outside the game folder is refused, and the refusal names where it
        // was found.
        Assert.Contains("/elsewhere", Check(null, "/elsewhere/VintagestoryLib.dll").Refusal);

        var own = Check(Path.Combine(game, "Vintagestory"), engine, "Vintagestory", "--world", "w");
        Assert.Equal((null, game, true), (own.Refusal, own.GameFolder, own.Restarts));
        // The program name is dropped and the remaining arguments are kept for the restart.
        Assert.Equal(new[] { "--world", "w" }, own.RelaunchArguments);
        // Under dotnet, the game file path stays in the arguments next to -x.
        var dotnet = Check("/usr/bin/dotnet", engine, Path.Combine(game, GameHost.GameFile), "-x");
        Assert.Equal(2, dotnet.RelaunchArguments.Count);
        // An unknown launcher cannot be restarted.
        Assert.False(Check("/opt/launcher/run", engine).Restarts);
    }

    [Fact]
    public void SetupResultIsReadComparedAndSpoken()
    {
        Assert.Null(SetupResultFile.Parse("not json"));
        Assert.Null(SetupResultFile.Parse("""{"time":"2026-01-01T00:00:00Z"}"""));
        // The message is trimmed before use.
        var failed = SetupResultFile.Parse("""{"Time":"2026-01-02T00:00:00Z","ok":false,"message":" disk full. "}""")!;
        // Only a strictly later time counts as newer, and an empty previous time is older than any
        // result.
        Assert.True(failed.IsNewerThan("2026-01-01T23:00:00Z") && failed.IsNewerThan("") && !failed.IsNewerThan("2026-01-02T00:00:00Z"));
        Assert.Equal("VSPT could not finish setting up: disk full. The details are in log.txt.", failed.Line(true, "log.txt"));
        var ok = failed with { Ok = true };
        // A success gives the fixed line when the first flag is true and no line when it is false.
        Assert.Equal((SetupResultFile.SuccessLine, null), (ok.Line(true, ""), ok.Line(false, "")));
    }

    [Fact]
    public void IncompatibleModsHonourDisabledAndKeptEntries()
    {
        var known = IncompatibleMods.Known[0];
        FoundMod v1 = new(known.Id.ToUpperInvariant(), "1.0"), v2 = new(known.Id, "2.0");
        // Nothing is disabled, so both versions are reported, the upper-case id included.
        Assert.Equal(2, IncompatibleMods.Enabled([v1, v2], [], "").Count);
        // A bare id disables every version, an id@version only that one, both only in the same case.
        Assert.Equal(new[] { v1 }, IncompatibleMods.Enabled([v1, v2], [known.Id], "").Select(m => m.OnDisk));
        // Disabling the same mod twice still removes only that version.
        var disabled = IncompatibleMods.Disable(IncompatibleMods.Disable([], v1), v1);
        Assert.Equal(new[] { v2 }, IncompatibleMods.Enabled([v1, v2], disabled, "").Select(m => m.OnDisk));
        // Kept entries match in any case and stay per version.
        var kept = IncompatibleMods.Keep(" other@1 ,", v2 with { Id = known.Id.ToUpperInvariant() });
        Assert.Equal("other@1," + known.Id.ToUpperInvariant() + "@2.0", kept);
        // The upper-case kept entry still matches v2, so only v1 remains.
        Assert.Equal(new[] { v1 }, IncompatibleMods.Enabled([v1, v2], [], kept).Select(m => m.OnDisk));
    }
}
