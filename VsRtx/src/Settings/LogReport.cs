/*
 * Collects diagnostics into one zip for sharing. Plan picks the files that exist, in order: the
 * current logs, the logs of the newest archived session directories, and the CSVs tied to a known
 * session, newest session first, followed by the patcher's files. Write takes that list and reads
 * each file through a share that lets the client keep writing. It cuts CSVs to their tails with
 * ReadCsvTail under one shared byte budget and redacts every text with Redact. It puts a summary
 * and the settings extract ahead of the files. The CSV order from Plan decides which CSVs keep
 * their room when the budget runs short.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json;

namespace VsRtx.Settings;

/// <summary>The client logs, the frame and memory CSVs and a settings extract, redacted for sharing.</summary>
public static class LogReport
{
    /// <summary>
    /// Cap on how many trailing bytes ReadShared keeps of a non-CSV file; anything before that is
    /// replaced by a marker line.
    /// </summary>
    public const long MaxFileBytes = 25165824L;
    /// <summary>
    /// Default CSV budget for Write and default MaxBytes of a CsvLog; each kind in CsvLogs sets its
    /// own smaller limit.
    /// </summary>
    public const long MaxCsvBytes = 16777216L;

    /// <summary>The files a report holds: the current logs, the logs of the newest archived sessions, the CSVs
    /// made during one of those sessions, and the patcher's own files.</summary>
    public static IReadOnlyList<ReportFile> Plan(string dataPath, int archives = 3)
    {
        ArgumentNullException.ThrowIfNull(dataPath);

        List<ReportFile> files = [];
        string logs = Path.Combine(dataPath, "Logs");
        // Add skips missing files, so a fresh install gives a short plan rather than an error.
        foreach (string log in new[] { "client-main.log", "client-debug.log", "client-crash.log", "server-main.log" })
        {
            Add(Path.Combine(logs, log), "Logs/" + log, files);
        }

        // The sessions a CSV can belong to: this one and the newest archived ones.
        List<(DateTime Start, string Session)> sessions = [];
        // The current session's start comes only from the live main log's first line; with no
        // readable time there, it isn't a session, and its CSVs attach to an older one or are
        // dropped.
        if (SessionStart(Path.Combine(logs, "client-main.log"), null) is { } current)
        {
            sessions.Add((current, "this session"));
        }

        string archive = Path.Combine(logs, "Archive");
        if (Directory.Exists(archive))
        {
            // Names sort newest first under ordinal comparison when they follow the timestamp
            // pattern SessionStart parses; archives caps how many are taken, and zero takes none.
            foreach (DirectoryInfo session in new DirectoryInfo(archive).GetDirectories()
                .OrderByDescending(d => d.Name, StringComparer.Ordinal).Take(archives))
            {
                foreach (string log in new[] { "client-main.log", "client-crash.log" })
                {
                    Add(Path.Combine(session.FullName, log), "Logs/Archive/" + session.Name + "/" + log, files);
                }

                // An archived session with neither a parsable name nor a parsable first log line
                // still adds its logs but claims no CSVs.
                if (SessionStart(Path.Combine(session.FullName, "client-main.log"), session.Name) is { } started)
                {
                    sessions.Add((started, "Archive/" + session.Name));
                }
            }
        }

        // Each CSV goes with the latest session that started before it was made; one made before all of them
        // is left out.
        List<(DateTime Start, int Kind, ReportFile File)> csvs = [];
        for (int kind = 0; kind < CsvLogs.Count; kind++)
        {
            string prefix = CsvLogs[kind].Prefix;
            foreach (string path in Directory.Exists(logs) ? Directory.GetFiles(logs, prefix + "*.csv") : [])
            {
                // The stamp is the text between the prefix and the extension; a file whose stamp
                // doesn't fit the pattern is skipped.
                string name = Path.GetFileName(path);

                // "vspt-frames-" doesn't contain "vspt-game-frames-", so each file fits one prefix.
                if (!DateTime.TryParseExact(name[prefix.Length..^".csv".Length], "yyyy-MM-dd_HH-mm-ss",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime made))
                {
                    continue;
                }

                (DateTime Start, string Session)[] began = sessions.Where(s => s.Start <= made).ToArray();
                // Example: sessions starting at 10:00 and 08:00 and a CSV made at 09:30 leave only
                // 08:00 in began, so the CSV joins that archived session.
                if (began.Length > 0)
                {
                    (DateTime Start, string Session) owner = began.MaxBy(s => s.Start);
                    // The session's start is kept beside the file only for the ordering below;
                    // kind is the index into CsvLogs.
                    csvs.Add((owner.Start, kind, new ReportFile(path, "Logs/" + name, CsvLogs[kind], owner.Session)));
                }
            }
        }

        // The newest session's CSVs first, then by kind and name.
        files.AddRange(csvs.OrderByDescending(c => c.Start).ThenBy(c => c.Kind).ThenBy(c => c.File.NameInZip, StringComparer.Ordinal).Select(c => c.File));
        // These come after every CSV, but Write doesn't charge them to the CSV budget, so their
        // place doesn't decide whether they're kept.
        Add(Path.Combine(dataPath, "vspt", "logs", "patcher.log"), "vspt/patcher.log", files);
        Add(Path.Combine(dataPath, "vspt", "setup-result.json"), "vspt/setup-result.json", files);
        Add(Path.Combine(dataPath, "ModConfig", "vspt.json"), "ModConfig/vspt.json", files);
        return files;
    }

    /// <summary>
    /// Existence is checked only now; a file deleted before Write reads it lands in the summary's
    /// could-not-be-read list.
    /// </summary>
    private static void Add(string source, string name, List<ReportFile> files)
    {
        if (File.Exists(source))
        {
            files.Add(new ReportFile(source, name));
        }
    }

    /// <summary>The moment a session started: the earlier of its archive directory's name and its main log's
    /// first line.</summary>
    private static DateTime? SessionStart(string clientMainLog, string? archiveName)
    {
        // Archive names use underscores between the time parts, unlike the hyphens in CSV names; a
        // null or unmatched name leaves only the log's time.
        DateTime? start = archiveName is null || !DateTime.TryParseExact(archiveName, "yyyy-MM-dd_HH_mm_ss",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime archived)
            ? null : archived;

        if (File.Exists(clientMainLog))
        {
            // The log is opened shared because the client may hold it open; an unreadable file
            // leaves the name's time as the result.
            try
            {
                using FileStream stream = new(clientMainLog, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                using StreamReader reader = new(stream, Encoding.UTF8);
                // Splitting into at most three fields keeps the date and time as the first two and
                // ignores the rest; an empty file gives one empty field and no time.
                string[] fields = (reader.ReadLine() ?? string.Empty).Split(' ', 3);
                if (fields.Length >= 2 && (DateTime.TryParseExact(fields[0] + " " + fields[1], "d.M.yyyy HH:mm:ss",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime started) ||
                    DateTime.TryParseExact(fields[0] + " " + fields[1], "d.M.yyyy HH:mm:ss",
                    CultureInfo.CurrentCulture, DateTimeStyles.None, out started)))
                {
                    // The earlier of the two.
                    start = start is { } then && then < started ? then : started;
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
            }
        }

        // Null when neither the name nor the log gives a time.
        return start;
    }

    /// <summary>Replaces the user's home directory and the account name after a Users separator with
    /// placeholders.</summary>
    public static string Redact(string text, string userProfile, string userName)
    {
        ArgumentNullException.ThrowIfNull(text);

        string result = text;

        // The home directory as written, with forward slashes, and with escaped back slashes.
        if (!string.IsNullOrEmpty(userProfile))
        {
            // Trailing separators are trimmed so the profile matches whether a path continues
            // after it or ends there.
            string profile = userProfile.TrimEnd('\\', '/');
            // The plain spelling goes first; the escaped form with doubled back slashes doesn't
            // contain it, so the third replacement still finds that form. Matching ignores case.
            result = result.Replace(profile, "%USERPROFILE%", StringComparison.OrdinalIgnoreCase)
                .Replace(profile.Replace('\\', '/'), "%USERPROFILE%", StringComparison.OrdinalIgnoreCase)
                .Replace(profile.Replace("\\", "\\\\", StringComparison.Ordinal), "%USERPROFILE%", StringComparison.OrdinalIgnoreCase);
        }

        // The account name alone after a Users separator, for paths outside the home directory's spellings.
        if (!string.IsNullOrEmpty(userName))
        {
            // The third separator is the escaped back slash as JSON text writes it; this step
            // replaces the name only right after Users and leaves its other occurrences alone.
            foreach (string separator in new[] { "\\", "/", "\\\\" })
            {
                result = result.Replace("Users" + separator + userName, "Users" + separator + "%USERNAME%", StringComparison.OrdinalIgnoreCase);
            }
        }

        return result;
    }

    /// <summary>The client settings the extract keeps, in the order it lists them.</summary>
    public static IReadOnlyList<string> ClientSettingsKeys { get; } =
    [
        "gameWindowMode", "maxTextureAtlasWidth", "maxTextureAtlasHeight", "viewDistance",
        "maxFps", "vsyncMode", "windowBorder", "fieldOfView", "shadowMapQuality", "ssaoQuality",
        "godRays", "chunkVerticesUploadRateLimiter", "guiScale", "lodBias", "lodBiasFar",
        "gammaLevel", "brightnessLevel", "smoothShadows", "bloom", "highQualityAnimations",
    ];

    /// <summary>The CSV kinds the client writes, with the column their time is in, the comment giving its
    /// ticks per second, the time window a report keeps and the most bytes it takes.</summary>
    public static IReadOnlyList<CsvLog> CsvLogs { get; } =
    [
        new CsvLog("vspt-frames-", "start_qpc", "qpc_frequency", TimeSpan.FromMinutes(1), 4194304L),
        new CsvLog("vspt-game-frames-", "end_qpc", "qpc_frequency", TimeSpan.FromMinutes(1), 2097152L),
        new CsvLog("vspt-ram-", "seconds", null, TimeSpan.FromHours(1), 1048576L),
    ];

    /// <summary>The listed settings out of the settings file, one "key: value" line each, as the file writes
    /// them.</summary>
    public static string ClientSettingsExtract(string json)
    {
        // Ordinal keys: setting names must match the file's property names exactly, case included.
        Dictionary<string, string> found = new(StringComparer.Ordinal);
        // A JSON error becomes a single line in the extract instead of failing the whole report.
        try
        {
            using JsonDocument document = JsonDocument.Parse(json, new JsonDocumentOptions
            {
                CommentHandling = JsonCommentHandling.Skip,
                AllowTrailingCommas = true,
            });
            // Starting at depth 0 lets Collect read the root and three levels of nested objects.
            Collect(document.RootElement, found, 0);
        }
        catch (JsonException exception)
        {
            return "clientsettings.json could not be read: " + exception.Message + "\n";
        }

        StringBuilder text = new();
        // Lines follow ClientSettingsKeys' order, not the file's; a key that is absent or holds an
        // array, object or null gets no line.
        foreach (string key in ClientSettingsKeys)
        {
            if (found.TryGetValue(key, out string? value))
            {
                text.Append(key).Append(": ").Append(value).Append('\n');
            }
        }

        return text.ToString();
    }

    /// <summary>Walks nested objects up to three levels below the root, taking the listed settings' string,
    /// number and boolean values.</summary>
    private static void Collect(JsonElement element, Dictionary<string, string> found, int depth)
    {
        // Arrays are never entered and a non-object root yields nothing; at depth 4 and below
        // Collect returns at once, so a key nested that far is ignored.
        if (element.ValueKind != JsonValueKind.Object || depth > 3)
        {
            return;
        }

        foreach (JsonProperty property in element.EnumerateObject())
        {
            if (property.Value.ValueKind == JsonValueKind.Object)
            {
                // Nested objects are walked before later siblings, so the first occurrence is the
                // first in document order, however deep.
                Collect(property.Value, found, depth + 1);
            }
            else if (ClientSettingsKeys.Contains(property.Name)
                && property.Value.ValueKind is JsonValueKind.String or JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False)
            {
                // The first occurrence wins.
                found.TryAdd(property.Name, property.Value.ToString());
            }
        }
    }

    /// <summary>The zip: a summary, the redacted client settings extract, and each file redacted, CSVs cut to
    /// their tails. A file that can't be read is named in the summary with the reason. CSVs share one byte
    /// budget in plan order; once it's spent, the rest are left out. The zip is written beside the target and
    /// moved over it.</summary>
    public static void Write(string zipPath, string summary, string? clientSettingsJson,
        IEnumerable<ReportFile> files, string userProfile, string userName, long csvBudget = MaxCsvBytes)
    {
        ArgumentNullException.ThrowIfNull(zipPath);
        ArgumentNullException.ThrowIfNull(summary);
        ArgumentNullException.ThrowIfNull(files);

        // The target's directory is created first, since the .part file is written beside it.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(zipPath))!);

        // Because the zip is built in a separate file and moved at the end, a report that fails
        // partway never replaces an existing zip, and the .part file stays behind.
        string part = zipPath + ".part";
        // omitted lists files that failed to read; csvLines gets one summary line per CSV,
        // whether kept or left out.
        List<string> omitted = [], csvLines = [];
        using (FileStream stream = new(part, FileMode.Create, FileAccess.Write))
        using (ZipArchive zip = new(stream, ZipArchiveMode.Create))
        {
            // Texts are held until all files are read because the summary, which lists what failed
            // or was cut, must be the zip's first entry.
            List<(string Name, string Text)> written = [];
            foreach (ReportFile file in files)
            {
                try
                {
                    if (file.Csv is null)
                    {
                        // Non-CSV files draw nothing from csvBudget.
                        written.Add((file.NameInZip, Redact(ReadShared(file.Source), userProfile, userName)));
                    }
                    else if (csvBudget <= 0)
                    {
                        // Plan puts the newest session's CSVs first, so once the budget reaches
                        // zero or below, the older sessions' CSVs are the ones reduced to this
                        // line.
                        csvLines.Add(file.NameInZip + " (" + file.Session + "): left out, the report's " +
                            "room for CSVs went to newer ones");
                    }
                    else
                    {
                        // The kind's limit shrinks to what's left: with 3,000,000 bytes left, a
                        // frames CSV with limit 4,194,304 is read with MaxBytes 3,000,000. Header
                        // and comment lines sit outside MaxBytes.
                        CsvTail tail = ReadCsvTail(file.Source, file.Csv with { MaxBytes = Math.Min(file.Csv.MaxBytes, csvBudget) });
                        // The whole kept text is charged before redaction, header included, so the
                        // budget can fall below zero and shut out the CSVs that follow.
                        csvBudget -= Encoding.UTF8.GetByteCount(tail.Text);
                        written.Add((file.NameInZip, Redact(tail.Text, userProfile, userName)));
                        csvLines.Add(file.NameInZip + " (" + file.Session + "): " + Describe(tail));
                    }
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    // A vanished or locked file is named with the exception's message, which is
                    // redacted with the rest of the summary; a CSV that fails here costs no
                    // budget.
                    omitted.Add(file.NameInZip + ": " + exception.Message);
                }
            }

            // csvLines is empty only when the plan held no CSVs at all.
            string body = summary +
                (csvLines.Count == 0
                    ? "\nFrame and memory CSVs: none for these sessions\n"
                    : "\nFrame and memory CSVs, the end of each:\n" + string.Join("\n", csvLines) + "\n") +
                (omitted.Count == 0 ? string.Empty : "\nCould not be read:\n" + string.Join("\n", omitted) + "\n");
            // Redacting the whole body covers paths in the caller's summary and in exception
            // messages.
            Put(zip, "summary.txt", Redact(body, userProfile, userName));
            if (clientSettingsJson is not null)
            {
                Put(zip, "clientsettings-extract.txt",
                    Redact(ClientSettingsExtract(clientSettingsJson), userProfile, userName));
            }

            foreach ((string name, string text) in written)
            {
                Put(zip, name, text);
            }
        }

        // Overwriting replaces any earlier zip of the same name.
        File.Move(part, zipPath, true);
    }

    /// <summary>The zip's file name for a moment.</summary>
    public static string FileName(DateTime when) => "vspt-report-" + when.ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture) + ".zip";

    private static void Put(ZipArchive zip, string name, string text)
    {
        using Stream entry = zip.CreateEntry(name, CompressionLevel.Optimal).Open();
        // UTF-8 without a byte order mark, so each entry starts directly with its text.
        byte[] bytes = new UTF8Encoding(false).GetBytes(text);
        entry.Write(bytes, 0, bytes.Length);
    }

    /// <summary>A CSV's header and comment lines followed by its newest whole rows, within the kind's byte
    /// limit and its time window before the last row.</summary>
    /// <remarks>A row's time is its time column divided by the ticks per second its header comment gives, or
    /// taken as seconds when the kind has no such comment.</remarks>
    public static CsvTail ReadCsvTail(string path, CsvLog kind)
    {
        ArgumentNullException.ThrowIfNull(path);
        ArgumentNullException.ThrowIfNull(kind);

        // Shared, since the client may still be writing it.
        using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        // The length is read once; rows the client appends afterward fall outside this read.
        long total = stream.Length;
        // The header, its comment lines and the first data row must lie within the first 64 KiB to
        // be found.
        byte[] head = new byte[(int)Math.Min(total, 64 * 1024)];
        stream.ReadExactly(head);

        // The header line and the comment lines after it; the first data row gives the file's first time.
        StringBuilder keep = new();
        // A kind without a ticks comment counts its time column in seconds, with divisor 1;
        // otherwise every time stays null until the comment is found.
        double? ticks = kind.TicksPerSecond is null ? 1 : null, first = null;
        int time = -1, start = 0;
        while (true)
        {
            // Only complete lines count; a header still being written ends the scan.
            int end = Array.IndexOf(head, (byte)'\n', start);
            if (end < 0)
            {
                break;
            }

            string line = Encoding.UTF8.GetString(head, start, end + 1 - start);
            // Breaking here leaves start at the first data row's byte offset; if no data row is
            // found, start is just past the last complete header or comment line.
            if (start > 0 && !line.StartsWith('#'))
            {
                first = Seconds(line);
                break;
            }

            if (start == 0)
            {
                // A header without the time column leaves time at -1, so no row gets a time and
                // nothing is cut by the window.
                time = Array.IndexOf(line.TrimEnd().Split(','), kind.TimeColumn);
            }
            else if (kind.TicksPerSecond is not null && line.StartsWith("# " + kind.TicksPerSecond + "=", StringComparison.Ordinal)
                && double.TryParse(line[(kind.TicksPerSecond.Length + 3)..], NumberStyles.Float, CultureInfo.InvariantCulture, out double read) && read > 0)
            {
                // The text after the comment's equals sign is parsed, and its line break passes
                // because NumberStyles.Float allows trailing white space; a value of zero or below
                // leaves ticks null.
                ticks = read;
            }

            keep.Append(line);
            start = end + 1;
        }

        // The last MaxBytes of the rows, from the first whole row in them to the end of the last complete one.
        long from = Math.Max(start, total - kind.MaxBytes);
        // Reading one byte before from shows whether from already begins a row: if that byte is a
        // newline, align is 1 and the row is kept whole.
        long origin = from > start ? from - 1 : from;
        byte[] rest = new byte[total - origin];
        stream.Seek(origin, SeekOrigin.Begin);
        stream.ReadExactly(rest);
        // A partial row at the front is skipped; with no newline in rest, align and aligned are
        // both 0 and the body is empty.
        int align = from > start ? Array.IndexOf(rest, (byte)'\n') + 1 : 0;
        // Ending after the last newline drops a row still being written; a newline byte never
        // occurs inside a multibyte UTF-8 character, so cutting there never splits one.
        int aligned = Math.Max(align, Array.LastIndexOf(rest, (byte)'\n') + 1);
        string body = Encoding.UTF8.GetString(rest, align, aligned - align);

        // Where each row starts.
        List<int> rowStarts = [];
        // body is empty or ends in a newline, so IndexOf always finds one and the loop stops
        // exactly at body.Length.
        for (int at = 0; at < body.Length; at = body.IndexOf('\n', at) + 1)
        {
            rowStarts.Add(at);
        }

        // Rows older than the window before the last row, or without a time, are left out.
        double? last = rowStarts.Count > 0 ? Seconds(Line(rowStarts.Count - 1)) : null;
        int cutRow = 0;
        // Example: rows at 0, 30, 70 and 100 seconds with a 60-second window give threshold 40, so
        // rows 0 and 30 are skipped. Untimed rows are skipped only before the first row inside the
        // window; the last row always stays.
        while (last is { } newest && cutRow < rowStarts.Count - 1
            && !(Seconds(Line(cutRow)) is { } clock && clock >= newest - kind.Window.TotalSeconds))
        {
            cutRow++;
        }

        int cut = rowStarts.Count > 0 ? rowStarts[cutRow] : 0;
        // Bytes of rows between the first data row and the first kept row, dropped by MaxBytes or
        // by the window; origin + align is the file offset where body starts.
        long cutBytes = (origin + align + Encoding.UTF8.GetByteCount(body.AsSpan(0, cut))) - start;
        // If the head ended before any data row, the body's first row gives the file's first time
        // only when nothing was cut.
        first ??= cutBytes == 0 && rowStarts.Count > 0 ? Seconds(Line(0)) : null;
        double? firstKeptTime = rowStarts.Count > 0 ? Seconds(Line(cutRow)) : null;

        // Seconds spans the file's first data row to the last row; it is null when either time is
        // missing.
        return new CsvTail(keep + body[cut..], rowStarts.Count - cutRow, total, cutBytes,
            last is { } l && first is { } f ? l - f : null, last is { } n && firstKeptTime is { } s ? n - s : null);

        // A row's text, newline included, from its start to the next row's start.
        string Line(int i) => body[rowStarts[i]..(i + 1 < rowStarts.Count ? rowStarts[i + 1] : body.Length)];

        double? Seconds(string row)
        {
            string[] fields = row.TrimEnd().Split(',');
            // time and ticks are read at call time, so the first data row has a time only if the
            // ticks comment came before it.
            return time >= 0 && time < fields.Length && ticks is { } per
                && double.TryParse(fields[time], NumberStyles.Float, CultureInfo.InvariantCulture, out double raw)
                ? raw / per : null;
        }
    }

    private static string Describe(CsvTail tail)
    {
        string MiB(long bytes) => (bytes / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture) + " MiB";
        string Seconds(double seconds) => seconds.ToString("N0", CultureInfo.InvariantCulture) + " s";
        string rows = tail.Rows.ToString("N0", CultureInfo.InvariantCulture) + (tail.Rows == 1 ? " row" : " rows");
        // The checks run from an empty file, to a header without rows, to a file kept whole, then
        // to a cut file with or without known times.
        if (tail.Bytes == 0)
        {
            return "empty";
        }

        if (tail.Rows == 0 && tail.CutBytes == 0)
        {
            return "no rows";
        }

        if (tail.CutBytes == 0)
        {
            return "all of it, " + rows + (tail.Seconds is { } whole ? " over " + Seconds(whole) : string.Empty);
        }

        if (tail.Seconds is not { } of || tail.KeptSeconds is not { } kept)
        {
            return "the last " + rows + "; the " + MiB(tail.CutBytes) + " before left out";
        }

        // Example: of 3,600, kept 60, 600 rows and 2,097,152 bytes cut give "the last 60 s of
        // 3,600 s, 600 rows; the 3,540 s before (2.0 MiB) left out".
        return "the last " + Seconds(kept) + " of " + Seconds(of) + ", " + rows +
            "; the " + Seconds(of - kept) + " before (" + MiB(tail.CutBytes) + ") left out";
    }

    /// <summary>The file as it stands, its beginning left out past the limit, read through a share that
    /// doesn't shut out a writer.</summary>
    private static string ReadShared(string path)
    {
        using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        // Example: a 30,000,000-byte log gives beginning 4,834,176, so the last 25,165,824 bytes
        // are read behind a marker line; smaller files are read whole without one.
        long beginning = Math.Max(0, stream.Length - MaxFileBytes);
        stream.Seek(beginning, SeekOrigin.Begin);
        using StreamReader reader = new(stream, Encoding.UTF8);
        string text = reader.ReadToEnd();
        return beginning == 0 ? text : "[the first " + beginning.ToString(CultureInfo.InvariantCulture) + " bytes are left out]\n" + text;
    }
}
