/*
 * Finds material rule files and texture pictures in chosen root folders and the game's extracted
 * assets, and checks a mod's maps against them. Open sorts the roots: folders with a modinfo.json
 * become a mod index layered over a FolderMaterialTextures built from the rest. The folder source
 * resolves a name to a PNG path, taking the last root that has it, or to the game's own folder.
 * ModMaterialCheck takes a scanned mod index, reads each normal or surface map and its base
 * picture, and returns readable problem messages. It checks map size, normal direction, the metal
 * mask and emissive use against the parsed rules.
 */
using System.Globalization;
using System.Text.Json;

namespace VsRtx.Capture;

/// <summary>One material rule file as it is found, with its domain kept beside it (the folder's name,
/// owned by its mod).</summary>
public sealed record MaterialRuleFile(string Domain, string Name, string Json, int Layer = 0);

/// <summary>Turns the names a material refers to into pixels, packed first and the game second
/// (a mod's own art wins, and the mod's mere presence must not change vanilla art).</summary>
public interface IMaterialTextures
{
    /// <summary>The material rule files found in the roots, each in its own domain's folder.</summary>
    IReadOnlyList<MaterialRuleFile> RuleFiles { get; }

    /// <summary>What could not be read (a root with no assets folder; two roots claiming one id).</summary>
    IReadOnlyList<string> Problems { get; }

    /// <summary>The packed picture for <paramref name="path"/>, or null when there is none.</summary>
    RgbaImage? Pack(string domain, string path, string suffix);

    /// <summary>The value of the game's atlas texture, or null when there is none.</summary>
    RgbaImage? Game(string domain, string path);

    /// <summary>Where a not-found name was looked for, for the message that explains it.</summary>
    string Describe(string domain, string path, string suffix);

    /// <summary>The layer the picture for <paramref name="path"/> comes from; 0 unless an
    /// implementation has layers of its own.</summary>
    int PictureLayer(string domain, string path) => 0;
}

/// <summary>Reads every file from the roots the caller chose, later roots winning (the one pack
/// overrides), and falls back to the game's own extracted assets.</summary>
public sealed class FolderMaterialTextures : IMaterialTextures
{
    /// <summary>
    /// Searched in the order given; PackFile takes the last root that has the file.
    /// </summary>
    private readonly IReadOnlyList<string> packRoots;
    /// <summary>
    /// Null means no game fallback: Game then always returns null.
    /// </summary>
    private readonly string? gameAssets;
    private readonly List<MaterialRuleFile> ruleFiles = [];
    private readonly List<string> problems = [];

    /// <summary>
    /// Reads every rule file eagerly here, so later changes on disk are not seen. A root without an
    /// assets folder is recorded as a problem and skipped, not thrown.
    /// </summary>
    public FolderMaterialTextures(IReadOnlyList<string> packRoots, string? gameAssets)
    {
        ArgumentNullException.ThrowIfNull(packRoots);
        this.packRoots = packRoots;
        this.gameAssets = gameAssets;

        // Every *.json under each domain's materials folder in each root, in ordinal order.
        foreach (var root in packRoots)
        {
            var assets = Path.Combine(root, "assets");
            if (!Directory.Exists(assets))
            {
                problems.Add($"{root}: no assets folder");
                continue;
            }

            foreach (var domain in Directory.GetDirectories(assets))
            {
                var materials = Path.Combine(domain, "materials");
                if (!Directory.Exists(materials)) continue;

                // Ordinal sorting gives the same file order on every file system. The full file
                // path is stored as the Name, and the domain is the folder's own name.
                foreach (var file in Directory.GetFiles(materials, "*.json").Order(StringComparer.Ordinal))
                    ruleFiles.Add(new MaterialRuleFile(Path.GetFileName(domain), file, File.ReadAllText(file)));
            }
        }

    }

    /// <summary>
    /// Both lists are exposed as the live lists and are filled only by the constructor.
    /// </summary>
    public IReadOnlyList<MaterialRuleFile> RuleFiles => ruleFiles;
    public IReadOnlyList<string> Problems => problems;

    // A game folder of its own, besides the expansions the rules' own domains name.
    public static string[] GameFolders(string domain) =>
        domain == "game" ? ["game", "survival", "creative"] : [domain, "game"];

    /// <summary>A mod is recognised by its modinfo.json at its root; a plain folder of art is a
    /// dependency. (The mod's art takes precedence, the dependency's fills the gaps.)</summary>
    public static bool IsMod(string root) =>
        File.Exists(Path.Combine(root, "modinfo.json"));

