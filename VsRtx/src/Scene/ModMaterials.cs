/*
 * Scan maps each non-game asset origin the client loaded to a named MaterialOrigin and hands the
 * list to ModMaterialIndex.Scan. It then checks every indexed map against the loaded assets and
 * records a problem for each map whose texture exists nowhere. The finished index and problem list
 * are swapped in under Sync and passed to MaterialSources.UseMods, whose callback can append
 * further problems. The results are then summarised in the client log. Describe reads the stored
 * state back for the .vspt materials command. Until the first Scan, Current is the empty index and
 * Problems is empty.
 */
using System.Diagnostics;
using VsRtx.Capture;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.Client;
using Vintagestory.Common;

namespace VsRtx.Scene;

/// <summary>
/// Reads the material maps and rules that installed mods ship, and keeps the index of them.
/// </summary>
internal static class ModMaterials
{
    /// <summary>
    /// Guards the swap of current and problems, and every later addition to problems, because the
    /// UseMods callback can append to that list.
    /// </summary>
    private static readonly System.Threading.Lock Sync = new();
    private const string LogPrefix = "[vspt] Mod materials: ";
    /// <summary>
    /// Caps how many problems are written to the log at start-up. The rest are only counted and
    /// left to the console command.
    /// </summary>
    private const int ProblemsLogged = 60;
    /// <summary>
    /// Holds the duration of the last scan, which the header printed by Describe shows.
    /// </summary>
    private static long scanMilliseconds;

    private static ModMaterialIndex current = ModMaterialIndex.Empty;
    private static List<string> problems = [];

    /// <summary>The index from the last scan, or the empty index before the first one.</summary>
    public static ModMaterialIndex Current => current;

    /// <summary>Every problem the last scan found, in a stable order, for the console command.</summary>
    public static IReadOnlyList<string> Problems => problems;

