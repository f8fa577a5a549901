/*
 * Finds installed mods in two ways: it asks the running game's mod loader, and it scans each
 * search folder for mod directories and .zip archives whose modinfo.json names a mod id.
 * SearchPaths builds the folder list from the configured mod paths, falls back to the game's two
 * default mod folders, and adds any paths given on the command line. OnDisk and OwnModsFolder both
 * walk that list through Read, which opens a folder's or archive's manifest and hands its bytes to
 * Parse. Both keep a version only when SetupPlan.AtLeast prefers it. The folder helpers resolve
 * where a mod, or this assembly, lives.
 */
using System.Text.Json;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.Client;
using Vintagestory.Client.NoObf;
using Vintagestory.Common;
using VsRtx.Settings;

namespace VsRtx.Scene;

/// <summary>The installed mods and their versions.</summary>
/// <remarks>
/// Two views: <see cref="Loaded"/> is what the game registered, the mods actually running. <see cref="OnDisk"/>
/// reads the mod folders and archives.
/// </remarks>
internal static class ModInventory
{
    /// <summary>Every mod the game has registered, by id and version.</summary>
    public static IReadOnlyList<FoundMod> Loaded(ICoreAPI api)
    {
        ArgumentNullException.ThrowIfNull(api);
        // Mods without Info are dropped, and a missing version becomes an empty string rather than
        // null, so callers always get a string to compare.
        return api.ModLoader.Mods
            .Where(m => m.Info is not null)
            .Select(m => new FoundMod(m.Info.ModID, m.Info.Version ?? string.Empty))
            .ToList();
    }

    /// <summary>
    /// The full path of a mod's folder, or null when the mod has none or it does not exist.
    /// </summary>
    public static string? FolderOf(ICoreAPI api, string id)
    {
        ArgumentNullException.ThrowIfNull(api);
        // Only a ModContainer with a non-null FolderPath that still exists counts, so mods without
        // a folder and removed folders give null. The path is made absolute so it does not depend
        // on the working directory.
        return api.ModLoader.GetMod(id) is ModContainer { FolderPath: { } folder } && Directory.Exists(folder)
            ? Path.GetFullPath(folder)
            : null;
    }

    /// <summary>The directory this assembly was loaded from, or null.</summary>
    public static string? OwnFolderOfAssembly()
    {
        // Location is empty when the assembly was loaded from memory rather than from a file, and
        // then there is no directory to report.
        string location = typeof(ModInventory).Assembly.Location;
        return string.IsNullOrEmpty(location) ? null : Path.GetDirectoryName(location);
    }

    /// <summary>This mod's own folder, or the directory of its assembly when the mod has no folder.</summary>
    public static string? OwnFolder(ModSystem system)
    {
        ArgumentNullException.ThrowIfNull(system);
        // Uses the same folder test as FolderOf, but on the ModSystem's own Mod, so no lookup by
        // id is needed.
        if (system.Mod is ModContainer { FolderPath: { } folder } && Directory.Exists(folder))
        {
            return Path.GetFullPath(folder);
        }

        // Falls back to the assembly of the concrete ModSystem type, which need not be the
        // assembly of this class.
        string location = system.GetType().Assembly.Location;
        return string.IsNullOrEmpty(location) ? null : Path.GetDirectoryName(location);
    }

    /// <summary>Every mod on disk, with the newest version found for each id.</summary>
    public static IReadOnlyList<FoundMod> OnDisk()
    {
        // Keyed case-insensitively, so MyMod and mymod on disk count as one mod and only one
        // version of it is kept.
        var found = new Dictionary<string, FoundMod>(StringComparer.OrdinalIgnoreCase);
        foreach (string folder in SearchPaths())
        {
            if (!Directory.Exists(folder))
            {
                continue;
            }

            // Both subfolders and files are tried. Read returns null for anything that is neither
            // a folder with modinfo.json nor a .zip holding one.
            foreach (string entry in Directory.EnumerateFileSystemEntries(folder))
            {
                FoundMod? mod = Read(entry);
                if (mod is null)
                {
                    continue;
                }

                // The first copy of an id is always kept. A later copy replaces it when
                // SetupPlan.AtLeast(new, kept) is true, so with 1.2.0 found first and 1.3.0
                // second, 1.3.0 wins whichever folder holds it.
                if (!found.TryGetValue(mod.Id, out FoundMod? earlier) || SetupPlan.AtLeast(mod.Version, earlier.Version))
                {
                    found[mod.Id] = mod;
                }
            }
        }

        return [.. found.Values];
    }

