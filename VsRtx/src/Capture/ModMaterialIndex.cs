/*
 * Walks each origin's asset folders once, in pack order, and builds lookup tables of pictures,
 * maps and rule files, keyed by lowercased domain and path and tagged with the origin's layer
 * number. Scan numbers origins from 1, which leaves layer 0 free for the game's own assets, and an
 * origin scanned later overwrites an earlier one's map under the same key. Mistakes found while
 * walking the folders and while parsing rule files are gathered as printable lines in Problems and
 * Notes instead of being thrown. LayeredMaterialTextures then asks TryGetMap, PicturesOf and
 * NameOf which layer a block type's picture and maps come from.
 */
using System.Globalization;
using System.Text.Json;

namespace VsRtx.Capture;

/// <summary>
/// What the loaded mods ship that the path tracer can read, found by looking at the files: every
/// map under <c>assets/&lt;domain&gt;/materials/textures/</c>, every rule file under
/// <c>assets/&lt;domain&gt;/materials/</c> and every texture under
/// <c>assets/&lt;domain&gt;/textures/</c>. Which origin, in the pack's order, a picture or a map
/// comes from is used by <see cref="LayeredMaterialTextures"/>.
/// </summary>
public sealed class ModMaterialIndex
{
    /// <summary>
    /// Has no origins, so every lookup misses and IsEmpty is true.
    /// </summary>
    public static ModMaterialIndex Empty { get; } = new([]);

    /// <summary>
    /// The keys a material set may have that the renderer reads.
    /// </summary>
    public static readonly IReadOnlySet<string> ReadKeys = new HashSet<string>(StringComparer.Ordinal)
    {
        "emissiveNits", "emissiveColor", "emissiveKelvin", "roughness", "metalness", "ior",
        "solid", "emissiveFlicker", "absorption", "diffuseTransmission",
    };

    /// <summary>
    /// Keys the format names but the renderer does not read yet. Accepted with a note, doing nothing.
    /// </summary>
    public static readonly IReadOnlySet<string> UnreadKeys = new HashSet<string>(StringComparer.Ordinal)
    {
        "class", "emissiveRefLevel",
    };

    /// <summary>
    /// Maps keyed by MapKey, domain|path|suffix, with one entry per key, so an origin scanned later
    /// overwrites an earlier one and the highest layer holds the key.
    /// </summary>
    private readonly Dictionary<string, (int Layer, string File)> maps = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Every picture an origin ships, per block type, in the order they were read; the last read wins.
    /// </summary>
    private readonly Dictionary<string, List<(int Layer, string File)>> pictures = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<MaterialRuleFile> ruleFiles = [];
    private readonly List<string> problems = [];
    private readonly List<string> notes = [];
    private readonly List<MaterialOriginSummary> summaries = [];

    private ModMaterialIndex(IReadOnlyList<MaterialOrigin> origins)
    {
        Origins = origins;
    }

    /// <summary>The origins scanned, in the pack's own order.</summary>
    public IReadOnlyList<MaterialOrigin> Origins { get; }

    /// <summary>Every rule file found, in the pack's own order.</summary>
    public IReadOnlyList<MaterialRuleFile> RuleFiles => ruleFiles;

    /// <summary>What was found wrong, ready to print, say what to do about it.</summary>
    public IReadOnlyList<string> Problems => problems;

    /// <summary>Things that are expected to change rather than wrong: unread keys, mostly.</summary>
    public IReadOnlyList<string> Notes => notes;

    /// <summary>What was found, one line per pack, for the log.</summary>
    public IReadOnlyList<MaterialOriginSummary> Summaries => summaries;

    /// <summary>True when no shipped pack materials were found at all.</summary>
    public bool IsEmpty => maps.Count == 0 && ruleFiles.Count == 0 && pictures.Count == 0;

    /// <summary>
    /// Every map, in <c>domain</c>, <c>path</c>, <c>suffix</c> and the file it came from, for
    /// tests and the log. Path is without the domain and the suffix, like the game's own.
    /// </summary>
    public IEnumerable<(string Domain, string Path, string Suffix, string File, int Layer)> Maps
    {
        get
        {
            // Splits each key back on '|' into the three parts MapKey joined, e.g.
            // "game|block/stone/granite|_n" gives domain game, path block/stone/granite and suffix
            // _n.
            foreach (var (key, value) in maps)
            {
                var parts = key.Split('|');
                yield return (parts[0], parts[1], parts[2], value.File, value.Layer);
            }
        }
    }

