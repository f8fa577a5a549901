/*
 * The material-pack tool's `new` with a modid the game does not take, run the way its
 * users run it: refused before anything is written, so the same folder takes a good modid after.
 */
using Xunit;

namespace VsRtx.Scene.Tests;

public sealed class PackToolNewTests
{
    [Fact]
    public void NewRefusesABadModIdBeforeWritingAnything()
    {
        string project = Path.Combine(Directory.CreateTempSubdirectory("vspt-pack-").FullName, "bad");
        Assert.Equal(1, PackTool.Program.Main(["new", project, "Bad-Id"]));
        Assert.False(File.Exists(Path.Combine(project, "pack.json")));
        Assert.Equal(0, PackTool.Program.Main(["new", project, "goodid"]));
    }
}
