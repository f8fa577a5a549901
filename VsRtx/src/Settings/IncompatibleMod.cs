/*
 * Matches mods found on disk against a fixed list of mods that break the traced view, and builds
 * the new settings values when the player disables or keeps one. Enabled filters the matches by
 * the disabled list and the comma-separated kept string. Disable and Keep each add an id@version
 * entry, so a choice covers only that exact build, and Enabled reads the same entry form back.
 */
namespace VsRtx.Settings;

/// <summary>
/// A mod that changes the rendered image of the viewport in a way the traced
/// view cannot see. Kept with its mod id, display name, assembly name and the
/// reason it is listed.
/// </summary>
public sealed record IncompatibleMod(
    string Id,
    string Name,
    string Assembly,
    string Why);

public static class IncompatibleMods
{
    /// <summary>The known list.</summary>
    public static IReadOnlyList<IncompatibleMod> Known { get; } =
    [
        new IncompatibleMod(
            Id: "frameforgetsr",
            Name: "FrameForge TSR",
            Assembly: "FrameForgeTSR",
            Why: Tr.Mark("Its upscaling works on the game's own picture, which the traced " +
                 "view replaces, and its Auto Atlas resizes the game's texture " +
                 "atlases one by one: with it, held and dropped items vanished " +
                 "from the traced view in VSPT 0.2.3.")),
    ];

    /// <summary>
    /// The known mods found on disk that are neither disabled (by id or by
    /// id@version) nor kept by the player for that version. Nothing is
    /// disabled here; the caller decides what to do with the result.
    /// </summary>
    public static IReadOnlyList<(IncompatibleMod Mod, FoundMod OnDisk)> Enabled(
        IEnumerable<FoundMod> onDisk, IEnumerable<string> disabledMods, string kept,
        IEnumerable<IncompatibleMod>? known = null)
    {
        ArgumentNullException.ThrowIfNull(onDisk);
        ArgumentNullException.ThrowIfNull(disabledMods);

        // Disabled entries must match case exactly, while kept entries compare case-insensitively;
        // a bare id in the disabled list covers every version of that mod.
        HashSet<string> disabled = new(disabledMods, StringComparer.Ordinal);
        HashSet<string> allowed = new(Split(kept), StringComparer.OrdinalIgnoreCase);
        List<(IncompatibleMod, FoundMod)> found = new();

        // Every known mod is compared with every disk entry, so one id found twice on disk gives
        // two results.
        foreach (IncompatibleMod mod in known ?? Known)
        {
            foreach (FoundMod disk in onDisk)
            {
                if (!disk.Id.Equals(mod.Id, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                string entry = $"{disk.Id}@{disk.Version}";
                if (!disabled.Contains(entry)
                    && !disabled.Contains(disk.Id)
                    && !allowed.Contains(entry))
                {
                    found.Add((mod, disk));
                }
            }
        }

        return found;
    }

    /// <summary>
    /// The disabled list with the mod added, pinned by version, so a newer
    /// build of the mod is not disabled by it.
    /// </summary>
    public static List<string> Disable(IEnumerable<string> disabledMods, FoundMod mod)
    {
        ArgumentNullException.ThrowIfNull(disabledMods);
        ArgumentNullException.ThrowIfNull(mod);

        List<string> result = disabledMods.ToList();
        string entry = $"{mod.Id}@{mod.Version}";
        // An entry already present is not added again, so repeated calls leave the list unchanged.
        if (!result.Contains(entry, StringComparer.Ordinal))
        {
            result.Add(entry);
        }
        return result;
    }

    /// <summary>The allow list after the player opts in, remembered per version.</summary>
    public static string Keep(string kept, FoundMod mod)
    {
        ArgumentNullException.ThrowIfNull(mod);

        List<string> current = Split(kept).ToList();
        string entry = $"{mod.Id}@{mod.Version}";
        if (!current.Contains(entry, StringComparer.OrdinalIgnoreCase))
        {
            current.Add(entry);
        }
        // Written back as one comma-separated string, the form Split reads; any surrounding
        // whitespace on old entries is dropped here.
        return string.Join(",", current);
    }

    /// <summary>
    /// A null or empty string gives no entries, and blanks between commas are skipped.
    /// </summary>
    private static string[] Split(string? kept) =>
        (kept ?? string.Empty)
        .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
}
