/*
 * Holds the game's frame rate to the Game frame rate setting while path tracing shows: a multiple
 * of the display's refresh rate, waited out at the end of each game frame. It stands in for the
 * game's own frame limit, which a traced frame does not follow; while the view is off it waits for
 * nothing. The percentage is read from the settings file, which every settings change is saved to,
 * whenever the file changes, since the render thread has no settings system of its own.
 */
using System.Diagnostics;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.Client;
using Vintagestory.Client.NoObf;
using OpenTK.Windowing.Desktop;
using VsRtx.Settings;

namespace VsRtx.Scene;

/// <summary>The game frame rate cap while path tracing shows.</summary>
internal sealed class GameFrameCap : IDisposable
{
    private const string LogPrefix = "[vspt] ";

    /// <summary>The refresh rate assumed when the display does not say.</summary>
    private const double FallbackRefreshHz = 60;

    private readonly ILogger logger;
    private readonly string path = Path.Combine(GamePaths.ModConfig, "vspt.json");
    private readonly long started = Stopwatch.GetTimestamp();
    private DateTime fileTime;
    private int percent = RtxSettings.Defaults.GameFrameRatePercent;
    private double rate;
    private long due;
    private long frames;
    private double sleptMs;

    public GameFrameCap(ILogger logger)
    {
        this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>The display's refresh rate in Hz, or 0 when the game has no window to ask about.</summary>
    public static double DisplayRefreshRate() =>
        ScreenManager.Platform is ClientPlatformWindows { window: { } window }
            ? Monitors.GetMonitorFromWindow(window).CurrentVideoMode.RefreshRate
            : 0;

    /// <summary>Game frames a second for a multiple of the refresh rate.</summary>
    public static double RateFor(double multiplier, double refreshHz) => multiplier * refreshHz;

    /// <summary>Waits until the next game frame is due; returns the milliseconds waited.</summary>
    public double Wait(bool tracing)
    {
        long now = Stopwatch.GetTimestamp();
        if (!tracing)
        {
            due = now;
            return 0;
        }

        ReadPercent();
        double refresh = DisplayRefreshRate();
        double wanted = RateFor(percent / 100.0, refresh >= 30 ? refresh : FallbackRefreshHz);
        if (wanted != rate)
        {
            rate = wanted;
            logger.Notification(LogPrefix + "Game frame rate: {0:0} a second ({1}% of the display's refresh rate).", rate, percent);
        }

        long interval = (long)(Stopwatch.Frequency / rate);
        // A frame that ran late starts the next interval from now rather than catching up.
        due = Math.Max(due + interval, now);
        double waitMs = (due - now) * 1000.0 / Stopwatch.Frequency;
        if (waitMs >= 1) Thread.Sleep((int)waitMs);
        while (Stopwatch.GetTimestamp() < due) Thread.SpinWait(64);
        double slept = Stopwatch.GetElapsedTime(now).TotalMilliseconds;
        frames++;
        sleptMs += slept;
        return slept;
    }

    private void ReadPercent()
    {
        DateTime time;
        try { time = File.GetLastWriteTimeUtc(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return; }
        if (time == fileTime) return;
        fileTime = time;
        percent = SettingsFile.Load(path).Settings.GameFrameRatePercent;
    }

    public void Dispose() => logger.Notification(LogPrefix + "Game frame rate: {0} capped frames in {1:0} s, {2:0} ms waited.",
        frames, Stopwatch.GetElapsedTime(started).TotalSeconds, sleptMs);
}
