namespace VsRtx.Settings;

/// <summary>A file in the report: where it is read from, its name in the zip, and for a CSV its kind and
/// session.</summary>
public sealed record ReportFile(string Source, string NameInZip, CsvLog? Csv = null, string? Session = null);

/// <summary>A CSV kind the client writes: its file name prefix, time column, ticks-per-second comment, time
/// window and byte limit.</summary>
public sealed record CsvLog(string Prefix, string TimeColumn, string? TicksPerSecond,
    TimeSpan Window, long MaxBytes = LogReport.MaxCsvBytes);

/// <summary>One CSV's kept text and what was kept and left out of it.</summary>
public sealed record CsvTail(string Text, int Rows, long Bytes, long CutBytes,
    double? Seconds, double? KeptSeconds);
