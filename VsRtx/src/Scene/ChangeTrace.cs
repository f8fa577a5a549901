/*
 * Writes block and chunk events as CSV rows with a millisecond timestamp, but only after Start has
 * opened a writer; before that and after Stop, Block and Chunk return at once. Start, Write and
 * Stop share one static writer: Start sets it only after the header is written, Stop swaps it out
 * atomically, and Write uses its own local copy under a lock.
 */
using System.Diagnostics;
using System.Globalization;
using Vintagestory.API.Client;

namespace VsRtx.Scene;

/// <summary>Writes block changes and chunk events the client reports to a CSV in the game's Logs folder.</summary>
/// <remarks>Switch it on with <c>VS_RTX_TRACE_CHANGES=1</c>. Off, every call on it is one comparison.</remarks>
internal static class ChangeTrace
{
    /// <summary>
    /// Timestamps count from the first use of the class, not from Start.
    /// </summary>
    static readonly Stopwatch Clock = Stopwatch.StartNew();
    static readonly object Gate = new();
    static StreamWriter? writer;

    public static bool On => writer is not null;

    public static void Start(ICoreClientAPI api)
    {
        if (Environment.GetEnvironmentVariable("VS_RTX_TRACE_CHANGES") != "1")
        {
            return;
        }
        try
        {
            var path = Path.Combine(api.DataBasePath, "Logs", string.Create(CultureInfo.InvariantCulture, $"vsrtx-changes-{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.csv"));
            var w = new StreamWriter(path) { AutoFlush = true };
            w.WriteLine("ms,event,chunk_x,chunk_y,chunk_z,dimension,block_x,block_y,block_z,detail,value");
            // Set only after the header line, so no row can come before it; if anything above
            // throws, it stays null and tracing stays off.
            writer = w;
            api.Logger.Notification($"[vspt] Change trace to {path}");
        }
        catch (Exception ex)
        {
            api.Logger.Warning($"[vspt] Change trace not started: {ex.Message}");
        }
    }

    public static void Stop()
    {
        // Exchange means only one caller disposes; a Write that already holds the old writer has
        // its ObjectDisposedException swallowed below.
        Interlocked.Exchange(ref writer, null)?.Dispose();
    }

    public static double Ms => Clock.Elapsed.TotalMilliseconds;

    public static void Block(string eventName, int x, int y, int z, int dimension, string detail = "", double value = 0)
    {
        // Masking with ~31 rounds down to a multiple of 32, negatives included: x = 70 gives 64, x
        // = -1 gives -32.
        Write(eventName, x & ~31, y & ~31, z & ~31, dimension, x, y, z, detail, value);
    }

    public static void Chunk(string eventName, int originX, int originY, int originZ, int dimension, string detail = "", double value = 0)
    {
        Write(eventName, originX, originY, originZ, dimension, originX, originY, originZ, detail, value);
    }

    static void Write(string eventName, int cx, int cy, int cz, int dimension, int x, int y, int z, string detail, double value)
    {
        var w = writer;
        if (w is null)
        {
            return;
        }
        // Commas in detail become semicolons, so every row keeps eleven columns.
        var line = string.Create(CultureInfo.InvariantCulture,
            $"{Ms:0.000},{eventName},{cx},{cy},{cz},{dimension},{x},{y},{z},{detail.Replace(',', ';')},{value:0.###}");
        lock (Gate)
        {
            try { w.WriteLine(line); }
            catch (ObjectDisposedException) { }
        }
    }
}
