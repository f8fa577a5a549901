/*
 * Answers the renderer's questions about a block type's picture and maps by combining the game's
 * base pack with the layered mod index. PictureLayer works out once per block type which layer the
 * current picture belongs to, by comparing decoded pixels. Pack and Describe then take a mod map
 * only from that layer or above, and otherwise fall back to the game's maps only when the picture
 * is the game's. Decoded maps are cached per file, pictures are decoded afresh on each call, and
 * each unusable file is reported at most once.
 */
using System.Collections.Concurrent;
using System.Globalization;

namespace VsRtx.Capture;

/// <summary>
/// One material pass: the game's own maps and each origin's picture and maps of a block type.
/// A map is taken from a pack when it is on the layer the block type's picture comes from or a
/// later one; otherwise the game's maps are used, when the picture is the game's.
/// </summary>
public sealed class LayeredMaterialTextures : IMaterialTextures
{
    private readonly IMaterialTextures? basePack;
    private readonly ModMaterialIndex mods;
    private readonly Action<string>? problem;
    private readonly List<MaterialRuleFile> ruleFiles;
    /// <summary>
    /// One Lazy per file, so concurrent GetOrAdd calls for the same file read the PNG only once.
    /// </summary>
    private readonly ConcurrentDictionary<string, Lazy<RgbaImage?>> decoded = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Memoises PictureLayer per domain|path, since working it out decodes and compares whole
    /// pictures.
    /// </summary>
    private readonly ConcurrentDictionary<string, int> pictureLayers = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, bool> reported = new(StringComparer.OrdinalIgnoreCase);

    /// <param name="basePack">The game's own maps, or null when the game ships none.</param>
    /// <param name="mods">What the loaded mods ship.</param>
    /// <param name="problem">
    /// Called once per map that cannot be used (size mismatch, unreadable PNG), with one line
    /// that says where it is and what to do. When it is null the map is simply not used.
    /// </param>
    public LayeredMaterialTextures(IMaterialTextures? basePack, ModMaterialIndex mods, Action<string>? problem = null)
    {
        ArgumentNullException.ThrowIfNull(mods);
        this.basePack = basePack;
        this.mods = mods;
        this.problem = problem;
        // The game's rule files come first, then each origin's in pack order.
        this.ruleFiles = [.. (basePack?.RuleFiles ?? []), .. mods.RuleFiles];
    }

    /// <summary>The game's maps, below these.</summary>
    public IMaterialTextures? BasePack => basePack;

    /// <summary>What the loaded mods ship, above the game's maps.</summary>
    public ModMaterialIndex Mods => mods;

    /// <summary>Every rule file of every layer, the game's first; for the renderer and tests.</summary>
    public IReadOnlyList<MaterialRuleFile> RuleFiles => ruleFiles;

    /// <summary>What the game's maps found wrong.</summary>
    public IReadOnlyList<string> Problems => basePack?.Problems ?? [];

    /// <summary>A map from the highest layer that has it, or null so the caller falls back to its colour.</summary>
    public RgbaImage? Pack(string domain, string path, string suffix)
    {
        int layer = PictureLayer(domain, path);
        // A map on a lower layer than the picture was made for a picture that has since been
        // replaced, so it is skipped; e.g. with the picture on layer 2, a layer 1 map is ignored.
        if (mods.TryGetMap(domain, path, suffix, out var over) && over.Layer >= layer)
        {
            // A few kilobytes to a few megabytes per map: kept, matching the colour cache.
            var image = Decode(over.File, over.Layer);
            if (image is null) return null;

            // A map is the picture's size, texel for texel. So not the same size is a defect
            // found at read, one map wrong rather than the world.
            if (PictureSize(domain, path) is var (width, height) && (image.Width != width || image.Height != height))
            {
                Report(over.File, over.Layer, string.Create(CultureInfo.InvariantCulture, $"is {image.Width}x{image.Height}, but its texture {domain}:{path} is {width}x{height}. A map must be the texture's size, texel for texel; this one is not used."));
                return null;
            }

            return image;
        }

        // With no usable mod map, the game's maps are taken only for the game's own picture; a
        // pack picture without maps of its own gets none.
        return layer == 0 ? basePack?.Pack(domain, path, suffix) : null;
    }

