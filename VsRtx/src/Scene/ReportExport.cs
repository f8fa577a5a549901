/*
 * Builds a zip of diagnostics on a thread-pool task and then reports back on the game thread.
 * Start works out the data folder, the zip path and the summary text before the task starts. The
 * task then reads the client settings, hands everything to LogReport.Write, measures the zip and
 * reveals it in the file manager. A static volatile flag allows only one pack at a time. The flag
 * is cleared in the finally block before the message is queued back to the main thread, where the
 * log line and the caller's callback run.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using VsRtx.Settings;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;

namespace VsRtx.Scene;

/// <summary>
/// Packs up what it takes to find out why something did not ray trace, and reveals it in
/// Explorer so it can be dropped into a Discord message with no extra steps.
///
/// The pack is built off the game thread, on thread-pool work, because the log files it
/// reads can run to many megabytes and the game must not stall while that happens.
/// </summary>
internal static class ReportExport
{
    private const string LogPrefix = "[vspt] ";

    /// <summary>
    /// Set by Start before the task runs and cleared in the task's finally block. A second Start
    /// while it is set answers at once through the callback and starts nothing. It is volatile so
    /// the game thread sees the reset made on the pool thread.
    /// </summary>
    private static volatile bool running;

    /// <summary>
    /// Writes the pack and, once it exists, tells the player where it is. This can take a
    /// moment: it reads the game logs.
    /// </summary>
    public static void Start(ICoreClientAPI api, Action<string> done)
    {
        ArgumentNullException.ThrowIfNull(api);
        ArgumentNullException.ThrowIfNull(done);

        if (running)
        {
            done(Tr.Get("A report is already being made."));
            return;
        }

        running = true;

        string data = Path.GetFullPath(GamePaths.DataPath);
        string zipPath = Path.Combine(data, "vspt", "reports",
            LogReport.FileName(DateTime.Now));
        // Built on the calling thread, not in the task; it reads engine state and the mod list as
        // well as the main log.
        string summary = Summary(data);

        api.Logger.Notification("{0}Report: making {1}.", LogPrefix, zipPath);

        Task.Run(() =>
        {
            string message;
            try
            {
                string path = Path.Combine(data, "clientsettings.json");
                // A missing settings file passes null rather than failing the pack. ReadShared
                // lets the game keep the file open for writing while it is read.
                string? clientSettings = File.Exists(path) ? ReadShared(path) : null;

                LogReport.Write(
                    zipPath, summary, clientSettings,
                    LogReport.Plan(data, 3),
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), Environment.UserName,
                    16777216L);

                // Shifting right by 10 divides by 1024 and drops the remainder, so a
                // 1,536,000-byte zip is shown as 1,500 KB.
                long kb = new FileInfo(zipPath).Length >> 10;
                message = Tr.Format("Saved {0} ({1:N0} KB), selected in Explorer: drag it into Discord.",
                    Path.GetFileName(zipPath), kb);

                // Reached only after the zip was written and measured; a failed write jumps to the
                // catch and reveals nothing.
                Reveal(zipPath);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                message = Tr.Format("VSPT could not make the report: {0}", e.Message);
            }
            finally
            {
                // Cleared before the result is queued, so a new report can be started while the
                // message still waits for the main thread.
                running = false;
            }

            // EnqueueMainThreadTask brings the logging and the callback back to the game thread,
            // whether the pack succeeded or failed with an I/O error.
            api.Event.EnqueueMainThreadTask(() =>
            {
                api.Logger.Notification(LogPrefix + "Report: " + message);
                done(message);
            }, "vspt-report");
        });
    }

    /// <summary>
    /// What can be said without reading another line: which version is running, what the
    /// machine and engine are, and what else is installed.
    /// </summary>
    private static string Summary(string data)
    {
        // Each line ends with a bare \n, and the log lines have their \r trimmed, so the text has
        // the same line ends whichever way the log was written.
        var sb = new StringBuilder();
        sb.Append("VSPT report, ").Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture)).Append('\n');
        sb.Append("Game: Vintage Story ").Append("1.22.7").Append('\n');
        sb.Append("Engine: ").Append(EngineState.Describe()).Append('\n');
        sb.Append("Mods on disk: ")
            .Append(string.Join(", ", ModInventory.OnDisk().OrderBy(m => m.Id, StringComparer.Ordinal)
                .Select(m => m.Id + " " + m.Version)))
            .Append('\n');

        sb.Append("Windows: ").Append(Environment.OSVersion.VersionString)
            .Append(", ").Append(Environment.ProcessorCount).Append(" logical processors, ")
            .Append((GC.GetGCMemoryInfo().TotalAvailableMemoryBytes >> 20).ToString("N0", CultureInfo.InvariantCulture))
            .Append(" MiB of memory\n");
        sb.Append("Data folder: ").Append(data).Append('\n');

        // The graphics card and video memory lines from the game's log, the last six of them.
        string main = Path.Combine(data, "Logs", "client-main.log");
        if (File.Exists(main))
        {
            try
            {
                // The whole log is read and split, and only matching lines are kept. TakeLast(6)
                // keeps the six latest across all four kinds together, not six of each.
                foreach (string line in ReadShared(main).Split('\n')
                    .Where(l => l.Contains("Graphics Card Renderer", StringComparison.Ordinal)
                        || l.Contains("Graphics Card Version", StringComparison.Ordinal)
                        || l.Contains("[vspt] native: Video memory", StringComparison.Ordinal)
                        || l.Contains("Live renderer stopped", StringComparison.Ordinal))
                    .TakeLast(6))
                {
                    sb.Append(line.TrimEnd('\r')).Append('\n');
                }
            }
            catch (IOException)
            {
                // The summary is one of the parts a pack cannot lose.
            }
        }

        return sb.ToString();
    }

    /// <summary>The game's own logs are held open while the game runs.</summary>
    private static string ReadShared(string path)
    {
        // ReadWrite and Delete sharing lets the open succeed while the game holds the log open for
        // writing, and does not stop the file from being deleted meanwhile.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>Opens Explorer with the file already selected, so it drags straight out.</summary>
    private static void Reveal(string path)
    {
        // Platforms other than Windows and Linux get nothing. A process that cannot be started is
        // ignored, since the zip is already saved by then.
        if (!OperatingSystem.IsWindows())
        {
            // On Linux the folder at least, since not every file manager selects.
            string? dir = Path.GetDirectoryName(path);
            if (OperatingSystem.IsLinux() && dir is not null)
            {
                try
                {
                    Process.Start(new ProcessStartInfo("xdg-open") { UseShellExecute = false, ArgumentList = { dir } })?.Dispose();
                }
                catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
                {
                    // No file manager to open.
                }
            }

            return;
        }

        try
        {
            // The /select, switch opens the folder with the file highlighted; the path is quoted
            // so spaces in it survive.
            Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"")
                { UseShellExecute = false })?.Dispose();
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // Nothing to select with.
        }
    }
}