    /// <summary>Whether a domain ships a picture for this block type.</summary>
    public bool HasPicture(string domain, string path) => pictures.ContainsKey(PictureKey(domain, path));


    /// <summary>
    /// Scans every origin in order, the first being layer 1. What is wrong is collected in
    /// <see cref="Problems"/> rather than thrown.
    /// </summary>
    public static ModMaterialIndex Scan(IReadOnlyList<MaterialOrigin> origins)
    {
        ArgumentNullException.ThrowIfNull(origins);
        var index = new ModMaterialIndex(origins);
        // The layer is the origin's position plus one; LayeredMaterialTextures reads 0 as the
        // game's own and indexes Origins with layer - 1.
        for (int o = 0; o < origins.Count; o++)
        {
            index.ScanOrigin(origins[o], layer: o + 1);
        }

        return index;
    }

    /// <summary>A map, with which origin shipped it, for <see cref="LayeredMaterialTextures"/>.</summary>
    internal bool TryGetMap(string domain, string path, string suffix, out (int Layer, string File) map)
        => maps.TryGetValue(MapKey(domain, path, suffix), out map);


    /// <summary>
    /// The pack's pictures of a block type, in reading order, last one read wins. Null when no
    /// origin ships one.
    /// </summary>
    internal IReadOnlyList<(int Layer, string File)>? PicturesOf(string domain, string path)
        => pictures.TryGetValue(PictureKey(domain, path), out var files) ? files : null;

    /// <summary>The name of the origin on a layer, or "the material pack" for a layer that is none.</summary>
    internal string NameOf(int layer)
        => layer >= 1 && layer <= Origins.Count ? Origins[layer - 1].Name : "the material pack";

    /// <summary>
    /// Joined with '|', which the Maps getter splits on; the dictionaries compare keys ignoring
    /// case.
    /// </summary>
    private static string MapKey(string domain, string path, string suffix)
        => domain + "|" + path + "|" + suffix;

    private static string PictureKey(string domain, string path)
        => domain + "|" + path;