    /// <summary>Opens a texture directory: one (a modpack or a unpack that repeats the game's folders,
    /// as the music directory is opened the same way) or a chain with the game's assets loose at the
    /// bottom. A mod (modinfo.json at its root) adds one layer above the game:
    /// the picture its own rules name by position, falling back within the layer to the picture the
    /// game's rules name there.</summary>
    public static IMaterialTextures Open(IReadOnlyList<string> roots, string? gameAssets,
        Action<string>? problem = null)
    {
        ArgumentNullException.ThrowIfNull(roots);
        // A mod is recognised by its modinfo.json at a root; everything without one is the dependency
        // chain, then a mod layer above it.
        var plain = new List<string>();
        // Roots without modinfo.json keep their given order, so later ones still override earlier
        // ones in the plain layer.
        plain.AddRange(roots.Where(root => !IsMod(root)));
        var textures = new FolderMaterialTextures(plain, gameAssets);
        // Each mod becomes an origin named by its folder. The trailing separator is trimmed first,
        // so "mods/foo/" gives "foo" rather than an empty name.
        var mods = roots.Where(IsMod)
            .Select(root => new MaterialOrigin(
                Path.GetFileName(Path.TrimEndingDirectorySeparator(root)),
                Path.Combine(root, "assets"), null)).ToList();
        // With no mod roots the plain folder source is returned unwrapped.
        if (mods.Count == 0) return textures;
        var index = ModMaterialIndex.Scan(mods);
        // Only the mod index's problems reach the callback; the plain layer's own problems stay in
        // its Problems list.
        foreach (var line in index.Problems) problem?.Invoke(line);
        return new LayeredMaterialTextures(textures, index, problem);
    }

    public RgbaImage? Pack(string domain, string path, string suffix)
    {
        // A missing file gives null, while an unreadable one leaves the PngReader exception to the
        // caller.
        var file = PackFile(domain, path, suffix);
        return file == null ? null : PngReader.Read(file);
    }

    public RgbaImage? Game(string domain, string path)
    {
        // For domain "game" and path "block/lava", this tries
        // gameAssets/game/textures/block/lava.png, then the survival and creative folders in turn,
        // and takes the first that exists.
        if (gameAssets == null) return null;

        // A domain that is not the game's may keep its textures in the game's own folder (the game's
        // lava lives in game/textures); the expansion's own folder is tried first.
        var file = GameFolders(domain).Select(folder =>
                Path.Combine(gameAssets, folder, "textures", path.Replace('/', Path.DirectorySeparatorChar) + ".png"))
            .FirstOrDefault(File.Exists);

        return file == null ? null : PngReader.Read(file);
    }

    /// <summary>
    /// Gives the winning file's path when one exists, otherwise a name such as "game:block/lava_n".
    /// </summary>
    public string Describe(string domain, string path, string suffix) =>
        PackFile(domain, path, suffix) ?? $"{domain}:{path}{suffix}";

    private string? PackFile(string domain, string path, string suffix)
    {
        // For domain "game", path "block/lava" and suffix "_n", the file sought is
        // assets/game/textures/block/lava_n.png under each pack root.
        var relative = Path.Combine("assets", domain, "textures",
            path.Replace('/', Path.DirectorySeparatorChar) + suffix + ".png");

        // Later roots win, and a root that does not provide the picture is skipped.
        return packRoots.Select(root => Path.Combine(root, relative)).LastOrDefault(File.Exists);
    }
}

/// <summary>The registration check a modder runs before loading: every map is the size of the texture
/// it maps, normals actually tilt the surface, surface maps use only 0 and 255 for their metallic
/// channel, and no authored surface map is orphaned - a rule gives it no emissive, so it glows only
/// where a face's glow level drowns the channel.</summary>
public static class ModMaterialCheck
{
    /// <summary>The fraction of a map's texels that may fail a check before it is reported.</summary>
    private const double Share = 0.02;

