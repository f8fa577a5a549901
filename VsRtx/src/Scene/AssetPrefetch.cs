/*
 * Warms the operating system's file cache by reading asset files once in the background and
 * logging how much was read. Start runs Run on a task, at most one run at a time. Run lists the
 * game's assets and the enabled mods' assets through Collect and EnabledModFolders, and sorts them
 * by folder order. A pool of low-priority threads then claims files one index at a time and reads
 * each to its end, keeping only the byte count. ReadFile does the same for one named file on a
 * task of its own, and setting VS_RTX_PREFETCH to 0 turns both off before any work starts.
 */
using System.Globalization;
using System.Text.Json;

namespace VsRtx.Scene;

/// <summary>
/// Reads the game's asset folder into the file cache in the background, before
/// anything asks for it, so the first world does not wait for the disk.
///
/// The bytes it reads are the ones the game is about to read anyway; only the
/// order and the time change.
/// </summary>
internal static class AssetPrefetch
{
    private const string LogPrefix = "[vspt] ";
    /// <summary>
    /// Guards running, so two calls to Start that race cannot both see no task and both launch a
    /// run.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// The last run started; once it has completed, it no longer blocks a new run.
    /// </summary>
    private static Task? running;

    /// <summary>
    /// The folders in the order they are read, since that is the order they are
    /// wanted in.
    /// </summary>
    private static readonly string[] Order =
    {
        "blocktypes", "itemtypes", "entities", "lang", "config", "patches",
        "worldproperties", "recipes", "worldgen", "shapes", "textures",
        "dialog", "shaders", "shaderincludes", "sounds",
    };

    public static void Start(Vintagestory.API.Common.ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(logger);
        if (Environment.GetEnvironmentVariable("VS_RTX_PREFETCH") == "0") return;

        lock (Gate)
        {
            // A run that is still going makes a second Start do nothing; a run that has completed,
            // however it ended, lets a new one begin.
            if (running is { IsCompleted: false }) return;
            running = Task.Run(() => Run(logger));
        }
    }

