/*
 * The settings file's load and save rules, the update check's reading of a Mod DB answer, the
 * patcher command line setup starts, and the report's pick of the RAM ledger's CSVs.
 */
using System.Text.Json;
using VsRtx.Settings;
using Xunit;

namespace VsRtx.Scene.Tests;

/// <summary>
/// Works in a temporary folder that is deleted with everything in it on Dispose.
/// </summary>
public sealed class SettingsFileAndSetupTests : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory("vspt-settings-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public void SavedSettingsLoadBackAndAMissingFileIsAQuietFirstStart()
    {
        // ModConfig does not exist yet, so Save must create the folder.
        var path = Path.Combine(folder, "ModConfig", "vspt.json");
        // Load is called twice; a missing file must give the defaults and no messages each time.
        Assert.Equal((RtxSettings.Defaults, 0), (SettingsFile.Load(path).Settings, SettingsFile.Load(path).Messages.Count));

        var changed = RtxSettings.Defaults with { Upscaler = Upscaler.DlssSuperResolution, PeakNits = 600, SetupResultShown = "t" };
        SettingsFile.Save(path, changed);
        Assert.Equal(changed, SettingsFile.Load(path).Settings);
        // Enums are stored as numbers: DlssSuperResolution is written as 1.
        Assert.Contains("\"Upscaler\": 1", File.ReadAllText(path));
        // The only file left is the settings file itself, with no temporary or backup copy beside
        // it.
        Assert.Equal(new[] { path }, Directory.GetFiles(Path.GetDirectoryName(path)!));
    }

    [Fact]
    public void DamagedFilesGiveDefaultsAndOldFilesKeepWhatTheyHold()
    {
        var path = Path.Combine(folder, "vspt.json");
        // Truncated JSON gives the defaults and exactly one message.
        File.WriteAllText(path, "{ \"MaxBounces\": ");
        var damaged = SettingsFile.Load(path);
        Assert.Equal(RtxSettings.Defaults, damaged.Settings);
        Assert.Single(damaged.Messages);

        // No version, a value out of range, one setting since removed, and none of the newer ones.
        File.WriteAllText(path, "{ \"MaxBounces\": 99, \"MenuSeeThrough\": true, \"Upscaler\": 7, \"Retired\": 1, /* hand edit */ }");
        // The file also has a trailing comma and a comment, and it must still load. MaxBounces 99
        // becomes 8, the unknown Upscaler 7 becomes DlssRayReconstruction, the missing
        // MenuBackgroundPercent becomes 50, the unknown Retired key is ignored, and Version is
        // raised.
        var old = SettingsFile.Load(path);
        Assert.Equal((8, true, Upscaler.DlssRayReconstruction, 50, RtxSettings.CurrentVersion),
            (old.Settings.MaxBounces, old.Settings.MenuSeeThrough, old.Settings.Upscaler, old.Settings.MenuBackgroundPercent, old.Settings.Version));
        Assert.Contains(old.Messages, m => m.StartsWith("MaxBounces: 99", StringComparison.Ordinal));
    }

    [Fact]
    public void TheUpdatePlanReadsNewestReleasesAndOffersOnlyNewerInstalledMods()
    {
        // The version comes from the key after @ or from the file name, and an entry carrying
        // errorCode is dropped.
        var newest = UpdatePlan.ParseNewest("""
            { "data": { "vsptmaterials@0.2.9": { "fileUrl": "f/a" }, "VSPT": { "fileName": "vspt_1.3.0.zip" },
                        "vsptruntime": { "errorCode": 4041 } } }
            """);
        Assert.Equal(new[] { ("VSPT", "1.3.0"), ("vsptmaterials", "0.2.9") }, newest.Select(p => (p.Key, p.Value)).Order());
        // The lookup ignores case: "VSPT" is found as "vspt".
        Assert.Equal("1.3.0", newest["vspt"]);

        // vsptmaterials is already installed at 0.2.9, so the older 0.2.1 copy next to it brings
        // no update, and vsptruntime has no release at all.
        FoundMod[] onDisk = [new("vspt", "1.2.0"), new("vsptmaterials", "0.2.1"), new("vsptmaterials", "0.2.9")];
        var plan = UpdatePlan.Decide(onDisk, newest, ["vspt", "vsptmaterials", "vsptruntime"]);
        Assert.Equal(new[] { ("vspt", "1.2.0", "1.3.0") }, plan.Updates);
        Assert.Equal((SetupAction.Dialog, "vspt@1.3.0", false), (plan.AsSetup().Action, plan.AsSetup().Fetch, plan.AsSetup().Patch));
        // The ids are joined with a comma, which is escaped as %2C.
        Assert.Equal("api/v2/mods/install-information?gv=1.22.7&ids=a%2Cb", UpdatePlan.Query("1.22.7", ["a", "b"]));

        // An answer carrying error, or one that is not an object, throws JsonException.
        Assert.Throws<JsonException>(() => UpdatePlan.ParseNewest("{ \"error\": \"down\", \"data\": {} }"));
        Assert.Throws<JsonException>(() => UpdatePlan.ParseNewest("[]"));
    }

    [Fact]
    public void SetupStartsThePatcherWithItsUsagesArguments()
    {
        var restarts = new GameHost(null, "/game", "/game/Vintagestory", ["-o"]);
        var plan = new SetupPlan(SetupAction.Dialog, "t", "m", [], "a@1.0,b@2.0", true);
        Assert.Equal(
            new[] { "setup", "--game", "/game", "--data", "/data", "--hooks", Path.Combine("/mod", "VsRtx.Hooks.dll"), "--game-version", "1.22.7",
             "--fetch", "a@1.0,b@2.0", "--mods", "/mods", "--pause-on-error", "yes", "--wait-pid", "42",
             "--relaunch-args", "/data/args.json", "--relaunch-exe", "/game/Vintagestory" },
            SetupLauncher.Arguments(restarts, "/mod", "/data", "/mods", plan, 42, "/data/args.json", false));

        // An empty Fetch leaves out --fetch entirely, Patch false adds --no-patch yes, and a null
        // mods folder is accepted.
        var update = SetupLauncher.Arguments(restarts, "/mod", "/data", null, plan with { Fetch = "", Patch = false }, 42, "/a", false).ToList();
        Assert.DoesNotContain("--fetch", update);
        Assert.Equal("yes", update[update.IndexOf("--no-patch") + 1]);

        // With no plan and no relaunch executable, the command is restore. The last argument true
        // adds --own-window yes.
        var launcher = restarts with { RelaunchExe = null };
        Assert.Equal(new[] { "restore", "--game", "/game", "--data", "/data", "--wait-pid", "7", "--restart-from-launcher", "yes", "--own-window", "yes" },
            SetupLauncher.Arguments(launcher, "/mod", "/data", "/mods", null, 7, "/a", true));
    }

    [Fact]
    public void TheReportTakesTheRamLedgersCsvs()
    {
        // A client log has to exist first; the RAM ledger CSV is taken even with zero archives.
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(folder, "Logs")).FullName, "client-main.log"), "15.12.2026 10:00:00 [Notification] started\n");
        File.WriteAllText(Path.Combine(folder, "Logs", "vspt-ram-2026-12-15_10-30-00.csv"), "seconds\n1\n");
        Assert.Contains("Logs/vspt-ram-2026-12-15_10-30-00.csv", LogReport.Plan(folder, 0).Select(f => f.NameInZip));
    }
}
