/*
 * Scans the paths of the modules loaded in the process for one known screen-capture overlay and
 * reports the distinct file names that belong to it. Each path counts if its file name is the
 * overlay's client module or if any folder segment carries the overlay's name. The result is null
 * when nothing matched.
 */
namespace VsRtx.Settings;

/// <summary>
/// Native modules loaded into this process from outside the game: overlays
/// that draw over the game's frames and capture them. The mod list does not
/// show these, so they are looked for among the process's loaded modules.
/// </summary>
public static class InjectedOverlays
{
    /// <summary>One overlay family found among a process's loaded modules.</summary>
    public sealed record Found(string Name, IReadOnlyList<string> Modules);

    /// <summary>
    /// Whether any of the module paths is an Overwolf overlay's module.
    ///
    /// <para>Two ways to tell, either enough: the module is named owclient.dll,
    /// or its path lies under an Overwolf folder anywhere in the path. Paths are
    /// split on both backslash and slash.</para>
    /// </summary>
    public static Found? Overwolf(IEnumerable<string> modulePaths)
    {
        ArgumentNullException.ThrowIfNull(modulePaths);

        List<string> seen = new();
        foreach (string module in modulePaths)
        {
            string file = Path.GetFileName(module);
            if (file.Equals("owclient.dll", StringComparison.OrdinalIgnoreCase)
                || InOverwolfFolder(module))
            {
                // Each module file name is listed once.
                if (!seen.Contains(file, StringComparer.OrdinalIgnoreCase))
                {
                    seen.Add(file);
                }
            }
        }

        // A non-null result therefore always holds at least one module name.
        return seen.Count == 0 ? null : new Found("Overwolf", seen);
    }

    private static bool InOverwolfFolder(string path)
    {
        // Only a whole segment counts, so a folder whose name merely contains the word does not
        // match; the file name itself is checked as a segment too.
        foreach (string segment in path.Split('\\', '/'))
        {
            if (segment.Equals("Overwolf", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }
}