    private void ScanOrigin(MaterialOrigin origin, int layer)
    {
        // An origin with no assets folder adds nothing, not even a summary or a problem.
        if (!Directory.Exists(origin.AssetsFolder)) return;

        int readMaps = 0, readRuleFiles = 0, readPictures = 0;
        // With a Domain set, the assets folder itself is that domain's folder; otherwise each
        // subfolder is a domain, sorted ordinally so the reading order, and so which file wins,
        // does not depend on the file system.
        var domains = origin.Domain is { } only
            ? new[] { (Name: only, Folder: origin.AssetsFolder) }
            : Directory.GetDirectories(origin.AssetsFolder)
                .Order(StringComparer.Ordinal)
                .Select(folder => (Name: Path.GetFileName(folder), Folder: folder));

        foreach (var (folderName, domainFolder) in domains)
        {
            // The game lowercases asset paths; a file is found by its lowercased domain too.
            string domain = folderName.ToLowerInvariant();

            var textures = Path.Combine(domainFolder, "textures");
            if (Directory.Exists(textures))
            {
                // Every PNG under textures/ is a picture of the block type named by its lowercased
                // path without .png, e.g. textures/block/stone/granite.png gives
                // block/stone/granite.
                foreach (string file in Directory.EnumerateFiles(textures, "*.png", SearchOption.AllDirectories)
                    .Order(StringComparer.Ordinal))
                {
                    string relative = Relative(textures, file);
                    string block = relative[..^4];
                    AddPicture(domain, block, layer, file);
                    readPictures++;

                    // A picture ending in _n or _m with a sibling of the same name without the
                    // suffix, e.g. granite_n.png beside granite.png, is taken for a map in the
                    // wrong folder; it has still been recorded as a picture above.
                    string suffix = ModMaterialIndex.MapSuffix(block);
                    if (suffix.Length > 0 && File.Exists(file[..^(suffix.Length + 4)] + ".png"))
                    {
                        problems.Add($"{ModMaterialIndex.Where(origin, file)}: looks like a {Describe(suffix)} beside its texture. Maps go in assets/{domain}/materials/textures/{block}.png: in textures/ the game treats it as a texture of its own, and a block type that names its textures with a wildcard will draw it.");
                    }
                }
            }

            var materials = Path.Combine(domainFolder, "materials");
            if (!Directory.Exists(materials)) continue;

            string mapFolder = Path.Combine(materials, "textures");
            // Walks everything under materials/, the maps folder included, in ordinal order, and
            // sorts each file into a map, a rule file or a problem.
            foreach (string file in Directory.EnumerateFiles(materials, "*", SearchOption.AllDirectories)
                .Order(StringComparer.Ordinal))
            {
                // Appending the separator keeps a sibling folder whose name only starts with
                // "textures" from counting as the maps folder.
                bool inMaps = file.StartsWith(mapFolder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
                if (inMaps
                    && Path.GetExtension(file).Equals(".png", StringComparison.OrdinalIgnoreCase))
                {
                    string relative = Relative(mapFolder, file);
                    string block = relative[..^4];
                    string suffix = ModMaterialIndex.MapSuffix(block);
                    // Strips the suffix from the path for the key, so
                    // materials/textures/block/stone/granite_n.png is stored as
                    // block/stone/granite with _n; with no suffix, ^0 keeps the whole path.
                    maps[ModMaterialIndex.MapKey(domain, block[..^suffix.Length], suffix)] = (layer, file);
                    readMaps++;
                    // A PNG without _n or _m is stored with an empty suffix and stands in for the
                    // picture, so a name that follows another map convention is reported.
                    if (suffix.Length == 0)
                    {
                        string? misnamed = LooksLikeMisnamedMap(block);
                        if (misnamed is not null)
                        {
                            problems.Add($"{ModMaterialIndex.Where(origin, file)}: taken as a base colour for the ray tracer, replacing the texture {domain}:{block}. {misnamed}");
                        }
                    }
                }
                else if (!inMaps && Path.GetExtension(file).Equals(".json", StringComparison.OrdinalIgnoreCase))
                {
                    // The rule file is listed before it is checked, so a file with problems is
                    // still handed on through RuleFiles.
                    string json = File.ReadAllText(file);
                    ruleFiles.Add(new MaterialRuleFile(domain, file, json, layer));
                    readRuleFiles++;

                    CheckRuleFile(origin, file, json);
                }
                else if (!Path.GetFileName(file).StartsWith('.'))
                {
                    problems.Add(inMaps
                        ? ModMaterialIndex.Where(origin, file) + ": not a PNG, so not read. Maps are 8-bit RGBA PNGs."
                        : ModMaterialIndex.Where(origin, file) + ": not read. Rule files are .json directly in materials/ or a folder under it; maps go in materials/textures/.");
                }
            }
        }

        // An origin that shipped nothing readable gets no summary line.
        if (readMaps > 0 || readRuleFiles > 0 || readPictures > 0)
        {
            summaries.Add(new MaterialOriginSummary(origin, layer, readMaps, readRuleFiles, readPictures));
        }
    }

    private void AddPicture(string domain, string path, int layer, string file)
    {
        string key = PictureKey(domain, path);
        // Pictures are appended, never replaced, so PicturesOf returns every layer's picture in
        // scan order with the last one read at the end.
        if (!pictures.TryGetValue(key, out var files)) pictures[key] = files = [];
        files.Add((layer, file));
    }

    // Check only what the renderer actually reads. A key it does not read yet is a note, not an
    // error: the format is meant to grow without every pack reading as mistakes.
    private void CheckRuleFile(MaterialOrigin origin, string file, string json)
    {
        try
        {
            // Comments and trailing commas are accepted; anything else malformed throws
            // JsonException, which is caught below and turned into one problem line carrying the
            // parser's message.
            using var document = JsonDocument.Parse(json, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
            if (document.RootElement.ValueKind != JsonValueKind.Object
                || !document.RootElement.TryGetProperty("materials", out var sets)
                || sets.ValueKind != JsonValueKind.Object)
            {
                problems.Add($"{ModMaterialIndex.Where(origin, file)}: has no \"materials\" object, so sets nothing. See docs/modding-materials.md for the shape.");
                return;
            }

            // Keys are gathered across every set in the file, so each unread or unknown name is
            // reported once per file, sorted, however many sets use it.
            var unread = new HashSet<string>(StringComparer.Ordinal);
            var unknown = new HashSet<string>(StringComparer.Ordinal);
            foreach (var set in sets.EnumerateObject())
            {
                // A selector is a block type path, whole or the end of it: "block/stone/granite",
                // not the texture file and not a domain. A path that looks like a file or that
                // names a domain can never match anything.
                if (set.Name.StartsWith("textures/", StringComparison.OrdinalIgnoreCase)
                    || set.Name.EndsWith(".png", StringComparison.OrdinalIgnoreCase)
                    || set.Name.Contains(':', StringComparison.Ordinal))
                {
                    problems.Add($"{ModMaterialIndex.Where(origin, file)}: \"{set.Name}\" will match nothing. Keys are paths under textures/ without the extension or a domain, like \"block/stone/granite\"; the domain is the folder the file is in.");
                }

                // A set whose value is not an object is not checked for keys.
                if (set.Value.ValueKind == JsonValueKind.Object)
                {
                    foreach (var key in set.Value.EnumerateObject())
                    {
                        if (ModMaterialIndex.UnreadKeys.Contains(key.Name)) unread.Add(key.Name);
                        else if (!ModMaterialIndex.ReadKeys.Contains(key.Name)) unknown.Add(key.Name);
                    }
                }
            }

            if (unread.Count > 0)
            {
                notes.Add($"{ModMaterialIndex.Where(origin, file)}: the renderer does not read {string.Join(", ", unread.Order(StringComparer.Ordinal))} yet; they are kept for when it does. Glass and liquids take their class from the face's render pass.");
            }

            if (unknown.Count > 0)
            {
                problems.Add($"{ModMaterialIndex.Where(origin, file)}: unknown key {string.Join(", ", unknown.Order(StringComparer.Ordinal))}. The keys are {string.Join(", ", ModMaterialIndex.ReadKeys.Concat(ModMaterialIndex.UnreadKeys))}; names are case-sensitive.");
            }
        }
        catch (JsonException exception)
        {
            problems.Add($"{ModMaterialIndex.Where(origin, file)}: {exception.Message}");
        }
    }

    /// <summary>
    /// "_n" or "_m" when a block path ends in one, "" for a texture of its own.
    /// </summary>
    internal static string MapSuffix(string name)
        => name.EndsWith("_n", StringComparison.OrdinalIgnoreCase) ? "_n"
            : name.EndsWith("_m", StringComparison.OrdinalIgnoreCase) ? "_m"
            : "";

    /// <summary>What a file that looks like a map actually is, when it is one: the renderer reads _n and _m.</summary>
    private static string? LooksLikeMisnamedMap(string name)
    {
        // Endings are tried in this order and the first match wins, e.g.
        // block/stone/granite_normal gives the advice to name it block/stone/granite_n.png.
        foreach (var (other, ours) in new[] { ("_normal", "_n"), ("_nrm", "_n"), ("_norm", "_n"),
            ("_s", "_m"), ("_spec", "_m"), ("_specular", "_m"), ("_mer", "_m"), ("_rough", "_m"),
            ("_roughness", "_m"), ("_e", "_m"), ("_emissive", "_m") })
        {
            if (name.EndsWith(other, StringComparison.OrdinalIgnoreCase))
            {
                return "If it is a map, name it " + name[..^other.Length] + ours + ".png: this renderer reads _n (normal) and _m (roughness, metalness, emission, opacity), see docs/modding-materials.md.";
            }
        }

        return null;
    }

    /// <summary>
    /// Only called with a suffix MapSuffix returned, _n or _m, so anything that is not _n is a
    /// surface map.
    /// </summary>
    private static string Describe(string suffix) => suffix == "_n" ? "normal map" : "surface map";

    /// <summary>
    /// The relative path with forward slashes, lowercased, which is the form the game uses for
    /// asset paths and the form every key is built from.
    /// </summary>
    private static string Relative(string folder, string file)
        => Path.GetRelativePath(folder, file).Replace(Path.DirectorySeparatorChar, '/').ToLowerInvariant();

    /// <summary>"Some Pack v1.0.0: assets/somepack/materials/water.json", for the log and the errors.</summary>
    public static string Where(MaterialOrigin origin, string file)
        => string.Create(CultureInfo.InvariantCulture, $"{origin.Name}: {Path.GetRelativePath(Path.GetDirectoryName(origin.AssetsFolder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)) ?? origin.AssetsFolder, file).Replace(Path.DirectorySeparatorChar, '/')}");
}
