/*
 * Runs `reference` and `apply` through Main on the stand-in engine and the hooks the build puts in
 * stubs/VintagestoryLib and VsRtx.Engine: the reference copy is opened up for the hooks, with
 * the fields Members adds and its symbols, and apply finds every site.
 */
using Mono.Cecil;
using Xunit;

namespace VsRtx.Patcher.Tests;

public sealed class ReferenceTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("vspt-reference-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>A project's build output; this test runs from tests/VsRtx.Patcher.Tests/bin/&lt;configuration&gt;/net10.0.</summary>
    internal static string Built(string project, string file)
        => Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../..", project, "bin", new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name, "net10.0", file));

    [Fact]
    public void ReferencePublicisesTheEngineWithTheAddedFields()
    {
        string output = Path.Combine(folder, "VintagestoryLib.dll");
        var (code, printed) = CommandTests.Run("reference", Built("stubs/VintagestoryLib", "VintagestoryLib.dll"), output);

        Assert.Equal(0, code);
        Assert.Contains("Reference engine written", printed);
        Assert.True(File.Exists(Path.Combine(folder, "VintagestoryLib.pdb")));
        using var module = ModuleDefinition.ReadModule(output);
        var settings = module.GetType("Vintagestory.Client.NoObf.GuiCompositeSettings");
        Assert.True(settings.Methods.Single(m => m.Name == "ComposerHeader").IsPublic);
        Assert.True(settings.Fields.Single(f => f.Name == "rButtonBounds").IsPublic);
        Assert.True(module.GetType("Vintagestory.Client.NoObf.ClientChunk").Fields.Single(f => f.Name == "rtxInScene").IsPublic);
    }

    [Fact]
    public void ApplyFindsEverySiteOfTheStandIn()
    {
        var (code, printed) = CommandTests.Run("apply", Built("stubs/VintagestoryLib", "VintagestoryLib.dll"),
            Built("VsRtx.Engine", "VsRtx.Hooks.dll"), Path.Combine(folder, "VintagestoryLib.dll"));

        Assert.Equal(0, code);
        Assert.Contains("Patched 174 sites", printed);
    }
}
