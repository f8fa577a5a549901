/*
 * Bakes per-pixel material data for a texture atlas: each page gets a normal page, a surface page
 * and a 16-bit material-id page, plus a material list and optional base-colour patches. Bake first
 * fills every page with defaults and loads the glob rules from the JSON rule files, sorted by
 * specificity. It then gives each usable atlas entry an id, in entry order, and records the
 * entry's pixel rectangle as a job. A Baking instance runs the jobs, writing ids, pack normal and
 * surface maps, rule scalars and composite results into the shared pages, and holds its counters
 * until Finish adds them to the report. Light-kind regions are painted last, under new ids.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Compression;
using System.Numerics;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace VsRtx.Capture;

/// <summary>
/// Turns the normal/surface/base packs into per-pixel maps and a sidecar.
/// </summary>
/// <remarks>
/// Failure never blocks a load. A missing pack, an unreadable image, or bad JSON becomes a problem line and the
/// entry keeps fallback values.
/// </remarks>
public static class MaterialBaker
{
    /// <summary>
    /// Roughness bytes for the red channel of the surface pages. FallbackRoughness goes into every
    /// cell at the start. FallbackMetalRoughness goes into cells of entries whose path has a
    /// "metal" segment, where the green (metalness) byte is also set to 255. Pack surface maps and
    /// rule scalars overwrite both.
    /// </summary>
    private const byte FallbackRoughness = 217;
    private const byte FallbackMetalRoughness = 140;

    /// <summary>A rule's index of refraction is used only inside this band.</summary>
    public const float MinIor = 1f;

    /// <summary>The upper bound on a material's index of refraction.</summary>
    public const float MaxIor = 3f;

    /// <summary>The highest flicker frequency a rule may set.</summary>
    public const float MaxFlickerHz = 30f;

    /// <summary>
    /// Pattern is the anchored regex built from a glob key, and Specificity is the count of non-'*'
    /// characters in that key. Scalars is a cloned value, so it stays valid after its document is
    /// disposed. Domain and Layer come from the source file and limit which entries and picture
    /// layers the rule may touch.
    /// </summary>
    private sealed record Rule(Regex Pattern, int Specificity, JsonElement Scalars, string Domain, int Layer);

    /// <summary>
    /// The size and identity of one atlas entry, with the material id it gets on its page.
    /// </summary>
    private sealed record Job(CaptureAtlasEntry Entry, SidecarMaterial Material, ushort Id, string Domain, string Path,
        bool Composite, bool Metal, int X0, int Y0, int W, int H);

    /// <summary>
    /// Bakes the maps from pack folders and a Vintage Story game assets folder.
    /// </summary>
    public static (MaterialSidecar Sidecar, MaterialBakeReport Report) Bake(
        SceneCapture capture, IReadOnlyList<string> packRoots, string? gameAssets)
    {
        // Only packRoots is checked here; the overload below checks capture. When gameAssets is
        // null the default install folder is tried, but atlas checking is switched on only when
        // the caller named a folder explicitly.
        ArgumentNullException.ThrowIfNull(packRoots);
        // Problems for assets that are missing or unreadable are found on the worker threads so that the folder is not
        // walked twice. They are added after the run has finished, in the order they were found.
        var packProblems = new ConcurrentQueue<string>();
        // The callback only enqueues. Nothing reads the queue until the inner Bake has returned.
        IMaterialTextures textures = FolderMaterialTextures.Open(packRoots, gameAssets ?? DefaultGameAssets(),
            packProblems.Enqueue);
        (MaterialSidecar sidecar, MaterialBakeReport report) = Bake(capture, textures, gameAssets is not null);
        // These lines are added after every problem the bake itself reported, so pack-folder
        // problems always come last in the report.
        foreach (string problem in packProblems)
        {
            report.Problems.Add(problem);
        }
        return (sidecar, report);
    }

    /// <summary>
    /// Bakes the maps from whatever <paramref name="textures"/> returns.
    /// </summary>
    /// <param name="checkAtlas">When set, every game file that is found is compared with the atlas as well.</param>
    public static (MaterialSidecar Sidecar, MaterialBakeReport Report) Bake(
        SceneCapture capture, IMaterialTextures textures, bool checkAtlas = false)
    {
        ArgumentNullException.ThrowIfNull(capture);
        ArgumentNullException.ThrowIfNull(textures);
        // The first page's size becomes the size that every page, every map and the sidecar header
        // must share. A capture without pages has nothing to size against, so it is rejected.
        if (capture.AtlasPages.Count == 0)
        {
            throw new InvalidDataException("The capture has no atlas pages.");
        }
        int width = capture.AtlasPages[0].Width;
        int height = capture.AtlasPages[0].Height;

        var sidecar = new MaterialSidecar { Contract = "1.1", PageWidth = width, PageHeight = height };
        var report = new MaterialBakeReport();
        foreach (CaptureAtlasPage page in capture.AtlasPages)
        {
            if (page.Width != width || page.Height != height)
            {
                throw new InvalidDataException("Atlas pages must all be the same size.");
            }
            // Each page gets 4 bytes per cell for normals and surfaces and one ushort per cell for
            // ids, all indexed as y * width + x. Example: a 1024x1024 page costs 4 MiB for each
            // byte map and 2 MiB for the id map.
            sidecar.NormalPages.Add(new byte[width * height * 4]);
            sidecar.SurfacePages.Add(new byte[width * height * 4]);
            sidecar.IdPages.Add(new ushort[width * height]);
        }
        // Every page starts out with flat normals, the fallback roughness and an id of zero, filled row by row.
        Parallel.For(0, capture.AtlasPages.Count * height, row =>
        {
            // One flat row index covers all pages: row / height picks the page and row % height
            // picks the row within it. Example: with height 512, row 700 is row 188 of page 1,
            // starting at byte 188 * width * 4. No two rows overlap, so the threads need no
            // locking.
            byte[] normal = sidecar.NormalPages[row / height];
            byte[] surface = sidecar.SurfacePages[row / height];
            int start = row % height * width * 4;
            for (int i = start; i < start + width * 4; i += 4)
            {
                normal[i] = 128;
                normal[i + 1] = 128;
                normal[i + 2] = 255;
                normal[i + 3] = 128;
                // Only the red (roughness) and alpha bytes of a surface cell are set here. Green
                // and blue stay zero, so a cell is non-metal unless something later writes channel
                // 1.
                surface[i] = FallbackRoughness;
                surface[i + 3] = 255;
            }
        });
        // Pack problems that appeared while the run was scanning the folder.
        report.Problems.AddRange(textures.Problems);

        // The rules must be loaded before any job runs, because every job, including each
        // composite part, is matched against the full ordered list.
        var rules = LoadMaterialFiles(textures, report);
        // Id zero means no material.
        sidecar.Materials.Add(new SidecarMaterial { Location = "(none)" });
        // Ids are assigned here, in the order the entries came in; the pages are written afterwards. The id pages are
        // shared between entries and this order decides which entry wins a pixel where two entries touch or overlap.
        var jobs = new List<Job>();
        // An entry gets no id and no job when its atlas number names no page, or when 65535
        // materials already exist. The cap counts the "(none)" material at id 0 and keeps every id
        // within a ushort.
        foreach (CaptureAtlasEntry entry in capture.AtlasEntries)
        {
            if (entry.AtlasNumber < 0 || entry.AtlasNumber >= capture.AtlasPages.Count || sidecar.Materials.Count >= 65535)
            {
                continue;
            }
            // Entries counts every entry that names a valid page, including those whose rectangle
            // is dropped just below.
            report.Entries++;
            // Normalised atlas coordinates become pixel rectangles by rounding. Example: X1 0.25
            // and X2 0.375 on a 1024-wide page give x0 = 256 and w = 128. A rectangle that rounds
            // to nothing or leaves the page is dropped, so later fills and blits stay inside the
            // page.
            int x0 = (int)MathF.Round(entry.X1 * width);
            int y0 = (int)MathF.Round(entry.Y1 * height);
            int w = (int)MathF.Round((entry.X2 - entry.X1) * width);
            int h = (int)MathF.Round((entry.Y2 - entry.Y1) * height);
            if (w <= 0 || h <= 0 || x0 < 0 || y0 < 0 || x0 + w > width || y0 + h > height)
            {
                continue;
            }

            (string domain, string path, bool composite) = SplitLocation(entry.Location);
            // Plain increments are enough here because this loop runs on one thread.
            report.CompositeNames += composite ? 1 : 0;
            // A path is metal only when one of its '/'-separated segments equals "metal" exactly,
            // with matching case. Neither "metals/x" nor "Metal/x" counts.
            bool metal = path.Split('/').Contains("metal", StringComparer.Ordinal);
            report.MetalByPath += metal ? 1 : 0;

            // The material starts with the capture's per-SubId blended-layer flag and shine class
            // (Other when the SubId has none) and a light kind taken from the domain and path.
            // Baking later adds rule scalars and authored flags to this same object, which the job
            // also holds.
            var material = new SidecarMaterial
            {
                Location = entry.Location,
                BlendedLayer = capture.BlendedLayerSubIds.Contains(entry.SubId),
                ShineClass = capture.ShineClassBySubId.GetValueOrDefault(entry.SubId, ShineClass.Other),
                LightKind = LightKinds.Of(domain, path),
            };
            // The id is the material's index in the list, so Materials[id] always describes the
            // cells filled with that id.
            var id = (ushort)sidecar.Materials.Count;
            sidecar.Materials.Add(material);
            jobs.Add(new Job(entry, material, id, domain, path, composite, metal, x0, y0, w, h));
        }

        var baking = new Baking(capture, textures, sidecar, report, rules, width, checkAtlas);
        // Patches are stored by job index. Even when jobs run in parallel, the base patches
        // therefore reach the sidecar in entry order, and null results are dropped afterwards.
        var patches = new SidecarBasePatch?[jobs.Count];
        if (checkAtlas)
        {
            // The comparisons need the jobs taken in order, not whichever thread got there first.
            for (int i = 0; i < jobs.Count; i++)
            {
                patches[i] = baking.Run(jobs[i]);
            }
        }
        else
        {
            // Baking's non-Interlocked sums and agreement counters are updated only on the
            // checkAtlas path, which never takes this branch.
            Parallel.For(0, jobs.Count, i => patches[i] = baking.Run(jobs[i]));
        }
        foreach (SidecarBasePatch? patch in patches)
        {
            if (patch is not null)
            {
                sidecar.BasePatches.Add(patch);
            }
        }
        // Regions are painted after every job has run, so their ids overwrite job cells and their
        // materials copy each job's material after the rules were applied. Finish comes last, once
        // all counters have stopped changing.
        AddLightKindRegions(sidecar, jobs, width);
        baking.Finish();

        return (sidecar, report);
    }

    /// <summary>
    /// Repaints the regions of each baked material that read a differently lit texture under
    /// their new material.
    /// </summary>
    private static void AddLightKindRegions(MaterialSidecar sidecar, List<Job> jobs, int width)
    {
        // For each region that LightKinds gives for a job's domain and path, this appends a copy
        // of the job's material that differs only in LightKind, with a new id placed after all the
        // job ids.
        foreach (Job job in jobs)
        {
            foreach (LightKindRegion region in LightKinds.Regions(job.Domain, job.Path))
            {
                // This is the same 65535 cap as the entry loop. Reaching it stops all remaining
                // regions of all jobs, and their cells keep the job's own id.
                if (sidecar.Materials.Count >= 65535)
                {
                    return;
                }
                var material = job.Material.Copy();
                material.LightKind = region.Kind;
                var id = (ushort)sidecar.Materials.Count;
                sidecar.Materials.Add(material);
                (int x, int y, int w, int h) = LightKinds.InEntry(region, job.X0, job.Y0, job.W, job.H);
                // InEntry places the region in page pixels inside the job's rectangle. Each of its
                // rows is then filled with the new id, indexed as (y + r) * width + x like
                // everywhere else on the id page.
                ushort[] idPage = sidecar.IdPages[job.Entry.AtlasNumber];
                for (int r = 0; r < h; r++)
                {
                    Array.Fill(idPage, id, (y + r) * width + x, w);
                }
            }
        }
    }

    /// <summary>The game's assets folder if the tool is running from a normal install.</summary>
    public static string? DefaultGameAssets()
    {
        // BaseDirectory is the tool's output folder; the game ships its assets in an assets directory beside it.
        string candidate = Path.Combine(AppContext.BaseDirectory, "assets");
        // The folder counts only if it contains survival/textures, so a bare or unrelated assets
        // folder gives null.
        return Directory.Exists(Path.Combine(candidate, "survival", "textures")) ? candidate : null;
    }

    /// <summary>"game" if the location has no domain, which is how the engine stores those.</summary>
    private static (string Domain, string Path, bool Composite) SplitLocation(string location)
    {
        // Examples: "game:block/stone" and "block/stone" both give domain "game" and path
        // "block/stone". ":block/stone", with the colon first, also gets "game" and drops the
        // colon. Only the first colon splits, so any later colons stay in the path.
        int colon = location.IndexOf(':', StringComparison.Ordinal);
        string domain = colon > 0 ? location[..colon] : "game";
        string rest = colon >= 0 ? location[(colon + 1)..] : location;
        // Any of these markers after the domain makes the entry composite. Composite entries go
        // through CompositeName.Parse and CompositeBaker instead of single-image pack lookups.
        bool composite = rest.Contains("++", StringComparison.Ordinal)
            || rest.Contains('@', StringComparison.Ordinal)
            || rest.Contains('~', StringComparison.Ordinal)
            || rest.Contains(CompositeName.AlphaSeparator, StringComparison.Ordinal);
        return (domain, rest, composite);
    }

    /// <summary>
    /// Copies the image row by row into the page at (x0, y0), 4 bytes per cell, replacing every
    /// byte including alpha. Callers pass only images whose size matches the job rectangle, which
    /// the entry loop has already kept inside the page.
    /// </summary>
    private static void Blit(byte[] page, int pageWidth, int x0, int y0, RgbaImage image)
    {
        for (int row = 0; row < image.Height; row++)
        {
            image.Pixels.AsSpan(row * image.Width * 4, image.Width * 4).CopyTo(
                page.AsSpan(((y0 + row) * pageWidth + x0) * 4));
        }
    }

    /// <summary>Total absolute error and sample count over the cells of the image that are opaque.</summary>
    private static (double Sum, long Count) Difference(byte[] page, int pageWidth, int x0, int y0, RgbaImage image)
    {
        double sum = 0;
        long count = 0;
        for (int row = 0; row < image.Height; row++)
        {
            for (int col = 0; col < image.Width; col++)
            {
                int o = ((y0 + row) * pageWidth + x0 + col) * 4;
                int r = (row * image.Width + col) * 4;
                // Cells with alpha below 128 in the compared image are skipped, so transparent
                // margins do not count as errors.
                if (image.Pixels[r + 3] < 128)
                {
                    continue;
                }
                // Each opaque cell adds the absolute differences of its three colour channels and
                // counts 3 samples, so Sum / Count is the mean error per channel in 0-255 steps.
                // Example: one cell off by 10, 0 and 5 gives 15 / 3 = 5.
                sum += Math.Abs(page[o] - image.Pixels[r])
                     + Math.Abs(page[o + 1] - image.Pixels[r + 1])
                     + Math.Abs(page[o + 2] - image.Pixels[r + 2]);
                count += 3;
            }
        }
        return (sum, count);
    }

    /// <summary>
    /// Every rule the game's material files give us, broadest first, each tagged with the layer and the domain of the
    /// file it came from so that it is applied only to the entries it can name.
    /// </summary>
    private static List<Rule> LoadMaterialFiles(IMaterialTextures textures, MaterialBakeReport report)
    {
        // The rules are sorted by specificity with OrderBy, which is stable, so rules of equal
        // specificity keep their file order and a later file's rule is applied after an earlier
        // one's.
        var rules = new List<Rule>();

        // Files are read in the order RuleFiles gives them. A file that fails to parse adds one
        // problem line and contributes no rules, while a file with no materials property is
        // skipped without a report.
        foreach (MaterialRuleFile source in textures.RuleFiles)
        {
            try
            {
                using JsonDocument document = JsonDocument.Parse(source.Json, new JsonDocumentOptions
                {
                    CommentHandling = JsonCommentHandling.Skip,
                    AllowTrailingCommas = true,
                });
                if (!document.RootElement.TryGetProperty("materials", out JsonElement materials))
                {
                    continue;
                }
                foreach (JsonProperty property in materials.EnumerateObject())
                {
                    // The file's glob language: '*' matches within one segment, "**" matches across segments. Anchored on
                    // both ends, escaped elsewhere.
                    string regex = "^" + Regex.Escape(property.Name).Replace(@"\*\*", ".*", StringComparison.Ordinal)
                        .Replace(@"\*", "[^/]*", StringComparison.Ordinal) + "$";
                    int specificity = property.Name.Count(c => c != '*');
                    // Clone detaches the value from the document, which is disposed when this
                    // file's try block ends.
                    rules.Add(new Rule(new Regex(regex, RegexOptions.CultureInvariant), specificity,
                        property.Value.Clone(), source.Domain, source.Layer));
                }
            }
            catch (Exception e) when (e is JsonException or InvalidOperationException)
            {
                // Only bad JSON or an unexpected value kind is caught, so the rules already added
                // from earlier files are kept.
                report.Problems.Add($"{source.Name}: {e.Message}");
            }
        }

        // Broader rules first so that the more specific ones, which come later, can be applied after them in a single pass.
        return rules.OrderBy(rule => rule.Specificity).ToList();
    }

    /// <summary>
    /// Applies every matching rule, broadest first, to the material and returns the roughness and metalness
    /// the last matching rule asked for.
    /// </summary>
    /// <remarks>
    /// Roughness and metalness never touch <c>material</c> directly. They travel back to the caller, which writes
    /// them only where no pack had a surface map.
    /// </remarks>
    private static (float? Roughness, float? Metalness) ApplyScalars(SidecarMaterial material, string domain, string path,
        int pictureLayer, List<Rule> rules, Action<string> problem)
    {
        float? roughness = null;
        float? metalness = null;
        // Every match is applied in full, broadest first, so for each property the last matching
        // rule that sets it wins. A rule applies only when its domain equals the entry's (ignoring
        // case), its layer is at least the picture's layer, and its pattern matches the whole
        // path.
        foreach ((Regex pattern, _, JsonElement scalars, string ruleDomain, int layer) in rules)
        {
            if (!string.Equals(ruleDomain, domain, StringComparison.OrdinalIgnoreCase) || layer < pictureLayer
                || !pattern.IsMatch(path))
            {
                continue;
            }
            // Roughness and metalness are clamped to 0..1 and only remembered, and a later match
            // replaces an earlier value. Example: roughness 1.4 becomes 1, which is later written
            // as byte 255.
            if (scalars.TryGetProperty("roughness", out JsonElement r) && r.ValueKind == JsonValueKind.Number && r.TryGetSingle(out float roughnessValue))
            {
                roughness = Math.Clamp(roughnessValue, 0f, 1f);
            }
            if (scalars.TryGetProperty("metalness", out JsonElement m) && m.ValueKind == JsonValueKind.Number && m.TryGetSingle(out float metalnessValue))
            {
                metalness = Math.Clamp(metalnessValue, 0f, 1f);
            }
            // Nits are copied without a range check. Any value above zero later makes the caller
            // count the material as an emitter.
            if (scalars.TryGetProperty("emissiveNits", out JsonElement e) && e.ValueKind == JsonValueKind.Number && e.TryGetSingle(out float nits))
            {
                material.EmissiveNits = nits;
            }
            // Checked against the optics' band: a value outside it is reported and the default is kept.
            if (scalars.TryGetProperty("ior", out JsonElement ior) && ior.ValueKind == JsonValueKind.Number && ior.TryGetSingle(out float iorValue))
            {
                if (iorValue is >= MinIor and <= MaxIor)
                {
                    material.Ior = iorValue;
                }
                else
                {
                    problem(string.Create(CultureInfo.InvariantCulture,
                        $"{domain}:{path}: ior {iorValue} is outside {MinIor} to {MaxIor}; the default is used"));
                }
            }
            // All optional and independent of the others: a rule naming only an absorption changes
            // none of the rest of these properties.
            if (scalars.TryGetProperty("solid", out JsonElement solid)
                && solid.ValueKind is JsonValueKind.True or JsonValueKind.False)
            {
                material.Solid = solid.ValueKind == JsonValueKind.True;
            }
            if (scalars.TryGetProperty("diffuseTransmission", out JsonElement diffuse))
            {
                // A value that is not a number from 0 to 1 leaves BodyTransmission unchanged and
                // adds a problem line for every matching rule that carries it.
                if (diffuse.ValueKind == JsonValueKind.Number && diffuse.TryGetSingle(out float diffuseValue)
                    && diffuseValue is >= 0f and <= 1f)
                {
                    material.BodyTransmission = diffuseValue;
                }
                else
                {
                    problem($"{domain}:{path}: diffuseTransmission wants a number from 0 to 1; it is not used");
                }
            }
            if (scalars.TryGetProperty("absorption", out JsonElement absorption))
            {
                // The color array, its three components in 0..1 and a positive distance must all
                // be valid together; otherwise none of the four absorption fields change.
                if (absorption.ValueKind == JsonValueKind.Object
                    && absorption.TryGetProperty("color", out JsonElement rgb)
                    && rgb.ValueKind == JsonValueKind.Array && rgb.GetArrayLength() == 3
                    && rgb.EnumerateArray().All(c => c.ValueKind == JsonValueKind.Number
                        && c.TryGetSingle(out float value) && value is >= 0f and <= 1f)
                    && absorption.TryGetProperty("distance", out JsonElement distanceJson)
                    && distanceJson.ValueKind == JsonValueKind.Number && distanceJson.TryGetSingle(out float distance)
                    && distance > 0f)
                {
                    material.AbsorptionR = rgb[0].GetSingle();
                    material.AbsorptionG = rgb[1].GetSingle();
                    material.AbsorptionB = rgb[2].GetSingle();
                    material.AbsorptionDistance = distance;
                }
                else
                {
                    problem($"{domain}:{path}: absorption wants {{ \"color\": [r, g, b], each 0 to 1, "
                        + "\"distance\": metres above 0 }; it is not used");
                }
            }
            if (scalars.TryGetProperty("emissiveFlicker", out JsonElement flicker)
                && flicker.ValueKind == JsonValueKind.Object
                && flicker.TryGetProperty("amplitude", out JsonElement amplitudeJson)
                && amplitudeJson.ValueKind == JsonValueKind.Number && amplitudeJson.TryGetSingle(out float amplitude)
                && flicker.TryGetProperty("hz", out JsonElement hzJson) && hzJson.ValueKind == JsonValueKind.Number && hzJson.TryGetSingle(out float hz))
            {
                // Flicker applies only when both amplitude and hz are numbers. Example: hz 45 is
                // clamped to MaxFlickerHz, 30.
                material.FlickerAmplitude = Math.Clamp(amplitude, 0f, 1f);
                material.FlickerHz = Math.Clamp(hz, 0f, MaxFlickerHz);
            }
            if (scalars.TryGetProperty("emissiveKelvin", out JsonElement kelvin) && kelvin.ValueKind == JsonValueKind.Number && kelvin.TryGetDouble(out double temperature))
            {
                // When the same rule also has emissiveColor, that colour is applied after this one
                // and replaces it.
                try
                {
                    (material.EmissiveR, material.EmissiveG, material.EmissiveB) = Blackbody.ToRec2020(temperature);
                }
                // A temperature the reference rejects: report it and keep the hint this material already has.
                catch (ArgumentOutOfRangeException ex)
                {
                    problem($"{domain}:{path}: {ex.Message}");
                }
            }
            if (scalars.TryGetProperty("emissiveColor", out JsonElement emissive)
                && emissive.ValueKind == JsonValueKind.Array && emissive.GetArrayLength() == 3)
            {
                if (!emissive.EnumerateArray().All(c => c.ValueKind == JsonValueKind.Number && c.TryGetSingle(out _)))
                {
                    problem($"{domain}:{path}: emissiveColor wants three numbers; it is not used");
                    continue;
                }
                float r0 = emissive[0].GetSingle();
                float g0 = emissive[1].GetSingle();
                float b0 = emissive[2].GetSingle();
                // The colour is divided by its weighted luminance, so the stored colour has
                // luminance 1 under these weights. Example: [1, 0, 0] has luminance 0.2627 and
                // becomes about [3.81, 0, 0], while [1, 1, 1] sums to exactly 1 and stays as
                // given. A luminance of zero leaves the previous colour in place.
                float luminance = 0.2627f * r0 + 0.6780f * g0 + 0.0593f * b0;
                if (luminance > 0f)
                {
                    material.EmissiveR = r0 / luminance;
                    material.EmissiveG = g0 / luminance;
                    material.EmissiveB = b0 / luminance;
                }
            }
        }
        return (roughness, metalness);
    }

    /// <summary>Bakes the jobs of one run into the sidecar's pages and gathers their counts for the report.</summary>
    private sealed class Baking(SceneCapture capture, IMaterialTextures textures, MaterialSidecar sidecar,
        MaterialBakeReport report, List<Rule> rules, int width, bool checkAtlas)
    {
        /// <summary>
        /// The per-entry check stops once differenceCount reaches this many channel samples, and
        /// the composite check stops after this many composites. Both limits are tested before a
        /// comparison, so the last comparison can pass them.
        /// </summary>
        private const long AgreementSampleCeiling = 4_000_000;
        private const int CompositeAgreementSampleCeiling = 600;

        /// <summary>
        /// Adds what every run counted to the report, in one place.
        /// </summary>
        public void Finish()
        {
            // Counts are added rather than assigned, so a report that already holds counts keeps
            // them.
            report.WithNormalMap += withNormalMap;
            report.WithSurfaceMap += withSurfaceMap;
            report.WithBaseOverride += withBaseOverride;
            report.Emitters += emitters;
            report.CompositesAuthored += compositesAuthored;
            report.CompositesRecoloured += compositesRecoloured;
            report.OverlaysWithoutImage += overlaysWithoutImage;
            report.AtlasAgreementSamples += atlasAgreementSamples;
            report.CompositeAgreementSamples += compositeAgreementSamples;
            // Agreement is the mean error per channel over every compared cell. With nothing
            // compared, the report keeps its own value.
            if (differenceCount > 0)
            {
                report.AtlasAgreement = differenceSum / differenceCount;
            }
            if (compositeDifferenceCount > 0)
            {
                report.CompositeAgreement = compositeDifferenceSum / compositeDifferenceCount;
            }
        }

        public SidecarBasePatch? Run(Job job)
        {
            // These page arrays are shared across jobs. A job writes only inside its own
            // rectangle.
            byte[] surface = sidecar.SurfacePages[job.Entry.AtlasNumber];
            ushort[] idPage = sidecar.IdPages[job.Entry.AtlasNumber];
            // Whatever the branch below finds to write over these cells is written on top, cell by cell.
            for (int row = 0; row < job.H; row++)
            {
                int p = (job.Y0 + row) * width + job.X0;
                // The id and the metal fallback are written before any early return. Even an entry
                // with an empty path, or with a composite name that does not parse, owns its
                // cells, and metal paths get metalness 255.
                Array.Fill(idPage, job.Id, p, job.W);
                if (job.Metal)
                {
                    for (int c = 0; c < job.W; c++)
                    {
                        surface[(p + c) * 4] = FallbackMetalRoughness;
                        surface[(p + c) * 4 + 1] = 255;
                    }
                }
            }

            // An empty path, such as from the location "game:", has nothing to look up, so the
            // entry keeps its defaults and no rules are applied.
            if (job.Path.Length == 0)
            {
                return null;
            }
            if (job.Composite)
            {
                return BakeComposite(job);
            }

            // The game image is read quietly at the entry's size and compared with the capture's
            // own atlas colours. A missing or wrongly sized image is simply left out of the
            // average.
            if (checkAtlas && differenceCount < AgreementSampleCeiling)
            {
                var game = Read(() => textures.Game(job.Domain, job.Path), "", job.W, job.H, quiet: true);
                if (game is not null)
                {
                    (double sum, long count) = MaterialBaker.Difference(capture.AtlasPages[job.Entry.AtlasNumber].Rgba,
                        width, job.X0, job.Y0, game);
                    differenceSum += sum;
                    differenceCount += count;
                    atlasAgreementSamples++;
                }
            }

            // Pack lookups use the suffix "_n" for normals, "_m" for surfaces and none for base
            // colour. Each image must match the entry's size exactly, or it is reported and
            // ignored.
            var normal = ReadPack(job.Domain, job.Path, "_n", job.W, job.H, quiet: false);
            if (normal is not null)
            {
                MaterialBaker.Blit(sidecar.NormalPages[job.Entry.AtlasNumber], width, job.X0, job.Y0, normal);
                Interlocked.Increment(ref withNormalMap);
                job.Material.Authored = true;
            }

            bool hasSurface = false;
            var surfaceMap = ReadPack(job.Domain, job.Path, "_m", job.W, job.H, quiet: false);
            if (surfaceMap is not null)
            {
                hasSurface = true;
                // A pack surface map replaces the whole rectangle, including the metal fallback
                // written above.
                Blit(surface, width, job.X0, job.Y0, surfaceMap);
                Interlocked.Increment(ref withSurfaceMap);
                job.Material.Authored = true;
            }

            SidecarBasePatch? basePatch = null;
            var baseMap = ReadPack(job.Domain, job.Path, "", job.W, job.H, quiet: false);
            if (baseMap is not null)
            {
                // Base colour is not written into any page here. It goes back as a patch, which
                // Bake adds to the sidecar in job order.
                basePatch = new SidecarBasePatch
                {
                    Page = job.Entry.AtlasNumber, X = job.X0, Y = job.Y0, Width = job.W, Height = job.H,
                    Rgba = baseMap.Pixels,
                };
                Interlocked.Increment(ref withBaseOverride);
            }

            (float? scalarRoughness, float? scalarMetalness) =
                MaterialBaker.ApplyScalars(job.Material, job.Domain, job.Path,
                    textures.PictureLayer(job.Domain, job.Path), rules, AddProblem);

            // Rule scalars fill the surface cells only where no pack surface map covers them.
            if (!hasSurface && (scalarRoughness is not null || scalarMetalness is not null))
            {
                for (int row = 0; row < job.H; row++)
                {
                    int p = (job.Y0 + row) * width + job.X0;
                    for (int c = 0; c < job.W; c++)
                    {
                        int i = (p + c) * 4;
                        // Each channel is replaced only when its scalar exists, so a rule with
                        // only a roughness keeps the metal fallback or zero in channel 1. Example:
                        // roughness 0.5 gives 127.5, which MathF.Round takes to 128.
                        surface[i + 0] = scalarRoughness is float roughness
                            ? (byte)MathF.Round(roughness * 255f) : surface[i + 0];
                        surface[i + 1] = scalarMetalness is float metalness ? (byte)MathF.Round(metalness * 255f) : surface[i + 1];
                    }
                }
                // A rule's roughness counts as authored.
                job.Material.Authored |= scalarRoughness is not null;
            }

            // A material counts as a light source when a rule gave it emissive nits.
            if (job.Material.EmissiveNits > 0f)
            {
                Interlocked.Increment(ref emitters);
            }
            return basePatch;
        }

        /// <summary>
        /// The lock guards report.Problems, which parallel jobs may add to at the same time.
        /// </summary>
        private readonly object sync = new();
        private void AddProblem(string problem)
        {
            lock (sync)
            {
                report.Problems.Add(problem);
            }
        }

        /// <summary>
        /// These counters are raised with Interlocked because jobs may run in parallel. The sums
        /// and agreement counts below are written only on the checkAtlas path, where jobs run one
        /// at a time.
        /// </summary>
        private int withNormalMap, withSurfaceMap, withBaseOverride, emitters, compositesAuthored, compositesRecoloured,
            overlaysWithoutImage;
        private double differenceSum;
        private long differenceCount;
        private double compositeDifferenceSum;
        private long compositeDifferenceCount;
        private int atlasAgreementSamples;
        private int compositeAgreementSamples;

        /// <summary>Reads a pack and says so when it is the wrong size rather than failing the load.</summary>
        private RgbaImage? ReadPack(string domain, string path, string suffix, int w, int h, bool quiet)
        {
            // Describe is called only for reads that are not quiet, because a quiet read never
            // shows the name.
            return Read(() => textures.Pack(domain, path, suffix), quiet ? "" : textures.Describe(domain, path, suffix),
                w, h, quiet);
        }

        /// <summary>
        /// Reads one image. A missing image is not a problem; a wrong size or an unreadable file is reported
        /// unless <paramref name="quiet"/> is set.
        /// </summary>
        private RgbaImage? Read(Func<RgbaImage?> read, string name, int w, int h, bool quiet)
        {
            try
            {
                RgbaImage? image = read();
                // A null image means the file is absent; it is returned without a problem. A size
                // mismatch falls through and gives null.
                if (image is null || (image.Width == w && image.Height == h))
                {
                    return image;
                }
                if (!quiet)
                {
                    AddProblem(string.Create(CultureInfo.InvariantCulture,
                        $"{name}: {image.Width}x{image.Height}, but the atlas entry is {w}x{h}"));
                }
            }
            catch (Exception e) when (e is InvalidDataException or IOException)
            {
                // Only bad data and I/O errors become problem lines. Any other exception still
                // escapes to the caller.
                if (!quiet)
                {
                    AddProblem($"{name}: {e.Message}");
                }
            }
            return null;
        }

        private void CheckCompositeAgainstAtlas(CaptureAtlasEntry entry, CompositeName name, int x0, int y0,
            int w, int h)
        {
            // A 90-degree turn swaps the part image's dimensions.
            bool turns = name.Rotation is 90 or 270;
            // Every part needs a game colour image at the part size. If one is missing, or if any
            // part after the first has a blend mode other than NoTile, the check stops without
            // adding samples.
            var parts = new List<CompositePartMaps>();
            foreach (CompositePart part in name.Parts)
            {
                var colour = Read(() => textures.Game(part.Domain, part.Path), "",
                    turns ? h : w, turns ? w : h, quiet: true);
                if (colour is null || (part.BlendMode != BlendMode.NoTile && parts.Count > 0))
                {
                    return;
                }
                parts.Add(new CompositePartMaps { Colour = colour });
            }
            // Only the colour result is built. It is compared with the capture page in the same
            // way as the single-image check.
            byte[]? built = CompositeBaker.Build(name, parts, w, h, alwaysColour: true)?.Colour;
            if (built is null)
            {
                return;
            }
            (double sum, long count) = MaterialBaker.Difference(capture.AtlasPages[entry.AtlasNumber].Rgba,
                width, x0, y0, new RgbaImage(w, h, built));
            compositeDifferenceSum += sum;
            compositeDifferenceCount += count;
            compositeAgreementSamples++;
        }

        /// <summary>
        /// The multi-part branch: reads the per-picture maps for every part of the name, builds the
        /// composite maps, and returns the exact colour it computed.
        /// </summary>
        private SidecarBasePatch? BakeComposite(Job job)
        {
            // When the location does not parse, no patch is returned. The entry's cells still hold
            // the id and fallback that Run wrote.
            var name = CompositeName.Parse(job.Entry.Location);
            if (name is null)
            {
                return null;
            }

            int w = job.W;
            int h = job.H;
            // The independent check against the atlas, up to a sample ceiling.
            if (checkAtlas && compositeAgreementSamples < CompositeAgreementSampleCeiling)
            {
                CheckCompositeAgainstAtlas(job.Entry, name, job.X0, job.Y0, w, h);
            }

            // A 90-degree turn swaps the part image's dimensions; the body builder handles everything else.
            bool turns = name.Rotation is 90 or 270;
            // Example: rotation 90 on a 32x64 entry reads every part as 64x32.
            int partW = turns ? h : w;
            int partH = turns ? w : h;

            var parts = new List<CompositePartMaps>();
            bool anyProviderMap = false;
            foreach (CompositePart part in name.Parts)
            {
                // All three maps are read quietly, so a missing or wrongly sized part map is
                // dropped without a problem line.
                var normal = ReadPack(part.Domain, part.Path, "_n", partW, partH, quiet: true);
                var surface = ReadPack(part.Domain, part.Path, "_m", partW, partH, quiet: true);
                var colour = ReadPack(part.Domain, part.Path, "", partW, partH, quiet: true);
                anyProviderMap |= normal is not null || surface is not null || colour is not null;
                parts.Add(new CompositePartMaps
                {
                    Normal = normal, Surface = surface, Colour = colour, ColourIsOverride = colour is not null,
                    MetalFallback = part.Path.Split('/').Contains("metal", StringComparer.Ordinal),
                });
            }

            // Nothing authored at this location at all: leave the defaults in place. This tests presence, not a
            // channel's contents.
            if (!anyProviderMap)
            {
                return null;
            }
            // Game colours, if any were missing, for the parts that only had surface data.
            for (int i = 0; i < parts.Count; i++)
            {
                // A part that has other maps but no colour takes the game's colour image. The
                // rebuilt maps object keeps Normal, Surface and MetalFallback, and this
                // initializer does not set ColourIsOverride.
                if (parts[i].Colour is null)
                {
                    CompositePart gamePart = name.Parts[i];
                    var game = Read(() => textures.Game(gamePart.Domain, gamePart.Path), "", partW, partH, quiet: true);
                    if (game is not null)
                    {
                        parts[i] = new CompositePartMaps
                        {
                            Normal = parts[i].Normal, Surface = parts[i].Surface, Colour = game,
                            MetalFallback = parts[i].MetalFallback,
                        };
                    }
                }
            }

            // Build gets the full output size. A null result returns before any rule is applied,
            // so the entry keeps its defaults.
            CompositeMaps? maps = CompositeBaker.Build(name, parts, w, h, alwaysColour: false);
            if (maps is null)
            {
                return null;
            }

            // Overlays that contributed nothing because no image was found for them, reported rather than guessed.
            Interlocked.Add(ref overlaysWithoutImage, maps.OverlaysWithoutImage);

            // Normals and surfaces are written only when Build marks the result as authored. The
            // colour patch does not depend on that flag.
            if (maps.Authored)
            {
                MaterialBaker.Blit(sidecar.NormalPages[job.Entry.AtlasNumber], width, job.X0, job.Y0, new RgbaImage(w, h, maps.Normal));
                MaterialBaker.Blit(sidecar.SurfacePages[job.Entry.AtlasNumber], width, job.X0, job.Y0, new RgbaImage(w, h, maps.Surface));
                job.Material.Authored = true;
                Interlocked.Increment(ref compositesAuthored);
            }

            SidecarBasePatch? basePatch = null;
            if (maps.Colour is not null)
            {
                basePatch = new SidecarBasePatch
                {
                    Page = job.Entry.AtlasNumber, X = job.X0, Y = job.Y0, Width = w, Height = h,
                    Rgba = maps.Colour,
                };
                Interlocked.Increment(ref compositesRecoloured);
            }

            // Scalar rules are matched per part, each under its own domain, at its own picture layer.
            foreach (CompositePart part in name.Parts)
            {
                // Each part's matching rules are applied in part order to the one shared material,
                // so a later part overrides an earlier one on the same property. The roughness and
                // metalness this returns are not used here, so rule scalars never reach a
                // composite's surface cells.
                MaterialBaker.ApplyScalars(job.Material, part.Domain, part.Path, textures.PictureLayer(part.Domain, part.Path), rules, AddProblem);
            }
            // A material counts as a light source when a rule gave it emissive nits.
            if (job.Material.EmissiveNits > 0f)
            {
                Interlocked.Increment(ref emitters);
            }
            return basePatch;
        }
    }
}
