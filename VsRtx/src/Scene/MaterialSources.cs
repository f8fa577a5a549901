/*
 * Where the live view's material pictures come from: the pack (a compiled pack file, or a pack
 * folder read as loose files over the game's assets), opened once per pack and kept, with the
 * loaded mods' maps layered above it once ModMaterials has scanned them. The bakes run on workers,
 * so every table here is read and written under one lock; opening a compiled pack only reads its
 * index, and Prefetch does that ahead on a worker so the first bake does not wait for it.
 */
using VsRtx.Capture;
using Vintagestory.API.Config;

namespace VsRtx.Scene;

/// <summary>The material sources of each pack, with the mods' maps on top.</summary>
internal static class MaterialSources
{
    static readonly object Sync = new();
    static readonly Dictionary<string, IMaterialTextures?> packs = new(StringComparer.Ordinal);
    static readonly Dictionary<string, IMaterialTextures> layered = new(StringComparer.Ordinal);
    static ModMaterialIndex mods = ModMaterialIndex.Empty;
    static Action<string>? problem;

    /// <summary>
    /// The pack's pictures with the mods' maps above them; null when there is neither a pack nor a mod map.
    /// Throws the pack's own read errors (IOException, InvalidDataException) to the bake.
    /// </summary>
    public static IMaterialTextures? Get(string packFolder)
    {
        lock (Sync)
        {
            var pack = Open(packFolder);
            if (mods.IsEmpty) return pack;
            var key = packFolder ?? "";
            if (!layered.TryGetValue(key, out var both)) layered[key] = both = new LayeredMaterialTextures(pack, mods, problem);
            return both;
        }
    }

    /// <summary>Opens the pack on a worker, so its index is read by the time the first bake asks.</summary>
    public static void Prefetch(string packFolder)
    {
        if (string.IsNullOrEmpty(packFolder)) return;
        _ = Task.Run(() =>
        {
            // A pack that cannot be read says so at the bake, which catches it.
            try { lock (Sync) Open(packFolder); }
            catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException) { }
        });
    }

    /// <summary>Puts the mods' maps above every pack from now on; problems found while reading them go to <paramref name="problem"/>.</summary>
    public static void UseMods(ModMaterialIndex index, Action<string> problem)
    {
        ArgumentNullException.ThrowIfNull(index);
        lock (Sync)
        {
            mods = index;
            MaterialSources.problem = problem;
            layered.Clear();
        }
    }

    /// <summary>The pack alone, opened on first use: a file is a compiled pack, a folder loose pictures.</summary>
    static IMaterialTextures? Open(string packFolder)
    {
        if (string.IsNullOrEmpty(packFolder)) return null;
        if (packs.TryGetValue(packFolder, out var pack)) return pack;
        pack = File.Exists(packFolder) ? new CompiledMaterialTextures(packFolder)
            : Directory.Exists(packFolder) ? FolderMaterialTextures.Open([packFolder], GamePaths.AssetsPath)
            : null;
        packs[packFolder] = pack;
        return pack;
    }
}
