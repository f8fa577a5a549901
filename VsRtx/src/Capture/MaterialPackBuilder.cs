/*
 * Turns a project folder into a material pack mod, and can also split a packed texture back into
 * channel images. Build first replaces the output folder and writes modinfo.json. Gather then
 * groups every channel image under a domain:path key. For each key, Build reads the images, fixes
 * the texture size with Size, and copies or builds the albedo, _n and _m maps through NormalMap,
 * SurfaceMap and Expand. It also collects per-texture rules into one JSON object per domain,
 * writes those, copies rules/, and checks the finished pack together with the other packs. One
 * problems list is passed through every step, so a bad file becomes a message and the build goes
 * on; Split reverses the packing with Channel and Says.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace VsRtx.Capture;

/// <summary>
/// Builds a material pack mod the game itself reads from a project folder's textures/ and rules/
/// folders. Textures go under assets/{domain}/textures/. The _n/_m maps and the path-traced albedo go
/// under assets/{domain}/materials/textures/. Rules go under assets/{domain}/materials/. Paths are kept
/// exactly.
/// </summary>
public static class MaterialPackBuilder {
    /// <summary>
    /// Channel names a PNG may end with after alias lookup. The ready "_n" and "_m" maps are not
    /// here: Gather recognises them by their suffix instead.
    /// </summary>
    private static readonly string[] ChannelNames = ["albedo", "tracedalbedo", "normal", "normalgl",
        "normaldx", "height", "roughness", "smoothness", "metallic", "emissive", "translucency"];
    /// <summary>
    /// NormalMap uses the first of these that is present, in this order. Gather reports a texture
    /// that has more than one.
    /// </summary>
    private static readonly string[] NormalChannels = ["normal", "normalgl", "normaldx"];
    /// <summary>
    /// Gather lowercases a channel before looking it up here, so "stone.Gloss.png" becomes "gloss"
    /// and then "smoothness". A name not found here is kept as it is.
    /// </summary>
    private static readonly Dictionary<string, string> Aliases = new(StringComparer.OrdinalIgnoreCase) {
        ["basecolor"] = "albedo", ["basecolour"] = "albedo", ["diffuse"] = "albedo", ["color"] = "albedo",
        ["colour"] = "albedo", ["nrm"] = "normal", ["norm"] = "normal", ["displacement"] = "height",
        ["disp"] = "height", ["bump"] = "height", ["rough"] = "roughness", ["gloss"] = "smoothness",
        ["glossiness"] = "smoothness", ["metal"] = "metallic", ["metalness"] = "metallic",
        ["emission"] = "emissive", ["glow"] = "emissive", ["subsurface"] = "translucency",
        ["transmission"] = "translucency",
    };

    /// <summary>The roughness byte a surface map gets where neither roughness nor smoothness is given.</summary>
    public const byte DefaultRoughness = 217;

    /// <summary>The contract version the generated material rule files declare.</summary>
    public const string Contract = "1.12";

    /// <summary>
    /// Returns counts and problems instead of throwing for bad inputs. Only an unsafe output folder
    /// or an IO failure outside the guarded reads escapes as an exception. with lists other packs'
    /// origins, which are used for sizes and for the final check.
    /// </summary>
    public static MaterialPackReport Build(MaterialPackProject project, string output, IMaterialTextures game,
            IReadOnlyList<MaterialOrigin>? with = null) {
        ArgumentNullException.ThrowIfNull(project);
        var problems = new List<string>();

        // The whole output folder is deleted recursively. That is allowed only when it is empty or
        // already holds a modinfo.json, which is taken as a previous build.
        if (Directory.Exists(output)) {
            if (!File.Exists(Path.Combine(output, "modinfo.json"))
                && Directory.EnumerateFileSystemEntries(output).Any())
                throw new IOException($"{output} is not empty and holds no modinfo.json; not deleting it. "
                    + "Build into an empty folder.");
            Directory.Delete(output, true);
        }
        Directory.CreateDirectory(output);
        // modinfo.json is written before any texture is looked at, so it exists even when every
        // texture fails.
        WriteModInfo(project, Path.Combine(output, "modinfo.json"));
        string icon = Path.Combine(project.Folder, "modicon.png");
        if (File.Exists(icon)) File.Copy(icon, Path.Combine(output, "modicon.png"));

        // sources is keyed by lowercased domain:path, and each entry holds the channel files for
        // that texture.
        var sources = Gather(project, problems);
        // This index covers only the other packs. The new pack is added to the scan at the end,
        // once its files exist.
        var mods = ModMaterialIndex.Scan(with ?? []);
        var rulesByDomain = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
        int normalMaps = 0, surfaceMaps = 0, traced = 0;

        // Every texture this project declares; its maps are built only once its size is known.
        foreach (var source in sources.Values.OrderBy(s => s.Domain + ":" + s.Path, StringComparer.Ordinal)) {
            string texturesFolder = Path.Combine(output, "assets", source.Domain, "textures");
            string mapsFolder = Path.Combine(output, "assets", source.Domain, "materials", "textures");
            // Keyed by channel name, including "_n" and "_m", so a ready map is also decoded and
            // its size is checked.
            var images = new Dictionary<string, RgbaImage>();
            bool readable = true;
            foreach (var (channel, file) in source.Files)
                try { images[channel] = PngReader.Read(file); }
                catch (Exception exception) when (exception is InvalidDataException or IOException or NotSupportedException) {
                    problems.Add($"{Relative(project, file)}: cannot be read: {exception.Message}");
                    readable = false;
                }
            // One unreadable image skips the whole texture, so it is never half-published.
            if (!readable) continue;

            (int Width, int Height)? size = Size(project, source, images, mods, game, problems);
            // A null size already has its problem recorded by Size, so the texture is skipped
            // silently here.
            if (size is not (var width, var height)) continue;

            // The albedo is copied byte for byte, not re-encoded, to
            // assets/{domain}/textures/<path>.png. The traced albedo goes to the same relative
            // path under materials/textures instead.
            if (source.Files.TryGetValue("albedo", out string? albedo)) File.Copy(albedo, Target(texturesFolder, source.Path), true);
            if (source.Files.TryGetValue("tracedalbedo", out string? tracedAlbedo)) {
                File.Copy(tracedAlbedo, Target(mapsFolder, source.Path), true); traced++;
            }
            // A ready _n map wins over normal and height images. Gather has already reported when
            // both exist.
            if (source.Files.TryGetValue("_n", out string? readyNormal)) {
                File.Copy(readyNormal, Target(mapsFolder, source.Path, "_n"), true); normalMaps++;
            }
            else {
                // Returns null when the texture has neither a normal nor a height channel, and
                // then no _n file is written.
                RgbaImage? normal = NormalMap(project, source, images, width, height, problems);
                if (normal != null) { PngWriter.Write(normal, Target(mapsFolder, source.Path, "_n"), PngWriter.Channels.Rgba); normalMaps++; }
            }
            if (source.Files.TryGetValue("_m", out string? readyMaps)) {
                File.Copy(readyMaps, Target(mapsFolder, source.Path, "_m"), true); surfaceMaps++;
            }
            else {
                // Null when no surface channel is present, so a texture with only an albedo gets
                // no _m map.
                RgbaImage? surface = SurfaceMap(images, width, height);
                if (surface != null) { PngWriter.Write(surface, Target(mapsFolder, source.Path, "_m"), PngWriter.Channels.Rgba); surfaceMaps++; }
            }

            // A per-texture rules file goes into its domain's materials object, keyed by the texture path.
            if (source.Material is { } materialFile) {
                try {
                    string text = File.ReadAllText(materialFile);
                    // Comments and trailing commas are accepted. Anything that parses to an array,
                    // a scalar or null falls to the problem branch below.
                    if (JsonNode.Parse(text, default, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip,
                            AllowTrailingCommas = true }) is JsonObject parsed) {
                        if (!rulesByDomain.TryGetValue(source.Domain, out var ofDomain))
                            rulesByDomain[source.Domain] = ofDomain = new JsonObject();
                        // Each domain:path key is unique in sources, so one texture never
                        // overwrites another's rules here.
                        ofDomain[source.Path] = parsed;
                    } else problems.Add($"{Relative(project, materialFile)}: must be an object of scalars, like {{ \"emissiveNits\": 300 }}.");
                }
                catch (JsonException exception) { problems.Add($"{Relative(project, materialFile)}: {exception.Message}"); }
            }
        }

        // Counts both the generated per-domain files and the rule files copied from rules/.
        int ruleFiles = 0;
        foreach (var (domain, ofDomain) in rulesByDomain.OrderBy(m => m.Key, StringComparer.Ordinal)) {
            // Shape of the generated file: { "contract": "1.12", "materials": { "<path>": { ... }
            // } }.
            var ruleDocument = new JsonObject { ["contract"] = Contract, ["materials"] = ofDomain };
            // One generated file per domain, named after the mod id. A file of the same name under
            // rules/{domain}/ is copied later with overwrite and replaces it.
            string destination = Path.Combine(output, "assets", domain, "materials",
                project.ModId + "-textures.json");
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.WriteAllText(destination, ruleDocument.ToJsonString(new JsonSerializerOptions { WriteIndented = true }) + "\n");
            ruleFiles++;
        }

        // The project's own rule files under rules/{domain}/, copied as they are.
        if (Directory.Exists(project.RulesFolder))
            foreach (string file in Directory.EnumerateFiles(project.RulesFolder, "*", SearchOption.AllDirectories)
                         .Order(StringComparer.Ordinal)) {
                // The first path segment is the domain and the rest is the path under materials/.
                // A single segment means the file sits directly in rules/.
                string[] parts = Path.GetRelativePath(project.RulesFolder, file).Split(Path.DirectorySeparatorChar);
                if (parts.Length < 2 || !file.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) {
                    problems.Add(
                        $"{Relative(project, file)}: not used. Rule files are rules/<domain>/<name>.json, for example rules/game/metals.json.");
                    continue;
                }
                // Only the domain is lowercased. For example, rules/Game/sub/Metals.json becomes
                // assets/game/materials/sub/Metals.json.
                string destination = Path.Combine(output, "assets", parts[0].ToLowerInvariant(),
                    "materials", Path.Combine(parts[1..]));
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                File.Copy(file, destination, true);
                ruleFiles++;
            }

        // Builds the origin list for the final scan: the caller's packs first, then this pack's
        // fresh assets folder last.
        var indexed = with ?? [];
        var all = new MaterialOrigin[1 + indexed.Count];
        int i = 0;
        foreach (var origin in indexed) all[i++] = origin;
        all[i] = new MaterialOrigin(project.ModId, Path.Combine(output, "assets"));
        var finalIndex = ModMaterialIndex.Scan(all);
        // The checks run over the pack as written, so they see the copied rules and the generated
        // files alike.
        problems.AddRange(ModMaterialCheck.Check(finalIndex, game, finalIndex.Origins.Count));

        // The first count is every texture key gathered, including those skipped for unreadable or
        // mismatched images.
        return new MaterialPackReport(sources.Count, normalMaps, surfaceMaps, traced, ruleFiles, problems, finalIndex.Notes);
    }

    /// <summary>
    /// Dissolves a packed mod texture's maps back into the project's textures/ folder as channel images.
    /// <c>_n.png</c> is the normal with its height in the alpha (a height other than 128 anywhere is
    /// written out), <c>_m.png</c> is roughness/metallic/emissive/translucency (a channel that says
    /// nothing is left out, and the alpha holds 255 minus the translucency), and &lt;path&gt;.png next to
    /// them is the path-traced albedo. Names are kept exactly. Returns the files it wrote.
    /// </summary>
    public static IReadOnlyList<string> Split(string assets, string domain, string path, string project) {
        // Looks in materials/textures first and then in textures. The first folder holding an _n
        // or _m map is used for all three lookups below, and if neither folder has one this
        // throws.
        string folder = new[] { Path.Combine(assets, domain, "materials", "textures"),
                Path.Combine(assets, domain, "textures") }
            .FirstOrDefault(f => File.Exists(Path.Combine(f, Native(path) + "_n.png"))
                                 || File.Exists(Path.Combine(f, Native(path) + "_m.png")))
            ?? throw new FileNotFoundException($"No _n or _m map for {domain}:{path} under {assets}.");
        // Outputs are named <stem>.<channel>.png under textures/{domain}/, the same layout Gather
        // reads, so a split texture can be built again.
        string stem = Path.Combine(project, "textures", domain, Native(path));
        Directory.CreateDirectory(Path.GetDirectoryName(stem)!);
        var written = new List<string>();
        // Writes one channel image and records its path for the returned list.
        void Emit(RgbaImage image, string channel, PngWriter.Channels channels) {
            string file = stem + "." + channel + ".png"; PngWriter.Write(image, file, channels); written.Add(file);
        }

        string normalMap = Path.Combine(folder, Native(path) + "_n.png");
        if (File.Exists(normalMap)) {
            var all = PngReader.Read(normalMap);
            // Written as RGB, which drops the alpha; the height in that alpha is handled next.
            Emit(all, "normal", PngWriter.Channels.Rgb);
            var height = Channel(all, 3);
            // 128 is the flat height NormalMap stores when no height image exists, so a height
            // file is written only if some texel differs from it.
            if (Says(height, 128)) Emit(height, "height", PngWriter.Channels.Grey);
        }
        string surfaceMap = Path.Combine(folder, Native(path) + "_m.png");
        if (File.Exists(surfaceMap)) {
            var all = PngReader.Read(surfaceMap);
            // Roughness is always written. Metallic and emissive are written only if some texel is
            // not 0, the value SurfaceMap stores when the channel is absent.
            Emit(Channel(all, 0), "roughness", PngWriter.Channels.Grey);
            var metallic = Channel(all, 1);
            if (Says(metallic, 0)) Emit(metallic, "metallic", PngWriter.Channels.Grey);
            var emissive = Channel(all, 2);
            if (Says(emissive, 0)) Emit(emissive, "emissive", PngWriter.Channels.Grey);
            // The alpha is 255 minus the translucency, so an alpha of 255 everywhere is not worth a file
            var translucency = Channel(all, 3);
            // Undoes SurfaceMap's 255 minus translucency in place on the grey copy. For example,
            // an alpha of 55 becomes a translucency of 200.
            if (Says(translucency, 255)) {
                for (int i = 0; i < translucency.Pixels.Length; i += 4)
                    translucency.Pixels[i] = translucency.Pixels[i + 1] = translucency.Pixels[i + 2]
                        = (byte)(255 - translucency.Pixels[i]);
                Emit(translucency, "translucency", PngWriter.Channels.Grey);
            }
        }
        // The traced albedo is the plain <path>.png in the chosen folder. It is copied, not
        // re-encoded.
        string tracedAlbedo = Path.Combine(folder, Native(path) + ".png");
        if (File.Exists(tracedAlbedo)) { File.Copy(tracedAlbedo, stem + ".tracedalbedo.png", true); written.Add(stem + ".tracedalbedo.png"); }
        return written;
    }

    /// <summary>
    /// Turns a height map into a tangent-space normal map: each component is the central slope between
    /// its two neighbours (edges clamped, or wrapped when the texture tiles), the slope is capped at
    /// the square root of 3, then the vector is normalised; the height stays in the alpha byte.
    /// </summary>
    public static RgbaImage NormalsFromHeight(RgbaImage height, float scale, bool wrap) {
        // Reads height from the red byte only. The result has the same size as the input, 4 bytes
        // per texel.
        ArgumentNullException.ThrowIfNull(height);
        int w = height.Width, h = height.Height;
        // (wrap means the texture tiles, so its edges meet)
        float At(int x, int y) {
            // With wrap, the double modulo also handles negatives: x = -1 on a 16-wide texture
            // gives (-1 % 16 + 16) % 16 = 15. Without wrap, the edge texel is repeated.
            x = wrap ? (x % w + w) % w : Math.Clamp(x, 0, w - 1);
            y = wrap ? (y % h + h) % h : Math.Clamp(y, 0, h - 1);
            // Maps the byte to -2·scale..+2·scale around a midpoint of 127.5. At scale 1, byte 0
            // gives -2 and byte 255 gives 2.
            return (height.Pixels[(y * w + x) * 4] / 255f - 0.5f) * 4 * scale;
        }

        var pixels = new byte[w * h * 4];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++) {
                // Central differences over two texels. x is negated so that height rising to the
                // right tilts the normal left; y is not negated.
                float nx = -(At(x + 1, y) - At(x - 1, y)) / 2, ny = (At(x, y + 1) - At(x, y - 1)) / 2;
                float slope = MathF.Sqrt(nx * nx + ny * ny);
                // Capping the slope at √3 keeps z at least 1/2 after normalising. For example,
                // heights 0 and 255 on either side at scale 1 give nx = -2; that is capped to
                // -1.732, the length becomes 2, and the pixel is (18, 128, 192).
                if (slope > MathF.Sqrt(3)) { nx *= MathF.Sqrt(3) / slope; ny *= MathF.Sqrt(3) / slope; }
                float length = MathF.Sqrt(nx * nx + ny * ny + 1);
                int i = (y * w + x) * 4;
                pixels[i] = Encode(nx / length); pixels[i + 1] = Encode(ny / length);
                // The source height byte is stored as the alpha. Split reads it back from the
                // alpha as the height channel.
                pixels[i + 2] = Encode(1f / length); pixels[i + 3] = height.Pixels[i];
            }
        return new RgbaImage(w, h, pixels);
    }

    /// <summary>
    /// One tangent-space component as a byte of the _n map: 128 for zero, kept within 1 to 255.
    /// </summary>
    private static byte Encode(float component) => (byte)Math.Clamp((int)MathF.Round(component * 127 + 128), 1, 255);

    /// <summary>Every channel image and per-texture rules file under the textures folder, keyed by
    /// domain:path; hidden files, thumbs.db and notes are skipped, and collisions are problems.</summary>
    private static Dictionary<string, Source> Gather(MaterialPackProject project, List<string> problems) {
        // Ordinal keys. Domain and path are lowercased before use, so keys that differ only in
        // case end up as one entry.
        var sources = new Dictionary<string, Source>(StringComparer.Ordinal);
        if (!Directory.Exists(project.TexturesFolder)) {
            problems.Add("There is no textures folder. Channel images go in "
                + "textures/<domain>/<path>.<channel>.png, for example "
                + "textures/game/block/soil/fertmedium.roughness.png.");
            return sources;
        }
        // Files are visited in ordinal order. When two files fight over one channel, the later one
        // in that order is named in the problem and the first one is kept.
        foreach (string file in Directory.EnumerateFiles(project.TexturesFolder, "*", SearchOption.AllDirectories)
                     .Order(StringComparer.Ordinal)) {
            string relative = Path.GetRelativePath(project.TexturesFolder, file)
                .Replace(Path.DirectorySeparatorChar, '/');
            var at = relative.IndexOf('/', StringComparison.Ordinal);
            string fileName = Path.GetFileName(file);
            // These skips come before the folder check, so a README.md or hidden file at the top
            // of textures/ is ignored without a problem.
            if (fileName.StartsWith('.') || fileName.Equals("thumbs.db", StringComparison.OrdinalIgnoreCase)
                || fileName.EndsWith(".md", StringComparison.OrdinalIgnoreCase)) continue;
            // at is -1 for a file directly in textures/, which has no domain folder.
            if (at <= 0) {
                problems.Add($"textures/{relative}: put it in a folder named for its domain, for example "
                    + "textures/game/ for vanilla's textures."); continue;
            }
            string domain = relative[..at], inDomain = relative[(at + 1)..];
            // Keeps the folder inside the domain with its trailing slash, for example
            // "block/soil/", so directory + path forms the full texture path.
            string directory = inDomain.Contains('/', StringComparison.Ordinal)
                ? inDomain[..(inDomain.LastIndexOf('/') + 1)] : "";

            string channel, path;
            // For example, fertmedium.material.json in textures/game/block/soil/ becomes the rules
            // file for game:block/soil/fertmedium.
            if (fileName.EndsWith(".material.json", StringComparison.OrdinalIgnoreCase)) {
                channel = "material"; path = fileName[..^".material.json".Length];
            }
            else if (fileName.EndsWith(".png", StringComparison.OrdinalIgnoreCase)) {
                string stem = fileName[..^4];
                // A non-empty result is used as the channel, and its last two characters are cut
                // from the stem to get the texture path.
                var ready = ModMaterialIndex.MapSuffix(stem);     // _n / _m: ready baked maps to copy in
                int dot = stem.LastIndexOf('.');
                // The last dot splits the stem, and it is checked before the ready suffix. So
                // "fertmedium.Rough.png" becomes channel "rough", which the alias turns into
                // "roughness".
                if (dot > 0) { channel = stem[(dot + 1)..].ToLowerInvariant(); path = stem[..dot];
                    channel = Aliases.GetValueOrDefault(channel, channel);
                    if (!ChannelNames.Contains(channel, StringComparer.Ordinal)) {
                        problems.Add($"textures/{relative}: \".{stem[(dot + 1)..]}\" is not a channel this tool knows. "
                            + $"The channels are {string.Join(", ", ChannelNames)}."
                        ); continue;
                    }
                }
                else if (ready.Length > 0) { channel = ready; path = stem[..^2]; }
                else {
                    problems.Add($"textures/{relative}: say which channel it is: {stem}.albedo.png replaces the texture "
                        + $"for everyone, {stem}.tracedalbedo.png only in the path tracer, and "
                        + $"{stem}.normal.png, .height.png, .roughness.png and the rest are its maps."
                    ); continue;
                }
            }
            else {
                problems.Add($"textures/{relative}: not used. Channel images are PNGs; "
                           + "per-texture rules are <name>.material.json.");
                continue;
            }

            // Lowercasing means "Soil.albedo.png" and "soil.albedo.png" in one folder make the
            // same key, and the second is reported as a duplicate.
            string source = (directory + path).ToLowerInvariant();
            string key = domain.ToLowerInvariant() + ":" + source;
            if (!sources.TryGetValue(key, out var found)) sources[key] = found = new Source(domain.ToLowerInvariant(), source);
            // A rules file is not a channel, so it is stored apart and never takes part in the
            // duplicate-channel check.
            if (channel == "material") { found.Material = file; continue; }
            if (!found.Files.TryAdd(channel, file))
                problems.Add($"textures/{relative}: {key} has two {channel} images; keep one.");
        }
        // These checks only report problems; every file stays in place. Build then uses the first
        // normal in NormalChannels order, roughness over smoothness, and ready maps over channel
        // images.
        foreach (var found in sources.Values) {
            var normals = found.Files.Keys.Where(key => key is "normal" or "normalgl" or "normaldx").ToArray();
            if (normals.Length > 1)
                problems.Add($"{found.Domain}:{found.Path}: has {string.Join(" and ", normals)} images; keep one.");
            if (found.Files.ContainsKey("roughness") && found.Files.ContainsKey("smoothness"))
                problems.Add($"{found.Domain}:{found.Path}: has both roughness and smoothness; smoothness is roughness upside down, so keep one.");
            if (found.Files.ContainsKey("_n") && (normals.Length != 0 || found.Files.ContainsKey("height")))
                problems.Add($"{found.Domain}:{found.Path}: has a ready _n map and normal or height images; the _n map is used as it is.");
            if (found.Files.ContainsKey("_m") && found.Files.Keys.Any(key => key is "roughness" or "smoothness" or "metallic" or "emissive" or "translucency"))
                problems.Add($"{found.Domain}:{found.Path}: has a ready _m map and channel images for it; the _m map is used as it is.");
        }
        return sources;
    }

    /// <summary>
    /// The size of the published texture: the project's own albedo first, then another pack's texture or
    /// the game's own, else the first channel image that is not 1x1. Null, with a problem, when a channel
    /// does not match that size or no size is known.
    /// </summary>
    private static (int Width, int Height)? Size(MaterialPackProject project, Source source,
            Dictionary<string, RgbaImage> images, ModMaterialIndex mods, IMaterialTextures game,
            List<string> problems) {
        (int Width, int Height)? size = null;
        // Names where the size came from, for the mismatch message below.
        string wherePixels = "";
        // The project's albedo is tried before the traced albedo. Either one fixes the size even
        // if the other differs, and that difference is then caught below.
        foreach (string key in new[] { "albedo", "tracedalbedo" })
            if (size == null && images.TryGetValue(key, out var art)) {
                size = (art.Width, art.Height); wherePixels = $"its {key} image";
            }
        // a pack's texture (the last one) or the game's own gives the size the channels must match
        if (size == null)
            try {
                // The last of the other packs' pictures for this path gives the size. If there is
                // none, the game's own texture is tried; game may be null here.
                if (mods.PicturesOf(source.Domain, source.Path) is { } shipped) {
                    var shippedImage = PngReader.Read(shipped[^1].File);
                    size = (shippedImage.Width, shippedImage.Height); wherePixels = $"{mods.NameOf(shipped[^1].Layer)}'s texture";
                }
                else if (game?.Game(source.Domain, source.Path) is { } gameImage) {
                    size = (gameImage.Width, gameImage.Height); wherePixels = "the game's texture";
                }
            }
            catch (Exception exception) when (exception is InvalidDataException or IOException or NotSupportedException) { }
        // A 1x1 surface or normal channel means one value everywhere and is skipped here. A 1x1
        // albedo, traced albedo or ready map still has to match. Example: with a 32x32 albedo, a
        // 1x1 roughness passes but a 16x16 metallic stops the texture.
        foreach (var (name, image) in images.OrderBy(i => i.Key, StringComparer.Ordinal)) {
            bool stillOne = image.Width == 1 && image.Height == 1 && name is not ("albedo" or "tracedalbedo" or "_n" or "_m");
            if (stillOne) continue;

            // With no albedo or outside texture, the first non-1x1 channel in name order sets the
            // size, so "emissive" is used before "height".
            if (size == null) { size = (image.Width, image.Height); wherePixels = $"its {name} image"; }
            else if (size.Value != (image.Width, image.Height)) {
                problems.Add(string.Create(CultureInfo.InvariantCulture,
                    $"{Relative(project, source.Files[name])}: is {image.Width}x{image.Height}, but "
                    + $"{source.Domain}:{source.Path} is {size.Value.Width}x{size.Value.Height} ({wherePixels}). "
                    + $"Every channel must be the texture's size, texel for texel (or 1x1 for one value "
                    + $"everywhere); its maps are not built."));
                return null;
            }
        }
        // Reached only when every channel was skipped as 1x1 and nothing outside gave a size.
        if (size == null) problems.Add($"{source.Domain}:{source.Path}: its size is unknown: every channel is "
                                       + "1x1 and the game's texture was not found. Give the game's assets folder (--game), "
                                       + "or one full-size channel.");
        return size;
    }

    private static RgbaImage? NormalMap(MaterialPackProject project, Source source, Dictionary<string, RgbaImage> images,
            int width, int height, List<string> problems) {
        // The height is optional. When a normal image is present, the height only fills the alpha.
        images.TryGetValue("height", out var heightImage);
        string? found = NormalChannels.FirstOrDefault(images.ContainsKey);
        // Build then writes no _n map.
        if (found == null && heightImage == null) return null;                  // no normal or height channel
        var heights = heightImage == null ? null : Expand(heightImage, width, height);
        RgbaImage normal;
        if (found != null) {
            normal = Expand(images[found], width, height);
            // normaldx is always treated as Y-down, normalgl never, and plain "normal" follows the
            // project's setting.
            bool yDown = found == "normaldx" || (found == "normal" && project.NormalYDown);
            for (int i = 0; i < normal.Pixels.Length; i += 4) {
                // Mirrors green around 128: 128 stays 128, 200 becomes 56, 255 becomes 1, and 0
                // becomes 255 (256 capped).
                if (yDown) normal.Pixels[i + 1] = (byte)Math.Min(255, 256 - normal.Pixels[i + 1]);
                // With no height image, every texel gets 128, the flat height that Split later
                // leaves out.
                normal.Pixels[i + 3] = heights != null ? heights.Pixels[i] : (byte)128;
            }
            // Averages the blue byte of every texel. Below 160 only a problem is added, and the
            // map is still written.
            if (normal.Pixels.Where((_, i) => i % 4 == 2).Average(v => v) < 160)
                problems.Add($"{Relative(project, source.Files[found])}: does not look like a normal map "
                    + "(its blue is low). If it is a height map, name it .height.png and the normals are "
                    + "derived from it.");
        }
        else {
            // heights is not null here, because the check above returned when both normal and
            // height were missing.
            normal = NormalsFromHeight(heights!, project.HeightScale, project.HeightWraps);
        }
        return normal;
    }

    /// <summary>
    /// Packs roughness into red, metallic into green, emissive into blue and inverted translucency
    /// into alpha, which is the layout Split takes apart.
    /// </summary>
    private static RgbaImage? SurfaceMap(Dictionary<string, RgbaImage> images, int width, int height) {
        var roughness = images.TryGetValue("roughness", out var r) ? Expand(r, width, height) : null;
        var smoothness = images.TryGetValue("smoothness", out var s) ? Expand(s, width, height) : null;
        var metallic = images.TryGetValue("metallic", out var m) ? Expand(m, width, height) : null;
        var emissive = images.TryGetValue("emissive", out var e) ? Expand(e, width, height) : null;
        var translucency = images.TryGetValue("translucency", out var t) ? Expand(t, width, height) : null;
        if (roughness == null && smoothness == null && metallic == null && emissive == null && translucency == null)
            return null;
        var map = new RgbaImage(width, height, new byte[width * height * 4]);
        for (int i = 0; i < map.Pixels.Length; i += 4) {
            // Roughness wins. Otherwise smoothness is inverted, so 200 becomes 55. With neither,
            // DefaultRoughness (217) is used.
            map.Pixels[i] = roughness != null ? roughness.Pixels[i] : smoothness == null ? DefaultRoughness : (byte)(255 - smoothness.Pixels[i]);
            map.Pixels[i + 1] = metallic != null ? metallic.Pixels[i] : (byte)0;
            // Takes the brightest of red, green and blue, so a coloured glow counts: (255, 40, 0)
            // gives 255.
            map.Pixels[i + 2] = emissive == null ? (byte)0 : Math.Max(emissive.Pixels[i], Math.Max(emissive.Pixels[i + 1], emissive.Pixels[i + 2]));
            // With no translucency image, the alpha is 255, which Split reads as no translucency.
            map.Pixels[i + 3] = translucency == null ? (byte)255 : (byte)(255 - translucency.Pixels[i]);
        }
        return map;
    }

    /// <summary>
    /// Returns a fresh copy either way, so NormalMap can change the pixels without touching the
    /// image decoded for other channels.
    /// </summary>
    private static RgbaImage Expand(RgbaImage image, int width, int height) {
        if (image.Width == width && image.Height == height) return new RgbaImage(width, height, (byte[])image.Pixels.Clone());
        var pixels = new byte[width * height * 4];
        // Size has already rejected any image that is neither 1x1 nor the texture's size. So this
        // case repeats a 1x1 image's only texel over every texel.
        for (int i = 0; i < pixels.Length; i += 4) image.Pixels.AsSpan(0, 4).CopyTo(pixels.AsSpan(i));
        return new RgbaImage(width, height, pixels);
    }

    /// <summary>One channel of an image as an opaque grey image.</summary>
    private static RgbaImage Channel(RgbaImage image, int channel) {
        // Assumes 4 bytes per texel, as every RgbaImage here is built.
        var pixels = new byte[image.Pixels.Length];
        for (int i = 0; i < pixels.Length; i += 4) {
            pixels[i] = pixels[i + 1] = pixels[i + 2] = image.Pixels[i + channel];
            pixels[i + 3] = 255;
        }
        return new RgbaImage(image.Width, image.Height, pixels);
    }

    /// <summary>
    /// True as soon as one red byte differs from the value meaning the channel is absent. An empty
    /// image returns false.
    /// </summary>
    private static bool Says(RgbaImage grey, byte nothing) {
        for (int i = 0; i < grey.Pixels.Length; i += 4) if (grey.Pixels[i] != nothing) return true;
        return false;
    }

    /// <summary>modinfo.json: a "theme" type, plus the project's own keys other than the tool's.</summary>
    private static void WriteModInfo(MaterialPackProject project, string file) {
        // A project key named "type" would replace "theme" unless it is one of the tool keys.
        var manifest = new JsonObject { ["type"] = "theme" };
        foreach (var (key, value) in project.Json)
            if (!MaterialPackProject.ToolKeys.Contains(key)) manifest[key] = value?.DeepClone();
        File.WriteAllText(file, manifest.ToJsonString(new JsonSerializerOptions { WriteIndented = true }) + "\n",
            new System.Text.UTF8Encoding(false)); // no BOM
    }

    /// <summary>
    /// Creates the parent folders as a side effect. For example, suffix "_n" on
    /// block/soil/fertmedium gives .../block/soil/fertmedium_n.png.
    /// </summary>
    private static string Target(string folder, string path, string suffix = "") {
        string file = Path.Combine(folder, Native(path) + suffix + ".png");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        return file;
    }

    /// <summary>
    /// Texture paths are kept with '/' throughout and converted only when they become file paths.
    /// </summary>
    private static string Native(string path) => path.Replace('/', Path.DirectorySeparatorChar);
    private static string Relative(MaterialPackProject project, string file)
        => Path.GetRelativePath(project.Folder, file).Replace(Path.DirectorySeparatorChar, '/');

    /// <summary>Every texture this project declares: its albedo and shader channels, and optionally a
    /// per-texture rules file sibling as &lt;path&gt;.material.json.</summary>
    private sealed class Source(string domain, string path) {
        public string Domain { get; } = domain;
        public string Path { get; } = path;
        /// <summary>
        /// Channel name to file path, including the ready "_n" and "_m" maps. There is at most one
        /// file per channel, because Gather rejects the second.
        /// </summary>
        public Dictionary<string, string> Files { get; } = new(StringComparer.Ordinal);
        /// <summary>
        /// The .material.json file for this texture, or null when the texture has none.
        /// </summary>
        public string? Material { get; set; }
    }
}