    /// <summary>The folders to scan for mods, de-duplicated.</summary>
    public static IReadOnlyList<string> SearchPaths()
    {
        var paths = new List<string>();

        try
        {
            // Relative configured paths are resolved against the game's binaries folder, so Mods
            // becomes the full path of Binaries/Mods.
            foreach (string configured in ClientSettings.ModPaths ?? new List<string>())
            {
                string absolute = Path.IsPathRooted(configured) ? configured : Path.Combine(GamePaths.Binaries, configured);
                paths.Add(Path.GetFullPath(absolute));
            }
        }
        catch (Exception ex) when (ex is NullReferenceException or InvalidOperationException or ArgumentException or IOException)
        {
            // An unreadable setting keeps what was read so far.
        }

        // The defaults are used only when no configured path was read, including when the setting
        // failed before its first entry.
        if (paths.Count == 0)
        {
            paths.Add(Path.GetFullPath(Path.Combine(GamePaths.Binaries, "Mods")));
            paths.Add(Path.GetFullPath(GamePaths.DataPathMods));
        }

        // Paths given on the command line are always added, after the configured or default ones.
        IEnumerable<string>? extra = ScreenManager.ParsedArgs?.AddModPath;
        if (extra is not null)
        {
            paths.AddRange(extra.Select(Path.GetFullPath));
        }

        // Duplicates are removed case-insensitively, keeping the first occurrence, so a folder
        // reached two ways is scanned once.
        return paths.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>The mods folder that holds the newest copy of <c>vspt</c>, or null.</summary>
    public static string? OwnModsFolder()
    {
        // Makes the same walk as OnDisk, but tracks only entries whose id is vspt, and it keeps
        // the folder that holds the preferred version rather than the mod itself.
        string? bestFolder = null;
        string? bestVersion = null;
        foreach (string folder in SearchPaths())
        {
            if (!Directory.Exists(folder))
            {
                continue;
            }

            foreach (string entry in Directory.EnumerateFileSystemEntries(folder))
            {
                FoundMod? mod = Read(entry);
                if (mod is null || !string.Equals(mod.Id, "vspt", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (bestVersion is null || SetupPlan.AtLeast(mod.Version, bestVersion))
                {
                    bestFolder = folder;
                    bestVersion = mod.Version;
                }
            }
        }

        return bestFolder;
    }

    private static FoundMod? Read(string entry)
    {
        try
        {
            // A folder counts as a mod only if modinfo.json sits directly inside it.
            if (Directory.Exists(entry))
            {
                string manifest = Path.Combine(entry, "modinfo.json");
                return File.Exists(manifest) ? Parse(File.ReadAllBytes(manifest)) : null;
            }

            // Any other file, such as a .dll, is not read and falls through to null.
            if (entry.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                using var archive = System.IO.Compression.ZipFile.OpenRead(entry);
                System.IO.Compression.ZipArchiveEntry? manifest = archive.GetEntry("modinfo.json");
                if (manifest is null)
                {
                    return null;
                }

                using Stream stream = manifest.Open();
                // The entry is copied into memory so that Parse gets a byte array, just as it does
                // for a folder manifest.
                using var buffer = new MemoryStream();
                stream.CopyTo(buffer);
                return Parse(buffer.ToArray());
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or JsonException or UnauthorizedAccessException)
        {
            // An unreadable, corrupt or malformed mod is skipped instead of failing the whole
            // scan. Other exception types still propagate.
            return null;
        }

        return null;
    }

    /// <summary>
    /// Manifests are parsed tolerantly, accepting trailing commas and comments.
    /// </summary>
    private static readonly JsonDocumentOptions Lenient = new()
    {
        AllowTrailingCommas = true,
        CommentHandling = JsonCommentHandling.Skip,
    };

    private static FoundMod? Parse(byte[] json)
    {
        using var document = JsonDocument.Parse(json, Lenient);

        string? id = null;
        // This default is kept when the manifest has no string version.
        string version = "0.0.0";
        // Property names are matched case-insensitively and only string values are read, so ModID
        // is found, but a numeric version is ignored and stays 0.0.0.
        foreach (JsonProperty property in document.RootElement.EnumerateObject())
        {
            if (property.Value.ValueKind == JsonValueKind.String)
            {
                if (property.Name.Equals("modid", StringComparison.OrdinalIgnoreCase))
                {
                    id = property.Value.GetString();
                }
                else if (property.Name.Equals("version", StringComparison.OrdinalIgnoreCase))
                {
                    version = property.Value.GetString() ?? version;
                }
            }
        }

        // A manifest without a non-empty modid yields no mod.
        return string.IsNullOrEmpty(id) ? null : new FoundMod(id, version);
    }
}
