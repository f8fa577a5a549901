/*
 * Turns the Mod DB's answer about VSPT and its companions into an update offer. Query names the
 * Mod DB's install-information call for the game version and the mods, the same call the
 * patcher's setup makes for one mod. ParseNewest reads the newest release of each mod from the
 * answer, Decide compares those with the copies on disk, and AsSetup hands the result to the
 * setup run as a fetch list, like a SetupPlan that only downloads.
 */
using System.Text.Json;

namespace VsRtx.Settings;

/// <summary>The mods on disk that the Mod DB has a newer release of, each with both versions.</summary>
public sealed record UpdatePlan(IReadOnlyList<(string Id, string Installed, string Newest)> Updates)
{
    /// <summary>The mods the check asks about: VSPT and the companions this platform needs.</summary>
    public static IReadOnlyList<string> Mods { get; } = ["vspt", .. Companions.Required.Select(c => c.Id)];

    public static string Title => Tr.Get("VSPT has an update");
    public static string Footer => Tr.Get("The game will close, update, and start again.");
    public static string LauncherFooter => Tr.Get("The game will close and update. Then start it again from your launcher.");

    /// <summary>One line for each update, for the log and the dialog.</summary>
    public IEnumerable<string> Lines => Updates.Select(u => Tr.Format("{0} {1} is out; you have {2}", NameOf(u.Id), u.Newest, u.Installed));

    /// <summary>The Mod DB's call, relative to its address, for the newest releases of the mods for a game version.</summary>
    public static string Query(string gameVersion, IReadOnlyList<string> mods) =>
        "api/v2/mods/install-information?gv=" + Uri.EscapeDataString(gameVersion)
        + "&ids=" + Uri.EscapeDataString(string.Join(',', mods));

    /// <summary>
    /// The newest release of each mod in a Mod DB answer, by id. The answer is
    /// <c>{ "data": { "id" or "id@version": { "fileUrl", "fileName" } } }</c>; the version is the key's
    /// suffix or, failing that, the release file's name (<c>id_1.2.3.zip</c>). A mod the Mod DB has
    /// no release of is left out; an answer with an error, or of another shape, throws JsonException.
    /// </summary>
    public static IReadOnlyDictionary<string, string> ParseNewest(string answer)
    {
        using JsonDocument document = JsonDocument.Parse(answer);
        JsonElement top = document.RootElement;
        if (top.ValueKind != JsonValueKind.Object) throw new JsonException("The Mod DB's answer is not an object.");
        if (top.TryGetProperty("error", out JsonElement error) && error.ValueKind == JsonValueKind.String && error.GetString() is { Length: > 0 } said)
            throw new JsonException("The Mod DB said: " + said);
        if (!top.TryGetProperty("data", out JsonElement data) || data.ValueKind != JsonValueKind.Object)
            throw new JsonException("The Mod DB's answer has no data.");

        Dictionary<string, string> newest = new(StringComparer.OrdinalIgnoreCase);
        foreach (JsonProperty item in data.EnumerateObject())
        {
            string[] parts = item.Name.Split('@', 2);
            string? version = parts.Length == 2 ? parts[1] : null;
            if (version is null && item.Value.ValueKind == JsonValueKind.Object
                && item.Value.TryGetProperty("fileName", out JsonElement file) && file.ValueKind == JsonValueKind.String)
            {
                // The release archives are named id_version.zip.
                string name = Path.GetFileNameWithoutExtension(file.GetString() ?? string.Empty);
                int cut = name.LastIndexOf('_');
                version = cut >= 0 ? name[(cut + 1)..] : null;
            }
            if (version is { Length: > 0 }) newest[parts[0]] = version;
        }
        return newest;
    }

    /// <summary>Pure. The mods among <paramref name="mods"/> that are on disk in an older version than the newest release.</summary>
    public static UpdatePlan Decide(IEnumerable<FoundMod> onDisk, IReadOnlyDictionary<string, string> newest, IReadOnlyList<string> mods)
    {
        ArgumentNullException.ThrowIfNull(onDisk);
        ArgumentNullException.ThrowIfNull(newest);
        ArgumentNullException.ThrowIfNull(mods);
        // Several copies of a mod: the highest version is the one that loads.
        Dictionary<string, string> have = new(StringComparer.OrdinalIgnoreCase);
        foreach (FoundMod mod in onDisk)
        {
            if (!have.TryGetValue(mod.Id, out string? kept) || SetupPlan.AtLeast(mod.Version, kept)) have[mod.Id] = mod.Version;
        }

        // A mod that is not installed is setup's to fetch, not an update; a version either side
        // that does not parse offers nothing.
        List<(string, string, string)> updates = [];
        foreach (string id in mods)
        {
            if (have.TryGetValue(id, out string? installed) && newest.TryGetValue(id, out string? latest)
                && SetupPlan.AtLeast(latest, installed) && !SetupPlan.AtLeast(installed, latest))
                updates.Add((id, installed, latest));
        }
        return new UpdatePlan(updates);
    }

    /// <summary>The setup run that fetches the updates; the engine stays as it is.</summary>
    public SetupPlan AsSetup() => new(
        SetupAction.Dialog, Title, Footer, Lines.ToList(),
        // The patcher's fetch list takes plain numbered versions.
        string.Join(',', Updates.Select(u => u.Id + "@" + u.Newest.Split('-', '+')[0])),
        false);

    private static string NameOf(string id) =>
        Companions.Required.FirstOrDefault(c => string.Equals(c.Id, id, StringComparison.OrdinalIgnoreCase))?.Name ?? (id == "vspt" ? "VSPT" : id);
}