    /// <summary>
    /// Reads every mod's material maps and rules into <see cref="Current"/>.
    /// </summary>
    public static void Scan(ICoreClientAPI api)
    {
        ArgumentNullException.ThrowIfNull(api);

        var clock = Stopwatch.StartNew();

        // Keyed by each folder mod's normalised assets directory, so an asset origin can be traced
        // back to the mod that owns it.
        var modAssetsRoots = new Dictionary<string, Mod>(StringComparer.OrdinalIgnoreCase);
        foreach (Mod mod in api.ModLoader.Mods)
        {
            if (mod is ModContainer container && container.FolderPath is string folder)
            {
                modAssetsRoots[Normalise(Path.Combine(folder, "assets"))] = mod;
            }
        }

        // The trailing separator makes the prefix test below match the game's assets folder and
        // its subfolders, but not a sibling such as assets2.
        string gameAssets = Normalise(GamePaths.AssetsPath) + Path.DirectorySeparatorChar;

        var origins = new List<MaterialOrigin>();
        foreach (IAssetOrigin origin in api.Assets.Origins)
        {
            if (origin is GameOrigin || string.IsNullOrEmpty(origin.OriginPath))
            {
                continue;
            }

            string originPath = Normalise(origin.OriginPath);

            // Origins under the game's own assets are skipped, as GameOrigin ones are above, so
            // only assets that mods supply are indexed.
            if ((originPath + Path.DirectorySeparatorChar).StartsWith(gameAssets, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (origin is PathOrigin path)
            {
                // A PathOrigin carries its own domain, which is passed on. Other origins get null.
                origins.Add(new MaterialOrigin(path.Domain + " (" + originPath + ")", originPath, path.Domain));
                continue;
            }

            // For other origins the display name is the mod id and file name when the path is a
            // known mod's assets folder, and the raw path otherwise.
            string modDisplay = modAssetsRoots.TryGetValue(originPath, out Mod? owner)
                ? (owner.Info?.ModID ?? owner.FileName) + " (" + owner.FileName + ")"
                : originPath;
            origins.Add(new MaterialOrigin(modDisplay, originPath, null));
        }

        ModMaterialIndex index;
        List<string> found;
        try
        {
            index = ModMaterialIndex.Scan(origins);
            // The list is copied, so adding missing textures below leaves the index's own problem
            // list unchanged.
            found = [.. index.Problems];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A locked or moved mod folder must not abort the client's start-up.
            api.Logger.Warning(LogPrefix + "the mods' folders could not be read, so none of their maps are used: " + ex.Message);
            index = ModMaterialIndex.Empty;
            found = [];
        }

        // Maps are visited sorted by the file they came from, with ordinal comparison, so problems
        // come out in the same order on every run.
        foreach (var map in index.Maps.OrderBy(m => m.File, StringComparer.Ordinal))
        {
            (string domain, string path, string suffix, string file, int layer) = map;
            // A map whose texture the index reports as present needs no check against the asset
            // manager.
            if (index.HasPicture(domain, path))
            {
                continue;
            }

            // Otherwise the texture must exist in some loaded origin. For example, domain game and
            // path block/stone is checked as game:textures/block/stone.png.
            if (!api.Assets.Exists(new AssetLocation(domain, "textures/" + path + ".png")))
            {
                // The suffix picks the wording: empty is the base colour, _n is a normal map, and
                // any other suffix is a surface map.
                string kind = suffix.Length == 0 ? "base colour" : suffix == "_n" ? "normal map" : "surface map";
                // The layer is one-based, hence the minus one when indexing Origins.
                found.Add(ModMaterialIndex.Where(index.Origins[layer - 1], file)
                    + $": a {kind} for {domain}:{path}, but no mod and not the game has a texture there"
                    + $" (assets/{domain}/textures/{path}.png), so it is never used."
                    + " Check the path and the domain folder.");
            }
        }

        // Both fields are set together under the lock, so a reader holding it sees an index and
        // problems from the same scan.
        lock (Sync)
        {
            current = index;
            problems = found;
        }

        scanMilliseconds = clock.ElapsedMilliseconds;

        // After the swap, problems is the same list as found. Problems the callback reports are
        // added under the lock, logged at once, and appear in Problems and Describe.
        MaterialSources.UseMods(index, problem =>
        {
            lock (Sync)
            {
                problems.Add(problem);
            }

            api.Logger.Warning(LogPrefix + problem);
        });

        // Only origins that ship maps or rule files get a line of their own, while the totals line
        // counts every origin read.
        foreach (MaterialOriginSummary summary in index.Summaries.Where(s => s.Maps > 0 || s.RuleFiles > 0))
        {
            api.Logger.Notification(
                FormattableString.Invariant($"{LogPrefix}{summary.Origin.Name}: {summary.Maps} maps, {summary.RuleFiles} rule files"));
        }

        api.Logger.Notification(string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"{LogPrefix}{origins.Count} mod asset folders read in {scanMilliseconds} ms;"
            + $" {index.Summaries.Count(s => s.Maps > 0 || s.RuleFiles > 0)} ship maps or rules,"
            + $" {index.Summaries.Count(s => s.Pictures > 0)} ship textures; {found.Count} problems"));
        foreach (string note in index.Notes)
        {
            api.Logger.Notification(LogPrefix + note);
        }

        // At most 60 problems go to the log. With 75 problems, the last 15 are only counted in the
        // line below.
        foreach (string problem in found.Take(ProblemsLogged))
        {
            api.Logger.Warning(LogPrefix + problem);
        }

        if (found.Count > ProblemsLogged)
        {
            api.Logger.Warning(FormattableString.Invariant(
                $"{LogPrefix}and {found.Count - ProblemsLogged} more problems; .vspt materials lists them all."));
        }
    }

    /// <summary>The mod index, what <c>.vspt materials</c> prints.</summary>
    public static string Describe(bool all)
    {
        var lines = new System.Text.StringBuilder();
        // Like the log, the listing skips origins that have no maps and no rule files.
        var used = current.Summaries.Where(s => s.Maps > 0 || s.RuleFiles > 0).ToList();
        lines.Append(FormattableString.Invariant(
            $"Mod materials, read in {scanMilliseconds} ms from {current.Origins.Count} mod asset folders, in load order (a later one wins):"));
        if (used.Count == 0)
        {
            lines.Append("\nNo mod ships maps or rules. See docs/modding-materials.md for where they go.");
        }

        foreach (MaterialOriginSummary summary in used)
        {
            lines.Append(FormattableString.Invariant(
                $"\n  {summary.Origin.Name}: {summary.Maps} maps, {summary.RuleFiles} rule files"));
        }

        List<string> found;
        // Copied under the lock because the UseMods callback may add to the list while it is being
        // enumerated.
        lock (Sync)
        {
            found = [.. problems];
        }

        lines.Append(FormattableString.Invariant($"\n{found.Count} problems"));
        // Without all, at most 8 problems are listed. With 20 problems that is 8 lines plus a line
        // saying 12 more.
        int shown = all ? found.Count : Math.Min(found.Count, 8);
        foreach (string problem in found.Take(shown))
        {
            lines.Append("\n  ").Append(problem);
        }

        if (shown < found.Count)
        {
            lines.Append(FormattableString.Invariant(
                $"\n  ... {found.Count - shown} more: .vspt materials all, or the client log"));
        }

        if (current.Notes.Count > 0)
        {
            lines.Append(FormattableString.Invariant($"\n{current.Notes.Count} notes"));
            // Notes are only counted unless all is set, in which case each one is listed.
            foreach (string note in all ? current.Notes : [])
            {
                lines.Append("\n  ").Append(note);
            }
        }

        return lines.ToString();
    }

    /// <summary>
    /// Makes the path absolute and drops trailing separators, so Mods/x/assets/ and Mods/x/assets
    /// compare equal as dictionary keys and prefixes.
    /// </summary>
    private static string Normalise(string path)
        => Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
}
