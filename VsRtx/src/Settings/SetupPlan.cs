/*
 * Decides which single setup outcome applies, from the engine state, the installed mods, the
 * machine, the game version and the launcher. It also builds the dialog text and the fetch list
 * for that outcome. Decide runs its checks in a fixed order and returns at the first that applies.
 * Missing and AtLeast do the version comparison it relies on, and the parser under them accepts
 * short or pre-release version strings.
 */
namespace VsRtx.Settings;

// What setup does once the game has loaded, decided in one place.
public sealed record SetupPlan(
    SetupAction Action,
    string Title,
    string Message,
    IReadOnlyList<string> Lines,
    string Fetch,
    bool Patch)
{
    // The tested game version. Everything VSPT patches resolves by name, but on a version it
    // was never tested against the engine patch can still land somewhere wrong, so a version
    // change is a refusal rather than a gamble.
    public const string SupportedGameVersion = "1.22.7";

    /// <summary>
    /// Every refusal copies this empty plan with a with-expression, so refusals carry no lines, an
    /// empty fetch list and Patch false.
    /// </summary>
    public static SetupPlan Nothing { get; } =
        new(SetupAction.Nothing, string.Empty, string.Empty, [], string.Empty, false);

    public static string DialogTitle => Tr.Get("VSPT needs setting up");
    public static string DialogFooter => Tr.Get("The game will close, set up, and start again.");

    // Where the game was started by a launcher that cannot be restarted: VSPT closes the game
    // and sets up; the player starts it again by hand.
    public static string LauncherFooter => Tr.Get("The game will close and set up. Then start it again from your launcher.");
    public static string DeclinedLine => Tr.Get("VSPT is installed but not set up. Type .vspt setup to set it up.");

    // Pure. `found` is what is installed.
    public static SetupPlan Decide(
        EngineKind engine,
        IEnumerable<FoundMod> found,
        IReadOnlyList<Companion> required,
        MachineSupport machine,
        bool declined,
        string gameVersion,
        bool requested = false,
        GameHost host = null)
    {
        ArgumentNullException.ThrowIfNull(found);
        ArgumentNullException.ThrowIfNull(required);
        ArgumentNullException.ThrowIfNull(machine);

        // Materialized once because the list is counted and then enumerated again for the download
        // line and the fetch list.
        var missing = Missing(found, required).ToList();
        var engineWrong = engine != EngineKind.Patched;
        // This runs before the machine and version refusals, so an install that is fully set up
        // never reports an unsupported machine or game.
        if (!engineWrong && missing.Count == 0)
        {
            return Nothing;
        }
        if (!machine.Supported)
        {
            return Nothing with { Action = SetupAction.UnsupportedMachine, Message = machine.Reason };
        }
        // The match is exact and ordinal, so 1.22.8, 1.22.7-rc or a stray space all refuse.
        if (!string.Equals(gameVersion, SupportedGameVersion, StringComparison.Ordinal))
        {
            return Nothing with
            {
                Action = SetupAction.UnsupportedGame,
                Message = Tr.Format(
                    "VSPT does not support Vintage Story {0} yet. It is switched off until an update.", gameVersion),
            };
        }
        // A host our setup cannot close or restart leaves the game stopped with nothing to
        // start it again; refuse on the downloading paths, whatever declined says.
        if (host?.Refusal is { } hostRefusal)
        {
            return Nothing with { Action = SetupAction.UnsupportedLauncher, Message = hostRefusal };
        }
        // Declining only refuses the automatic offer. Asking for setup by name always opens
        // it.
        if (declined && !requested)
        {
            return Nothing with { Action = SetupAction.DeclinedReminder, Message = DeclinedLine };
        }

        var lines = new List<string>();
        if (missing.Count > 0)
        {
            lines.Add(DownloadLine(missing));
        }
        // Vanilla and outdated engines get different wording, and Patched adds no line, so a plan
        // for missing mods alone has just the download line.
        if (engine == EngineKind.PatchedOutdated)
        {
            lines.Add(Tr.Get("This update of VSPT needs the game engine patched again. The original stays backed up."));
        }
        else if (engine == EngineKind.Vanilla)
        {
            lines.Add(Tr.Get("Patch the game engine. The original is backed up, and Remove VSPT in the Path Tracing settings puts it back."));
        }
        var fetch = string.Join(',', missing.Select(c => $"{c.Id}@{c.MinVersion}"));
        // The footer goes in Message. With no host, or a host that restarts, the ordinary footer
        // is used. Patch is true for both Vanilla and PatchedOutdated.
        return new SetupPlan(
            SetupAction.Dialog,
            DialogTitle,
            // A launcher cannot be restarted, so the footer says setup ends the run.
            host is { Restarts: false } ? LauncherFooter : DialogFooter,
            lines,
            fetch,
            engineWrong);
    }

    // Pure. `required` must be present at at least the listed version. Any other copy changes
    // nothing. Names are compared case-insensitively: they are path segments on the Mod DB.
    public static IReadOnlyList<Companion> Missing(
        IEnumerable<FoundMod> found, IReadOnlyList<Companion> required)
    {
        ArgumentNullException.ThrowIfNull(found);
        ArgumentNullException.ThrowIfNull(required);
        // Later entries with the same id overwrite earlier ones, so with duplicates only the last
        // version seen is checked.
        var have = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var mod in found)
        {
            have[mod.Id] = mod.Version;
        }
        // An installed copy whose version fails to parse counts as missing, as does one below the
        // minimum.
        return required
            .Where(c => !have.TryGetValue(c.Id, out var version) || !AtLeast(version, c.MinVersion))
            .ToList();
    }

    private static string DownloadLine(List<Companion> missing)
    {
        // Sums the bytes and rounds up to whole MiB. Materials plus the Windows runtime is exactly
        // 117 MiB and gives 117, and one byte more would give 118.
        var megabytes = (missing.Sum(c => c.ApproximateBytes) + 1024 * 1024 - 1) >> 20;
        if (missing.Count == 1)
        {
            return Tr.Format("Download {0} from the Mod DB (about {1} MB).", missing[0].Name, megabytes);
        }
        // Three names give "A, B and C", and two give "A and B".
        var names = string.Join(", ", missing.SkipLast(1).Select(c => c.Name));
        return Tr.Format("Download {0} and {1} from the Mod DB (about {2} MB).", names, missing[^1].Name, megabytes);
    }

    /// <summary>
    /// Returns false if either string fails to parse, so an unreadable minimum makes every
    /// companion count as missing.
    /// </summary>
    public static bool AtLeast(string version, string minimum) =>
        TryParse(version, out var found) && TryParse(minimum, out var needed) && found >= needed;

    // Accepts one component, two, three, or a pre-release tail.
    private static bool TryParse(string text, out Version version)
    {
        version = new Version();
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }
        // Drops everything from the first - or +, so 0.2.7-beta compares equal to 0.2.7.
        var numeric = text.Trim().Split('-', '+')[0];
        if (!numeric.Contains('.', StringComparison.Ordinal))
        {
            // Version.TryParse needs at least two components, so "3" becomes "3.0".
            numeric += ".0";
        }
        if (!Version.TryParse(numeric, out var parsed))
        {
            return false;
        }
        version = new Version(parsed.Major, parsed.Minor, Math.Max(parsed.Build, 0), Math.Max(parsed.Revision, 0));
        return true;
    }
}
