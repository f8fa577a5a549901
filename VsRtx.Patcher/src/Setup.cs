/*
 * Reads the launcher's options, turns the fetch list into id@version specs, and for each spec
 * downloads or copies the archive, verifies its modinfo.json, then deletes lower-versioned zips of
 * the same mod id; after that it calls the supplied patch delegate unless patching is turned off.
 * Every outcome that reaches the try block ends in the same setup-result.json under the game's
 * vspt folder, which WriteResult also writes for failures that happen earlier. Each archive first
 * lands under a ".part" name and gets its real name only after CheckZip accepts it. RemoveOlder
 * runs after each fetch because it must find the new archive already in place to keep it.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace VsRtx.Patcher;

/// <summary>
/// Gets what a setup needs and puts it in place.
/// </summary>
/// <remarks>
/// The setup installs the mods it is asked for: it asks the Mod DB where the newest one for the game
/// version is and downloads it into the mods folder, and an older copy of the same mod is removed, not
/// left behind to load next to the new one. A download that does not read as the mod it claims to be
/// is deleted again, so a mod that has not been verified is never left next to one that has.
/// </remarks>
internal static class Setup
{
    // The Mod DB's own address; VSPT_MOD_DB names another, such as a local stand-in.
    private static readonly Uri ModDb = new(Environment.GetEnvironmentVariable("VSPT_MOD_DB") is { Length: > 0 } other ? other : "https://mods.vintagestory.at/");

    /// <summary>
    /// Shared by both writers of setup-result.json so the file has the same layout whichever path
    /// writes it.
    /// </summary>
    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true, DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull };

    /// <summary>
    /// Fetched holds "id version" strings in fetch order; Patched stays false when patching is
    /// skipped or fails.
    /// </summary>
    internal sealed record Result(string Time, bool Ok, string Message,
        IReadOnlyList<string> Fetched, bool Patched);

    /// <summary>Reads what the VSPT launcher wrote: the data folder, what to patch, and where to get it.</summary>
    public static int Run(Dictionary<string, string> options, Action<string> say, Func<string, int> patch)
    {
        // The data option is required; without it the lookup throws here, before the try below, so
        // no result file is written.
        var dataPath = Path.GetFullPath(options["data"]);
        var mods = options.TryGetValue("mods", out var folder) ? folder : Path.Combine(dataPath, "Mods");
        var version = options.TryGetValue("game-version", out var v) ? v : "1.22.7";
        // An absent fetch option means no mods are fetched and only patching happens. Parse runs
        // before the try, so a malformed list throws to the caller.
        var fetch = options.TryGetValue("fetch", out var list)
            ? Parse(list!) : new List<ModSpec>();

        // These live outside the try so a failed result still reports what finished; if the second
        // of three specs fails, Fetched lists only the first.
        var fetched = new List<string>();
        var patched = false;
        Result result;
        try
        {
            foreach (var spec in fetch)
            {
                // Blocking on each fetch keeps the specs strictly in order, and RemoveOlder needs
                // that fetch's archive already moved into the mods folder.
                fetched.Add(Fetch(spec, version, mods, say).GetAwaiter().GetResult());
                RemoveOlder(spec.Id, mods, say);
            }
            if (!options.ContainsKey("no-patch"))
            {
                // A nonzero return counts as failure and becomes a PatchException so it reaches
                // the same catch as every other failure.
                if (patch(options["hooks"]) != 0)
                    throw new PatchException("The engine was not patched; the reason is above.");
                patched = true;
            }
            result = new Result(Now(), true, Summary(fetched, patched), fetched, patched);
        }
        catch (Exception e) when (e is PatchException or IOException or HttpRequestException
                                   or InvalidDataException or TaskCanceledException
                                   or JsonException or UnauthorizedAccessException)
        {
            // Only the listed exception types are caught; any other exception leaves Run without a
            // result file being written.
            say("Failed: " + e.Message);
            result = new Result(Now(), false, e.Message, fetched, patched);
        }

        // Reached on success and on a caught failure alike, so the launcher always finds a fresh
        // result after these steps.
        Directory.CreateDirectory(Path.Combine(dataPath, "vspt"));
        File.WriteAllText(Path.Combine(dataPath, "vspt", "setup-result.json"),
            JsonSerializer.Serialize(result, Indented));
        // The pause happens only on failure, only when asked for, and never when the launcher
        // itself restarts the game.
        if (!result.Ok && options.ContainsKey("pause-on-error") && !options.ContainsKey("restart-from-launcher"))
            Install.WaitForEnter("Press Enter to start the game again.");
        return result.Ok ? 0 : 1;
    }

    /// <summary>A result the launcher reads, for a failure that happened before the patcher got as far as patching.</summary>
    internal static void WriteResult(string dataFolder, bool ok, string message)
    {
        // Same folder, file and layout as Run, with an empty Fetched list and Patched false.
        var dataPath = Path.GetFullPath(dataFolder);
        Directory.CreateDirectory(Path.Combine(dataPath, "vspt"));
        File.WriteAllText(Path.Combine(dataPath, "vspt", "setup-result.json"),
            JsonSerializer.Serialize(new Result(Now(), ok, message, Array.Empty<string>(), false), Indented));
    }

    // The launcher shows this as it stands, capitalised.
    private static string Summary(List<string> fetched, bool patched)
    {
        // With fetched ["a 1.2.0"] and patched true this yields "Downloaded a 1.2.0, patched the
        // engine."
        var parts = fetched.Select(f => "downloaded " + f).ToList();
        if (patched) parts.Add("patched the engine");
        if (parts.Count == 0) return "Nothing to do.";
        var text = string.Join(", ", parts);
        return char.ToUpperInvariant(text[0]) + text[1..] + ".";
    }

    /// <summary>
    /// Round-trip format in UTC with the invariant culture, so the timestamp does not depend on the
    /// machine's locale.
    /// </summary>
    private static string Now() => DateTime.UtcNow.ToString("o", System.Globalization.CultureInfo.InvariantCulture);

    private sealed record ModSpec(string Id, string MinVersion);

    // Unset components count as 0, so a mod that says 1.2 meets a minimum of 1.2.0.
    private static Version Full(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));

    private static List<ModSpec> Parse(string list) => list.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Select(item =>
        {
            var parts = item.Split('@');
            if (parts.Length != 2 || !Version.TryParse(parts[1], out _))
                throw new PatchException($"--fetch wants id@version, found {item}.");
            return new ModSpec(parts[0], parts[1]);
        })
        .ToList();

    // The Mod DB answers GET api/v2/mods/install-information?gv=..&ids=.. with
    // data = { id: { fileUrl, fileName } }. VSPT_SETUP_SOURCE is a folder of the released
    // archives instead, for a setup run that must not reach out.
    private static async Task<string> Fetch(ModSpec spec, string gameVersion, string mods, Action<string> say)
    {
        // A non-empty value switches this spec to a local copy and no HTTP request is made.
        var source = Environment.GetEnvironmentVariable("VSPT_SETUP_SOURCE");
        if (source is { Length: > 0 })
            return FetchLocal(spec, source, mods, say);

        // A new client for each spec, disposed when the method returns.
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        // The user agent carries the assembly version, or "0" when the assembly has none.
        http.DefaultRequestHeaders.UserAgent.ParseAdd("vspt-setup/" + (typeof(Setup).Assembly.GetName().Version?.ToString() ?? "0"));

        var query = "gv=" + Uri.EscapeDataString(gameVersion) + "&ids=" + Uri.EscapeDataString(spec.Id);
        var queried = new Uri(ModDb, "api/v2/mods/install-information?" + query);
        say($"Asking the Mod DB for {spec.Id}...");
        using var answer = JsonDocument.Parse(await http.GetStringAsync(queried).ConfigureAwait(false));
        var top = answer.RootElement;

        // A non-empty error string from the Mod DB stops the setup at once.
        var error = Property(top, "error");
        if (error is { Length: > 0 })
            throw new PatchException($"The Mod DB said: {error}");

        // Keys in data may carry an "@version" suffix, so only the part before '@' is compared,
        // ignoring case. With no match FirstOrDefault yields a default property whose Value is
        // Undefined, which the check below turns into a failure.
        var item = Element(top, "data") is { ValueKind: JsonValueKind.Object } data
            ? data.EnumerateObject().FirstOrDefault(p => string.Equals(p.Name.Split('@')[0], spec.Id, StringComparison.OrdinalIgnoreCase)).Value
            : default;
        if (item.ValueKind != JsonValueKind.Object
            || Property(item, "fileUrl") is not { Length: > 0 } fileUrl
            || Property(item, "fileName") is not { Length: > 0 } fileName)
        {
            // errorCode is only read from an object item; the code 4041 gets its own wording, and
            // any other or missing code is shown as it stands.
            var code = item.ValueKind == JsonValueKind.Object ? Element(item, "errorCode") : default;
            var why = code.ValueKind == JsonValueKind.Number && code.GetInt32() == 4041
                ? "no release of it for this game version"
                : $"error {code}";
            throw new PatchException($"The Mod DB has {why}: {spec.Id}, Vintage Story {gameVersion}.");
        }
        // Keeping only the file name part of the server's name means the target always stays
        // directly inside the mods folder.
        fileName = Path.GetFileName(fileName);

        Directory.CreateDirectory(mods);
        var target = Path.Combine(mods, fileName);
        var partial = target + ".part";
        say($"Downloading {fileName}...");
        // fileUrl is resolved against the Mod DB address, and reading only the headers first lets
        // the body stream to disk instead of being held in memory.
        using var response = await http.GetAsync(new Uri(ModDb, fileUrl), HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var total = response.Content.Headers.ContentLength;
        await using var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        // The output is closed at the end of this block, so CheckZip opens a complete, flushed
        // file.
        await using (var output = File.Create(partial))
        {
            var buffer = new byte[65536];
            long done = 0;
            var lastPercent = -1;
            var clock = System.Diagnostics.Stopwatch.StartNew();
            int read;
            while ((read = await input.ReadAsync(buffer).ConfigureAwait(false)) > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, read)).ConfigureAwait(false);
                done += read;
                // percent stays -1 when the length is unknown or zero. A line is printed when the
                // tens digit changes or five seconds have passed: 9% to 10% prints, 10% to 11%
                // does not, and with an unknown length only the clock triggers.
                var percent = total is > 0 ? (int)(done * 100 / total.Value) : -1;
                if (percent / 10 != lastPercent / 10 || clock.ElapsedMilliseconds > 5000)
                {
                    say(total is > 0 ? $"  {percent} % of {total.Value / 1048576.0:F0} MB" : $"  {done / 1048576.0:F0} MB");
                    lastPercent = percent;
                    clock.Restart();
                }
            }
        }

        // CheckZip deletes the part file and throws when the archive is not usable, so the move
        // only ever happens for a verified archive.
        var version = CheckZip(partial, spec);
        File.Move(partial, target, overwrite: true);
        say($"Installed {spec.Id} {version}.");
        return $"{spec.Id} {version}";
    }

    private static string FetchLocal(ModSpec spec, string source, string mods, Action<string> say)
    {
        // The last archive by name is the one taken.
        var archive = Directory.GetFiles(source, $"{spec.Id}_*.zip").OrderBy(f => f, StringComparer.Ordinal).LastOrDefault()
            ?? throw new PatchException($"VSPT_SETUP_SOURCE has no {spec.Id}_*.zip in {source}.");
        say($"Copying {Path.GetFileName(archive)} from {source} (VSPT_SETUP_SOURCE)...");
        Directory.CreateDirectory(mods);
        // The copy goes through the same part-file, verify and rename path as a download.
        var copied = Path.Combine(mods, Path.GetFileName(archive) + ".part");
        File.Copy(archive, copied, overwrite: true);
        var version = CheckZip(copied, spec);
        File.Move(copied, Path.Combine(mods, Path.GetFileName(archive)), overwrite: true);
        say($"Installed {spec.Id} {version}.");
        return $"{spec.Id} {version}";
    }

    // Two copies of the same mod is how a setup ends with the game loading the old one: the new zip is
    // taken in and the old one stays, so every start sees the same old release again.
    private static void RemoveOlder(string id, string mods, Action<string> say)
    {
        // Every zip in the mods folder is opened; only those whose modid matches ignoring case and
        // whose version before any '-' or '+' parses are counted. With 1.2.0 and 1.3.0-rc, the
        // 1.3.0-rc zip is kept and 1.2.0 is deleted; a zip whose version does not parse is never
        // deleted.
        var found = new List<(string Path, Version Version)>();
        foreach (var zip in Directory.GetFiles(mods, "*.zip"))
        {
            var info = ReadModInfo(zip);
            if (info is not (var modId, var version) || !string.Equals(modId, id, StringComparison.OrdinalIgnoreCase))
                continue;
            if (Version.TryParse(version.Split('-', '+')[0], out var parsed))
                found.Add((zip, parsed));
        }
        // The sort is stable, so with two zips of equal version the one Directory.GetFiles lists
        // first is kept.
        foreach (var older in found.OrderByDescending(c => c.Version).Skip(1))
        {
            // A failed delete is only reported, so the setup carries on to the next spec and to
            // patching.
            try
            {
                File.Delete(older.Path);
                say($"Removed the older {Path.GetFileName(older.Path)}.");
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                say($"Could not remove the older {Path.GetFileName(older.Path)} ({e.Message}); the game loads the newer one.");
            }
        }
    }

    // The mod id and version of a mod zip's modinfo.json; null where the zip cannot be read or is not one.
    private static (string Id, string Version)? ReadModInfo(string path)
    {
        try
        {
            // A file that is not a zip, has no modinfo.json, has unparsable JSON or has no string
            // modid gives null and is ignored by RemoveOlder.
            using var archive = ZipFile.OpenRead(path);
            using var modinfo = archive.GetEntry("modinfo.json")?.Open();
            if (modinfo is null) return null;
            // Trailing commas and comments are accepted, so modinfo files are read leniently here
            // and in CheckZip.
            using var document = JsonDocument.Parse(modinfo, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
            return Property(document.RootElement, "modid") is { } mid
                ? (mid, Property(document.RootElement, "version") ?? "0.0.0")
                : null;
        }
        catch (Exception e) when (e is IOException or InvalidDataException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    // Reads a downloaded mod's modinfo.json from the archive and checks its id and version.
    private static string CheckZip(string path, ModSpec spec)
    {
        try
        {
            // A file that is not a zip also throws InvalidDataException from OpenRead, so it is
            // deleted by the catch below as well.
            using var archive = ZipFile.OpenRead(path);
            using var modinfo = (archive.GetEntry("modinfo.json")
                ?? throw new InvalidDataException("it has no modinfo.json")).Open();
            using var document = JsonDocument.Parse(modinfo, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
            var id = Property(document.RootElement, "modid")
                ?? throw new InvalidDataException("its modinfo.json has no modid");
            var version = Property(document.RootElement, "version") ?? "0.0.0";
            if (!string.Equals(id, spec.Id, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"it is {id}, not {spec.Id}");
            // Only the part before '-' or '+' is compared against MinVersion, as RemoveOlder reads it:
            // with a minimum of 1.2.0, "1.2.0-pre.1" and "1.2.0+build" pass as 1.2.0, and "1.1.9" or a
            // missing version ("0.0.0") fails.
            if (!(Version.TryParse(version.Split('-', '+')[0], out var parsed) && Full(parsed) >= Full(Version.Parse(spec.MinVersion))))
                throw new InvalidDataException($"it is version {version}, and VSPT needs {spec.MinVersion} or later. Try again once the Mod DB has it");
            return version;
        }
        catch (InvalidDataException e)
        {
            // Do not leave a file that is not a mod where a later setup run trusts it.
            File.Delete(path);
            // The rethrown exception is still an InvalidDataException, so Run's catch records it
            // as the setup's failure message.
            throw new InvalidDataException($"The download of {spec.Id} is not usable: {e.Message}.", e);
        }
    }

    // A property by name in any case; default where the element is not an object or has no such property.
    private static JsonElement Element(JsonElement element, string name)
        => element.ValueKind == JsonValueKind.Object
            ? element.EnumerateObject().FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)).Value
            : default;

    /// <summary>
    /// Only string values count, so a numeric "version" reads as null and callers fall back to
    /// "0.0.0".
    /// </summary>
    private static string? Property(JsonElement element, string name) => Element(element, name) is { ValueKind: JsonValueKind.String } text
        ? text.GetString() : null;
}