    /// <summary>The highest layer's picture of a block type; a pack's wins.</summary>
    public RgbaImage? Game(string domain, string path)
    {
        var shipped = mods.PicturesOf(domain, path);
        // The last entry is the highest layer read, so it wins.
        return shipped is not null
            ? Decode(shipped[^1].File, shipped[^1].Layer, keep: false)
            : basePack?.Game(domain, path);
    }

    /// <summary>The map's file with the origin's name, or the context name a generated map reports.</summary>
    public string Describe(string domain, string path, string suffix)
        => mods.TryGetMap(domain, path, suffix, out var over) && over.Layer >= PictureLayer(domain, path)
            ? ModMaterialIndex.Where(mods.Origins[over.Layer - 1], over.File)
            : basePack?.Describe(domain, path, suffix) ?? domain + ":" + path + suffix;

    /// <summary>
    /// The layer whose maps go with this block type's picture. Layer 0 is the game's own, used
    /// when no origin ships a picture. Otherwise it is the first layer whose picture is the same
    /// as the last one shipped, or the last shipped layer when none is.
    /// </summary>
    public int PictureLayer(string domain, string path)
    {
        var shipped = mods.PicturesOf(domain, path);
        return shipped is null ? 0 : pictureLayers.GetOrAdd($"{domain}|{path}", _ =>
        {
            // The base before the ship, so a picture the same as the game's keeps the game's maps.
            var layers = new List<(int Layer, Func<RgbaImage?> Image)>();
            var original = basePack?.Game(domain, path);
            if (original is not null) layers.Add((0, () => original));
            layers.AddRange(shipped.Select(s => (s.Layer, new Func<RgbaImage?>(() => Decode(s.File, s.Layer, keep: false)))));
            // One candidate and no game picture to compare with gives layer 0, so a map from any
            // origin is accepted and the base pack is still asked.
            if (layers.Count == 1) return 0;

            var last = layers[^1].Image();
            if (last is null) return 0;
            // Example: the game's picture is G, layer 1 ships P and layer 2 ships G again; last is
            // G, which matches at i = 0, so the result is 0 and the game's maps apply. If instead
            // layers 1 and 3 ship the same P, i = 1 matches and maps from layer 1 up apply.
            for (int i = 0; i < layers.Count - 1; i++)
            {
                var image = layers[i].Image();
                if (image is not null && Same(image, last))
                {
                    return i == 0 ? 0 : layers[i].Layer;
                }
            }

            return layers[^1].Layer;
        });
    }

    /// <summary>The size of the block type's picture, or null when there is none or it cannot be read.</summary>
    private (int Width, int Height)? PictureSize(string domain, string path)
    {
        try
        {
            var image = Game(domain, path);
            return image is null ? null : (image.Width, image.Height);
        }
        catch (Exception exception) when (exception is InvalidDataException or IOException) // unreadable texture: no size to compare with
        {
            return null;
        }
    }

    // A block type shipping maps keeps them decoded, so a map is decoded once, like the colours are.
    private RgbaImage? Decode(string file, int layer, bool keep = true)
    {
        try
        {
            // Lazy keeps an exception thrown by its factory, so a broken kept file throws again on
            // each call and is caught here each time; Report still prints it only once.
            return keep ? decoded.GetOrAdd(file, f => new Lazy<RgbaImage?>(() => PngReader.Read(f))).Value : PngReader.Read(file);
        }
        catch (Exception exception) when (exception is InvalidDataException or IOException or NotSupportedException)
        {
            Report(file, layer, $"cannot be read: {exception.Message} Maps are 8-bit RGBA PNGs.");
            return null;
        }
    }

    private void Report(string file, int layer, string what)
    {
        // Layer 0 files are the game's own and have no origin to name, so they are not reported
        // here.
        if (problem is null || layer < 1) return;
        if (reported.TryAdd(file, true)) problem(ModMaterialIndex.Where(mods.Origins[layer - 1], file) + " " + what);
    }

    /// <summary>
    /// Equal only when the size and every pixel byte match; this is how a re-shipped copy of an
    /// earlier picture is recognised.
    /// </summary>
    private static bool Same(RgbaImage a, RgbaImage b)
        => a.Width == b.Width && a.Height == b.Height && a.Pixels.AsSpan().SequenceEqual(b.Pixels);
}