    /// <summary>
    /// Starts from the index's own problems, then adds one message per failed check. A null game
    /// source skips the vanilla comparison, and onlyLayer limits the check to one layer.
    /// </summary>
    public static IReadOnlyList<string> Check(ModMaterialIndex index, IMaterialTextures? game,
        int? onlyLayer = null)
    {
        ArgumentNullException.ThrowIfNull(index);
        var problems = index.Problems.ToList();
        var rules = Rules(index);

        // Each map in file order, only those of the asked-for layer when one is given.
        foreach (var (domain, path, suffix, file, layer)
                 in index.Maps.OrderBy(m => m.File, StringComparer.Ordinal))
        {
            // Layers are numbered from 1, which is why the origin below is looked up at layer - 1.
            if (onlyLayer is { } wanted && layer != wanted) continue;
            var where = ModMaterialIndex.Where(index.Origins[layer - 1], file);

            RgbaImage map;
            // Only read and format failures are caught; anything else propagates. An unreadable
            // map is reported and skipped, so none of its later checks run.
            try { map = PngReader.Read(file); }
            catch (Exception caught) when (caught is InvalidDataException or IOException or NotSupportedException)
            { problems.Add($"{where}: cannot be read: {caught.Message}"); continue; }

            // The mod's own picture at that path wins; without one, the game's own art decides.
            RgbaImage? picture = null;
            try
            {
                var pictures = index.PicturesOf(domain, path);
                // The last picture in the mod's list is used for comparison; only when the mod has
                // none is the game's own picture asked for.
                picture = pictures != null ? PngReader.Read(pictures[^1].File)
                    : game?.Game(domain, path);
            }
            catch (Exception caught) when (caught is InvalidDataException or IOException or NotSupportedException)
            { problems.Add($"{where}: its texture {domain}:{path} cannot be read to compare: {caught.Message}"); }
            // A texture that exists but cannot be read leaves picture null with PicturesOf
            // non-null, so it gets neither this message nor the size check, though the content
            // checks below still run.
            if (picture == null && index.PicturesOf(domain, path) == null)
                problems.Add(game == null && domain == "game"
                    ? $"{where}: for the vanilla texture {domain}:{path}; give --game-assets to check it against the game's picture."
                    : $"{where}: a {Kind(suffix)} for {domain}:{path}, but there is no texture there (assets/{domain}/textures/{path}.png), so it is never used. Check the path and the domain folder.");
            else if (picture is not null && (picture.Width != map.Width || picture.Height != map.Height))
                problems.Add(string.Create(CultureInfo.InvariantCulture,
                    $"{where}: is {map.Width}x{map.Height}, but its texture {domain}:{path} is {picture.Width}x{picture.Height}. A map must be the texture's size, texel for texel."));

            // Base colour maps, with suffix "", get only the size check.
            if (suffix == "_n")
                CheckNormals(where, map, problems);
            else if (suffix == "_m")
                CheckSurface(where, domain, path, map, rules, problems);
        }

        return problems;
    }

    /// <summary>
    /// Assumes four bytes per texel. Each channel maps 0..255 onto about -1..1 via (v - 128) / 127,
    /// so 128 is 0 and 255 is 1.
    /// </summary>
    private static void CheckNormals(string @where, RgbaImage map, List<string> problems)
    {
        var texels = map.Width * map.Height;
        var tilted = 0;
        long blue = 0;

        for (var i = 0; i < map.Pixels.Length; i += 4)
        {
            var x = Math.Clamp((map.Pixels[i] - 128) / 127f, -1f, 1f);
            var y = Math.Clamp((map.Pixels[i + 1] - 128) / 127f, -1f, 1f);
            var z = Math.Clamp((map.Pixels[i + 2] - 128) / 127f, -1f, 1f);

            var length = MathF.Sqrt(x * x + y * y + z * z);
            // z / length is the cosine of the angle off the face, and cos 60 degrees is 0.5. For
            // example, (255, 128, 128) gives x = 1 and z = 0, so it counts as tilted.
            if (length > 0 && z / length < 0.5f) tilted++; // more than 60 degrees off the face
            blue += map.Pixels[i + 2];
        }

        // A tangent-space normal map is everywhere blue-dominant: flat is (128,128,255) and real
        // ripples keep it near 240. A height map or a colour picture in the _n slot is not relief
        // but an arbitrary tangent field.
        if (blue < 180L * texels)
        {
            // An empty map has texels 0; Max avoids a division by zero, and neither test can fire
            // because both sums are 0.
            problems.Add($"{where}: does not look like a tangent-space normal map: blue averages {blue / Math.Max(1, texels)}, where a normal map's is near 255 (flat is 128, 128, 255). Is it a height map or a colour picture?");
            return;
        }

        // Share 0.02 on a 64x64 map (4096 texels) allows 81 tilted texels; 82 or more is reported.
        if (tilted > Share * texels)
            problems.Add(string.Create(CultureInfo.InvariantCulture,
                $"{where}: {tilted} of {texels} texels tilt more than 60 degrees; the renderer flattens them to 60. Keep relief subtle."));
    }