    /// <summary>
    /// Reads one file into the file cache, in the background, and says how much
    /// it read and how long that took. Off with VS_RTX_PREFETCH=0 like the rest.
    /// </summary>
    public static void ReadFile(Vintagestory.API.Common.ILogger logger, string path)
    {
        ArgumentNullException.ThrowIfNull(logger);
        // A null path is ignored rather than thrown on, unlike a null logger.
        if (path is null || Environment.GetEnvironmentVariable("VS_RTX_PREFETCH") == "0") return;
        // Checked before the task is queued; a file that vanishes afterwards shows up as an
        // IOException in the catch below.
        if (!File.Exists(path)) return;

        _ = Task.Run(() =>
        {
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                // Sharing read, write and delete keeps this handle from blocking anything else
                // that opens, rewrites or removes the same file in the meantime.
                using var file = File.OpenHandle(path, FileMode.Open, FileAccess.Read,
                    FileShare.Read | FileShare.Write | FileShare.Delete, FileOptions.SequentialScan);
                var buffer = new byte[1024 * 1024];
                // Each read lands at offset total, so the loop walks the file from start to end
                // and stops when a read returns 0; the buffer is overwritten every time and only
                // the count is kept.
                long total = 0;
                int n;
                while ((n = RandomAccess.Read(file, buffer, total)) > 0) total += n;
                logger.Notification(
                    LogPrefix + "Asset prefetch: " + Path.GetFileName(path) +
                    ", " + (total / 1048576.0).ToString("F0", CultureInfo.InvariantCulture) +
                    " MB, read into the file cache in " +
                    stopwatch.Elapsed.TotalSeconds.ToString("F1", CultureInfo.InvariantCulture) + " s.");
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                logger.Notification(
                    LogPrefix + "Asset prefetch: " + path + " could not be read (" + exception.Message + ").");
            }
        });
    }

    /// <summary>
    /// Touches every file under the assets folders of the game and of the enabled
    /// mods, in the background, on several low-priority threads.
    ///
    /// The bytes only arrive in the operating system's file cache when something
    /// reads them. Done first, while the world is being set up anyway, the rest
    /// of the loading then finds the files there. Off with VS_RTX_PREFETCH=0.
    /// </summary>
    private static void Run(Vintagestory.API.Common.ILogger logger)
    {
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        var files = new List<(int Order, string Path)>();
        try
        {
            // Collect and EnabledModFolders are enumerated inside this try, since the mod folder
            // iterator only runs here; any listing failure abandons the whole run.
            Collect(Vintagestory.API.Config.GamePaths.AssetsPath, files);
            foreach (var folder in EnabledModFolders())
                Collect(Path.Combine(folder, "assets"), files);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            logger.Notification(LogPrefix + "Asset prefetch: not run (" + exception.Message + ").");
            return;
        }

        // Sorts by index into Order and then by ordinal path, so every blocktypes file comes
        // before every shapes file and the reading order is the same from run to run.
        files.Sort(static (a, b) => a.Order != b.Order ? a.Order.CompareTo(b.Order) : string.CompareOrdinal(a.Path, b.Path));

        var listed = stopwatch.Elapsed.TotalMilliseconds;
        // Twice the processor count, kept within 8 to 32: 2 processors give 8 threads, 6 give 12
        // and 20 give 32.
        var threads = Math.Clamp(Environment.ProcessorCount * 2, 8, 32);
        // Starts at -1 because each worker takes the value returned by Interlocked.Increment; the
        // first claim is index 0 and every index goes to exactly one worker.
        int next = -1;
        long bytes = 0;
        int failed = 0;

        var workers = new Thread[threads];
        for (int i = 0; i < threads; i++)
        {
            workers[i] = new Thread(() =>
            {
                // Each thread has its own 256 KB buffer, and the bytes read into it are never
                // looked at.
                var buffer = new byte[256 * 1024];
                int index;
                // After sorting, the list is only read, so the workers share it without a lock; a
                // worker stops once its claimed index reaches files.Count.
                while ((index = Interlocked.Increment(ref next)) < files.Count)
                {
                    try
                    {
                        using var file = File.OpenHandle(files[index].Path, FileMode.Open, FileAccess.Read,
                            FileShare.Read | FileShare.Write | FileShare.Delete, FileOptions.SequentialScan);
                        long total = 0;
                        int n;
                        while ((n = RandomAccess.Read(file, buffer, total)) > 0) total += n;
                        // The totals are added atomically because every worker writes the same
                        // counters.
                        Interlocked.Add(ref bytes, total);
                    }
                    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                    {
                        Interlocked.Increment(ref failed);
                    }
                }
            })
            { IsBackground = true, Priority = ThreadPriority.BelowNormal, Name = "vspt asset prefetch " + i.ToString(CultureInfo.InvariantCulture) };
            workers[i].Start();
        }
        // Background threads do not keep the process alive at exit, and Join holds back the
        // summary below until every worker has finished.
        foreach (var worker in workers) worker.Join();

        // The file count is the files listed minus those that failed, and the MB figure is bytes
        // divided by 1048576.
        logger.Notification(LogPrefix + "Asset prefetch: " +
            (files.Count - failed).ToString(CultureInfo.InvariantCulture) + " files, " +
            (bytes / 1048576.0).ToString("F0", CultureInfo.InvariantCulture) + " MB read into the file cache in " +
            stopwatch.Elapsed.TotalSeconds.ToString("F1", CultureInfo.InvariantCulture) + " s on " +
            threads.ToString(CultureInfo.InvariantCulture) + " threads (listed in " +
            listed.ToString("F0", CultureInfo.InvariantCulture) + " ms" +
            (failed > 0 ? ", " + failed.ToString(CultureInfo.InvariantCulture) + " could not be read" : "") +
            "). VS_RTX_PREFETCH=0 leaves it out.");
    }

    private static void Collect(string assets, List<(int, string)> into)
    {
        // A missing assets folder, such as in a mod that has none, adds nothing.
        if (!Directory.Exists(assets)) return;
        // Expects the layout assets/<domain>/<kind>/..., for example assets/game/blocktypes/....
        foreach (var domain in Directory.EnumerateDirectories(assets))
            foreach (var kind in Directory.EnumerateDirectories(domain))
            {
                // The kind folder's position in Order becomes its sort key, and folders not named
                // in Order are never read.
                var n = Array.IndexOf(Order, Path.GetFileName(kind));
                if (n < 0) continue;
                foreach (var file in Directory.EnumerateFiles(kind, "*", SearchOption.AllDirectories))
                    into.Add((n, file));
            }
    }

    /// <summary>
    /// The folders under the mods folder that have a modinfo.json and are not
    /// on the client settings' list of disabled mods.
    /// </summary>
    private static IEnumerable<string> EnabledModFolders()
    {
        // This is an iterator, so none of its code runs until Run enumerates it.
        if (!Directory.Exists(Vintagestory.API.Config.GamePaths.DataPathMods)) yield break;

        var disabled = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        List<string>? listed = null;
        // If the settings cannot be read here, the disabled set stays empty and every mod folder
        // with a modinfo.json is read.
        try { listed = Vintagestory.Client.NoObf.ClientSettings.DisabledMods; }
        catch (Exception exception) when (exception is InvalidOperationException or NullReferenceException) { }
        foreach (var id in listed ?? [])
        {
            var at = id.IndexOf('@', StringComparison.Ordinal);
            disabled.Add(at > 0 ? id[..at] : id);
        }

        foreach (var folder in Directory.EnumerateDirectories(Vintagestory.API.Config.GamePaths.DataPathMods))
        {
            var info = Path.Combine(folder, "modinfo.json");
            if (!File.Exists(info)) continue;
            var id = ModIdOf(info);
            // A mod whose id cannot be read counts as enabled.
            if (id is null || !disabled.Contains(id)) yield return folder;
        }
    }

    private static string? ModIdOf(string modinfo)
    {
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(modinfo));
            // The property name is matched ignoring case and the first string value wins; read or
            // parse failures fall through to null.
            foreach (var property in document.RootElement.EnumerateObject())
                if (string.Equals(property.Name, "modid", StringComparison.OrdinalIgnoreCase) &&
                    property.Value.ValueKind == JsonValueKind.String)
                    return property.Value.GetString();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException) { }
        return null;
    }
}
