/*
 * Runs the patcher's commands the way its Main joins them, on a game and data folder laid out in a
 * temporary folder, and checks what each prints, returns and leaves on disk.
 */
using System.IO.Compression;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VsRtx.Patcher.Tests;

/// <summary>
/// Each test gets its own instance under xUnit, so every test starts from a fresh temporary root
/// holding a game folder with one engine file, and Dispose deletes the whole root afterwards.
/// </summary>
public sealed class CommandTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("vspt-patcher-").FullName;
    private string Game => Path.Combine(root, "game");
    private string Data => Path.Combine(root, "data");

    public CommandTests()
    {
        Directory.CreateDirectory(Game);
        File.WriteAllText(Path.Combine(Game, "VintagestoryLib.dll"), "not an engine vspt knows");
    }

    public void Dispose() => Directory.Delete(root, true);

    /// <summary>Runs Main with the console captured; returns the exit code and everything printed.</summary>
    internal static (int Code, string Output) Run(params string[] args)
    {
        var output = new StringWriter();
        // Console.Out and Console.Error are process-wide, which is why the assembly-level
        // attribute turns off parallel tests: two captures at once would mix their output.
        TextWriter stdout = Console.Out, stderr = Console.Error;
        Console.SetOut(output);
        Console.SetError(output);
        try
        {
            // The entry point is invoked by reflection with the args array as its single argument,
            // and its result is cast to int as the exit code.
            return ((int)typeof(Install).Assembly.EntryPoint!.Invoke(null, [args])!, output.ToString());
        }
        finally
        {
            // Restoring in finally keeps later tests printing to the real console even when Main
            // throws.
            Console.SetOut(stdout);
            Console.SetError(stderr);
        }
    }

    [Fact]
    public void NoCommandPrintsUsage()
    {
        var (code, output) = Run();
        // An empty command line exits with 2 and prints the usage text.
        Assert.Equal(2, code);
        Assert.Contains("Usage: VsRtx.Patcher reference", output);
    }

    [Fact]
    public void IlListsTheInstructionsOfAMethod()
    {
        var (code, output) = Run("il", typeof(Install).Assembly.Location, "VsRtx.Patcher.Install", "Hash");
        Assert.Equal(0, code);
        Assert.Contains("call", output);
    }

    [Fact]
    public void StatusNamesAnUnknownEngineAndLogsIt()
    {
        var (code, output) = Run("status", "--game", Game, "--data", Data);
        Assert.Equal(0, code);
        Assert.Contains("unknown " + Install.Hash(Path.Combine(Game, "VintagestoryLib.dll")), output);
        Assert.Contains("unknown", File.ReadAllText(Path.Combine(Data, "vspt", "logs", "patcher.log")));
    }

    [Fact]
    public void PatchAndRestoreLeaveAnUnknownEngineAlone()
    {
        // Passing the unknown engine as its own hooks file is enough here, since patch refuses
        // with exit code 1 before the hooks matter.
        var (patch, said) = Run("patch", "--game", Game, "--data", Data, "--hooks", Path.Combine(Game, "VintagestoryLib.dll"));
        Assert.Equal(1, patch);
        Assert.Contains("is not one vspt knows", said);
        var (restore, told) = Run("restore", "--game", Game, "--data", Data);
        Assert.Equal(1, restore);
        Assert.Contains("neither the original nor one vspt patched", told);
        // Neither patch nor restore rewrote the file, so its text is unchanged.
        Assert.Equal("not an engine vspt knows", File.ReadAllText(Path.Combine(Game, "VintagestoryLib.dll")));
    }

    [Fact]
    public void PatchStatusAndRestoreRoundTripAKnownEngine()
    {
        // The engine with its symbols and the assemblies it references, as a game folder holds them.
        foreach (var file in Directory.GetFiles(Path.GetDirectoryName(ReferenceTests.Built("stubs/VintagestoryLib", "VintagestoryLib.dll"))!))
            File.Copy(file, Path.Combine(Game, Path.GetFileName(file)), true);
        var engine = Path.Combine(Game, "VintagestoryLib.dll");
        var original = Install.Hash(engine);
        // The stand-in engine is known only inside this test.
        var known = (Dictionary<string, string>)typeof(Install).GetField("KnownVanilla", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.GetValue(null)!;
        known[original] = "the stand-in engine";
        try
        {
            var (patch, said) = Run("patch", "--game", Game, "--data", Data, "--hooks", ReferenceTests.Built("VsRtx.Engine", "VsRtx.Hooks.dll"));
            // Passing the output as the failure message shows the patcher's own explanation when
            // patch fails.
            Assert.True(patch == 0, said);
            Assert.Contains("Patched 174 sites.", said);
            Assert.NotEqual(original, Install.Hash(engine));
            Assert.Contains("patched by vspt", Run("status", "--game", Game, "--data", Data).Output);
            var (restore, told) = Run("restore", "--game", Game, "--data", Data);
            Assert.Equal(0, restore);
            // Restore puts back a file whose hash equals the one taken before patching.
            Assert.Equal(original, Install.Hash(engine));
            Assert.Contains("original the stand-in engine", Run("status", "--game", Game, "--data", Data).Output);
        }
        finally
        {
            known.Remove(original);
        }
    }

    [Fact]
    public void SetupCopiesAModFromTheOfflineSourceAndWritesItsResult()
    {
        var source = Directory.CreateDirectory(Path.Combine(root, "source")).FullName;
        using (var zip = ZipFile.Open(Path.Combine(source, "vsptmaterials_0.2.7.zip"), ZipArchiveMode.Create))
        using (var info = new StreamWriter(zip.CreateEntry("modinfo.json").Open()))
            info.Write("{\"modid\":\"vsptmaterials\",\"version\":\"0.2.7+1\"}");
        // The variable is process-wide; it is cleared in finally so no other test sees the offline
        // source.
        Environment.SetEnvironmentVariable("VSPT_SETUP_SOURCE", source);
        try
        {
            var (code, output) = Run("setup", "--game", Game, "--data", Data, "--fetch", "vsptmaterials@0.2.7", "--no-patch", "yes");
            Assert.Equal(0, code);
            // Build metadata after '+' counts as the release it is attached to.
            Assert.Contains("Installed vsptmaterials 0.2.7+1.", output);
        }
        finally
        {
            Environment.SetEnvironmentVariable("VSPT_SETUP_SOURCE", null);
        }

        // The fetched zip keeps its source file name under the data folder's Mods.
        Assert.True(File.Exists(Path.Combine(Data, "Mods", "vsptmaterials_0.2.7.zip")));
        Assert.Contains("\"Ok\": true", File.ReadAllText(Path.Combine(Data, "vspt", "setup-result.json")));
    }
}