    /// <summary>
    /// Reads green as the metal mask and blue as the emissive mask, four bytes per texel.
    /// </summary>
    private static void CheckSurface(string @where, string domain, string path, RgbaImage map,
        List<(System.Text.RegularExpressions.Regex Match, string Domain, JsonElement Material)> rules, List<string> problems)
    {
        var texels = map.Width * map.Height;
        var partial = 0;
        var lit = 0;

        for (var i = 0; i < map.Pixels.Length; i += 4)
        {
            var metal = map.Pixels[i + 1];

            // Values up to 8 or from 247 count as 0 or 255, to allow for compression noise; only
            // the middle range is partial.
            if (metal is > 8 and < 247) partial++;
            if (map.Pixels[i + 2] > 0) lit++;
        }

        // the material authoring check - the metal mask is effectively
        // binary (0 or 255) within a compression tolerance, so an anti-aliased or grey value in the
        // metallic channel is flagged rather than retuned.
        if (partial > Share * texels)
            problems.Add(string.Create(CultureInfo.InvariantCulture,
                $"{where}: {partial} of {texels} texels are part metal (green between 0 and 255). A texel is metal or it is not: use 0 or 255."));

        // A map whose material gives no emissive dies in its own glow levels: the fragment folds the
        // channel up to full at the top, so it reads at every key and at night only.
        var glows = rules.Any(r => string.Equals(r.Domain, domain, StringComparison.OrdinalIgnoreCase)
            && r.Match.IsMatch(path)
            && r.Material.TryGetProperty("emissiveNits", out var value)
            && value.ValueKind == JsonValueKind.Number
            && value.TryGetSingle(out var nits) && nits > 0);

        // An explicit emissiveNits of 0 does not count as glowing, so a masked map under such a
        // rule is still reported.
        if (lit > 0 && !glows)
            problems.Add(string.Create(CultureInfo.InvariantCulture,
                $"{where}: {lit} texels have an emissive mask (blue), but no rule gives {domain}:{path} an emissiveNits, so they glow only where a face has a glowLevel. Add a rule to say how bright."));
    }

    /// <summary>
    /// Re-parsed on every Check call from the index's rule files.
    /// </summary>
    private static List<(System.Text.RegularExpressions.Regex Match, string Domain, JsonElement Material)> Rules(
        ModMaterialIndex index)
    {
        var rules = new List<(System.Text.RegularExpressions.Regex Match, string Domain, JsonElement Material)>();

        foreach (var file in index.RuleFiles)
        {
            try
            {
                // Comments and trailing commas are accepted. A file without a "materials" object
                // adds no rules, and malformed JSON is skipped silently here.
                using var document = JsonDocument.Parse(file.Json, new JsonDocumentOptions
                {
                    CommentHandling = JsonCommentHandling.Skip,
                    AllowTrailingCommas = true,
                });

                if (document.RootElement.ValueKind != JsonValueKind.Object
                    || !document.RootElement.TryGetProperty("materials", out var materials)
                    || materials.ValueKind != JsonValueKind.Object) continue;

                foreach (var rule in materials.EnumerateObject())
                {
                    // Regex.Escape turns "*" into "\*", so "**" becomes ".*" and a lone "*"
                    // becomes "[^/]*". For example, "block/ore-*" gives "^block/ore-[^/]*$", which
                    // matches "block/ore-gold" but not "block/ore/gold".
                    var expression = "^"
                        + System.Text.RegularExpressions.Regex.Escape(rule.Name)
                            .Replace("\\*\\*", ".*", StringComparison.Ordinal)
                            .Replace("\\*", "[^/]*", StringComparison.Ordinal) + "$";
                    // Matching ignores case. Clone detaches each rule element from the document,
                    // which is disposed when the using block ends.
                    rules.Add((new System.Text.RegularExpressions.Regex(
                        expression, System.Text.RegularExpressions.RegexOptions.IgnoreCase
                        | System.Text.RegularExpressions.RegexOptions.CultureInvariant), file.Domain, rule.Value.Clone()));
                }
            }
            catch (JsonException)
            {
                // Reported at load.
            }
        }

        return rules;
    }

    /// <summary>
    /// Any suffix other than "" and "_n" is named a surface map in messages.
    /// </summary>
    private static string Kind(string suffix) => suffix switch
    {
        "" => "base colour",
        "_n" => "normal map",
        _ => "surface map",
    };
}
