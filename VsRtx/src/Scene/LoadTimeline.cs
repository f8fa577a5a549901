/*
 * Stamps the steps of a load, from the mod's pre-start to the world's level finalize, with the time
 * since Reset and since the step before, and writes each as a line of Logs/vspt-load-timeline.txt,
 * so a slow start can be read step by step. Reset starts the file over.
 */
using System.Diagnostics;
using System.Globalization;
using Vintagestory.API.Config;

namespace VsRtx.Scene;

/// <summary>The load's steps with their times.</summary>
internal static class LoadTimeline
{
    static readonly object Gate = new();
    static long started = Stopwatch.GetTimestamp(), last = started;

    static string File => Path.Combine(GamePaths.Logs, "vspt-load-timeline.txt");

    /// <summary>Counts later stamps from now, and empties the file.</summary>
    public static void Reset()
    {
        lock (Gate)
        {
            started = last = Stopwatch.GetTimestamp();
            Write(string.Create(CultureInfo.InvariantCulture, $"load timeline {DateTime.Now:yyyy-MM-dd HH:mm:ss}"), false);
        }
    }

    /// <summary>Notes one step: its time since Reset and since the step before.</summary>
    public static void Stamp(string what)
    {
        lock (Gate)
        {
            var now = Stopwatch.GetTimestamp();
            var line = string.Create(CultureInfo.InvariantCulture,
                $"{Stopwatch.GetElapsedTime(started, now).TotalMilliseconds,9:0} ms  +{Stopwatch.GetElapsedTime(last, now).TotalMilliseconds,7:0} ms  {what}");
            last = now;
            Write(line, true);
        }
    }

    static void Write(string line, bool append)
    {
        // The timeline is a diagnosis aid: a Logs folder that cannot be written loses it, nothing more.
        try
        {
            Directory.CreateDirectory(GamePaths.Logs);
            if (append) System.IO.File.AppendAllText(File, line + Environment.NewLine);
            else System.IO.File.WriteAllText(File, line + Environment.NewLine);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
