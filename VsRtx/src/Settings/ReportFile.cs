namespace VsRtx.Settings;

/// <summary>
/// A file that belongs in the report zip: its source path, the name it gets
/// inside the zip, and optionally how to take just the end of it as a CSV and
/// the session it belongs to.
/// </summary>
public sealed record ReportFile(string Source, string NameInZip, CsvLog? Csv = null, string? Session = null);

/// <summary>
/// The end of a CSV as taken for a report: its text, the number of rows, the
/// bytes kept and cut, and the time spans covered where known.
/// </summary>
public sealed record CsvTail(string Text, int Rows, long Bytes, long CutBytes,
    double? Seconds, double? KeptSeconds);

/// <summary>How to take just the end of one of the CSVs below.</summary>
public sealed record CsvLog(
    string Prefix,
    string TimeColumn,
    string TicksPerSecond,
    TimeSpan Window,
    long MaxBytes);
