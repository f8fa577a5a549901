/*
 * The bug report: which files the plan takes and in what order, how the zip is written under its
 * CSV budget, and what redaction hides.
 */
using System.IO.Compression;
using VsRtx.Settings;
using Xunit;

namespace VsRtx.Scene.Tests;

/// <summary>
/// Each test gets its own temporary data folder, deleted with everything in it on Dispose.
/// </summary>
public sealed class LogReportTests : IDisposable
{
    readonly string data = Directory.CreateTempSubdirectory("vspt-report-").FullName;

    public void Dispose() => Directory.Delete(data, true);

    /// <summary>
    /// Put creates any missing parent folders, so tests can lay out nested log trees in one call.
    /// </summary>
    void Put(string relative, string text)
    {
        var file = Path.Combine(data, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, text);
    }

    [Fact]
    public void PlanTiesCsvsToSessionsAndWriteKeepsTheNewestInBudget()
    {
        Put("Logs/client-main.log", "15.12.2026 10:00:00 [Notification] started in /home/ann/.config and C:\\Users\\ann\\AppData\n");
        Put("Logs/Archive/2026-12-14_08_00_00/client-main.log", "14.12.2026 08:05:00 [Notification] started\n");
        Put("Logs/Archive/2026-12-13_08_00_00/client-main.log", "13.12.2026 08:00:00 [Notification] started\n");
        // With qpc_frequency 10, rows at 0 to 900 span 90 s. Keeping the last 60 s keeps the rows
        // from 300 to 900, which is three rows.
        const string csv = "start_qpc,frame_ms\n# qpc_frequency=10\n0,16\n300,16\n600,16\n900,16\n";
        Put("Logs/vspt-frames-2026-12-15_10-30-00.csv", csv);
        Put("Logs/vspt-game-frames-2026-12-14_09-00-00.csv", "end_qpc\n");
        // Neither this older CSV nor the one whose name holds no time may appear in the plan.
        Put("Logs/vspt-frames-2026-12-12_00-00-00.csv", csv);
        Put("Logs/vspt-frames-soon.csv", csv);
        Put("vspt/logs/patcher.log", "patched\n");

        // With archives: 1, only the newer of the two archive folders is taken. The patcher log is
        // listed without its logs folder.
        var plan = LogReport.Plan(data, archives: 1);
        Assert.Equal(new[]
        {
            "Logs/client-main.log", "Logs/Archive/2026-12-14_08_00_00/client-main.log", "Logs/vspt-frames-2026-12-15_10-30-00.csv",
            "Logs/vspt-game-frames-2026-12-14_09-00-00.csv", "vspt/patcher.log",
        }, plan.Select(f => f.NameInZip));
        Assert.Equal(new[] { "this session", "Archive/2026-12-14_08_00_00" }, plan.Where(f => f.Csv is not null).Select(f => f.Session));

        // The first CSV keeps its last minute and spends the budget, so the older session's is left out.
        var zipPath = Path.Combine(data, "out", "report.zip");
        // The plan gets an extra entry for a file that does not exist; Write must list it as
        // unreadable rather than fail.
        LogReport.Write(zipPath, "Report from /home/ann", """{"a":{"viewDistance":256},"maxFps":60,"guiScale":[1]}""",
            [.. plan, new ReportFile(Path.Combine(data, "gone.log"), "gone.log")], "/home/ann", "ann", csvBudget: 50);
        using var zip = ZipFile.OpenRead(zipPath);
        string Text(string name) => new StreamReader(zip.GetEntry(name)!.Open()).ReadToEnd();
        Assert.Equal("summary.txt", zip.Entries[0].FullName);
        var summary = Text("summary.txt");
        Assert.StartsWith("Report from %USERPROFILE%", summary);
        Assert.Contains("Logs/vspt-frames-2026-12-15_10-30-00.csv (this session): the last 60 s of 90 s, 3 rows", summary);
        Assert.Contains("Logs/vspt-game-frames-2026-12-14_09-00-00.csv (Archive/2026-12-14_08_00_00): left out", summary);
        Assert.Contains("Could not be read:\ngone.log: ", summary);
        // viewDistance is kept although it is nested, and guiScale is dropped.
        Assert.Equal("viewDistance: 256\nmaxFps: 60\n", Text("clientsettings-extract.txt"));
        Assert.Equal("start_qpc,frame_ms\n# qpc_frequency=10\n300,16\n600,16\n900,16\n", Text("Logs/vspt-frames-2026-12-15_10-30-00.csv"));
        Assert.Contains("%USERPROFILE%/.config and C:\\Users\\%USERNAME%\\AppData", Text("Logs/client-main.log"));
        // No .part file is left beside the finished zip.
        Assert.False(File.Exists(zipPath + ".part"));
    }

    [Fact]
    public void RedactHidesTheProfileInEverySpellingAndTheNameOnlyAfterUsers()
    {
        // The profile is matched in any case, with either slash and with doubled backslashes. On
        // another drive only the folder after Users is replaced, and a bare name elsewhere stays
        // as it is.
        const string text = @"c:\users\ann\a C:/Users/Ann/b ""C:\\Users\\Ann\\c"" D:\Users\Ann\d Ann";
        Assert.Equal(@"%USERPROFILE%\a %USERPROFILE%/b ""%USERPROFILE%\\c"" D:\Users\%USERNAME%\d Ann",
            LogReport.Redact(text, @"C:\Users\Ann\", "Ann"));
    }
}
