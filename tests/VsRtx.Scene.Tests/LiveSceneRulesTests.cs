/*
 * The rules the live view's scene helpers keep: which height the rain reaches in each column, how
 * block changes collapse before they go to the core, where the live view finds its native library
 * and pack, and how the pack's material sources are kept and layered under the mods' maps. The
 * game's API is handed in as an empty proxy: these rules read none of it.
 */
using System.Reflection;
using Vintagestory.API.Client;
using VsRtx.Capture;
using VsRtx.Scene;
using Xunit;

namespace VsRtx.Scene.Tests;

public sealed class LiveSceneRulesTests
{
    /// <summary>An interface whose members do nothing and answer defaults, or proxies for interfaces.</summary>
    public class Empty : DispatchProxy
    {
        public static T Of<T>() => (T)Create(typeof(T), typeof(Empty));

        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            Type result = method!.ReturnType;
            return result == typeof(void) ? null : result.IsInterface ? Create(result, typeof(Empty)) : result.IsValueType ? Activator.CreateInstance(result) : null;
        }
    }

    static readonly ICoreClientAPI Api = Empty.Of<ICoreClientAPI>();

    [Fact]
    public void RainHeightsAnswerFromTheColumnThatHoldsTheBlock()
    {
        var rain = new RainHeights(Api);
        var here = new ushort[32 * 32];
        here[3 * 32 + 5] = 70;
        var west = new ushort[32 * 32];
        west[31 * 32 + 31] = 90;
        rain.Update(64, 96, 0, here);
        rain.Update(-32, -32, 0, west);

        // Block (69, 99) is cell (5, 3) of column (2, 3); block (-1, -1) the last cell of column (-1, -1).
        Assert.Equal(70, rain.At(69, 99, 0));
        Assert.Equal(90, rain.For(0)(-1, 500, -1));
        // Another dimension, or a column never sent, is outside.
        Assert.Equal(int.MinValue, rain.At(69, 99, 1));
        Assert.Equal(int.MinValue, rain.At(0, 0, 0));
        // A chunk update without a map forgets its column; Forget forgets them all.
        rain.Update(64, 96, 0, null);
        Assert.Equal(int.MinValue, rain.At(69, 99, 0));
        rain.Forget();
        Assert.Equal(0, rain.Count);
    }

    [Fact]
    public void ChangedBlocksSendEachBlockOnceAsItEnded()
    {
        using var blocks = new ChangedBlocks(Api, () => 0, () => true);
        blocks.Note(new ChangedBlocks.Change(1, 2, 3, 0, false, 5));
        blocks.Note(new ChangedBlocks.Change(7, 2, 3, 0, false, 5));
        blocks.Note(new ChangedBlocks.Change(1, 2, 3, 0, true, 6));
        // The same place in another dimension is another block.
        blocks.Note(new ChangedBlocks.Change(1, 2, 3, 1, false, 6));

        var taken = blocks.Take();
        Assert.Equal(new ChangedBlocks.Change[] { new(1, 2, 3, 0, true, 6), new(7, 2, 3, 0, false, 5), new(1, 2, 3, 1, false, 6) }, taken);
        Assert.Empty(blocks.Take());
    }

    [Fact]
    public void ChangedBlocksHideNowDropsWhatWaitsForTheBlock()
    {
        using var blocks = new ChangedBlocks(Api, () => 0, () => true);
        blocks.Note(new ChangedBlocks.Change(1, 2, 3, 0, false, 5));
        blocks.Note(new ChangedBlocks.Change(4, 5, 6, 0, false, 5));
        blocks.HideNow(new Vintagestory.API.MathTools.BlockPos(1, 2, 3, 0));
        Assert.Equal(new ChangedBlocks.Change[] { new(4, 5, 6, 0, false, 5) }, blocks.Take());
    }

    [Fact]
    public void LivePathsTellADevelopmentBuildByItsOwnLibrary()
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        try
        {
            Assert.False(LivePaths.IsDevelopment(folder));
            Assert.False(LivePaths.IsDevelopment(null));
            File.WriteAllText(Path.Combine(folder, LivePaths.NativeDll), "");
            Directory.CreateDirectory(Path.Combine(folder, "pack"));
            Assert.True(LivePaths.IsDevelopment(folder));

            var paths = LivePaths.Load(folder, Api, out string? whyNot);
            Assert.Null(whyNot);
            Assert.Equal((folder, Path.Combine(folder, "pack")), (paths!.NativeDirectory, paths.Pack));
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public void LivePathsPassTheRuntimeSwitchesButNotOverOnesSetByHand()
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        string mine = "VSPT_TEST_" + Guid.NewGuid().ToString("N"), theirs = mine + "_HAND", skipped = mine + "_COMMENT";
        try
        {
            File.WriteAllText(Path.Combine(folder, LivePaths.NativeDll), "");
            Directory.CreateDirectory(Path.Combine(folder, "pack"));
            File.WriteAllLines(Path.Combine(folder, LivePaths.EnvironmentFile), [$"{mine} = 3", $"{theirs}=4", $"#{skipped}=5", "no equals sign"]);
            Environment.SetEnvironmentVariable(theirs, "by hand");
            LivePaths.Load(folder, Api, out _)!.ApplyEnvironment();
            Assert.Equal(("3", "by hand", null), (Environment.GetEnvironmentVariable(mine), Environment.GetEnvironmentVariable(theirs), Environment.GetEnvironmentVariable(skipped)));
        }
        finally
        {
            Environment.SetEnvironmentVariable(mine, null);
            Environment.SetEnvironmentVariable(theirs, null);
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void MaterialSourcesOpenEachPackOnceAndLayerTheModsOverIt()
    {
        string pack = Directory.CreateTempSubdirectory().FullName, mod = Directory.CreateTempSubdirectory().FullName;
        try
        {
            Assert.Null(MaterialSources.Get(Path.Combine(pack, "missing")));
            var own = Assert.IsType<FolderMaterialTextures>(MaterialSources.Get(pack));
            Assert.Same(own, MaterialSources.Get(pack));

            Directory.CreateDirectory(Path.Combine(mod, "assets", "mymod", "materials"));
            File.WriteAllText(Path.Combine(mod, "assets", "mymod", "materials", "rules.json"), "{ \"materials\": {} }");
            var index = ModMaterialIndex.Scan([new MaterialOrigin("mymod", Path.Combine(mod, "assets"))]);
            MaterialSources.UseMods(index, _ => { });
            Assert.Same(own, Assert.IsType<LayeredMaterialTextures>(MaterialSources.Get(pack)).BasePack);
            // Mods with nothing to add leave the pack alone.
            MaterialSources.UseMods(ModMaterialIndex.Empty, _ => { });
            Assert.Same(own, MaterialSources.Get(pack));
        }
        finally
        {
            Directory.Delete(pack, true);
            Directory.Delete(mod, true);
        }
    }
}
