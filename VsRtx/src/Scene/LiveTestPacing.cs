/*
 * VS_RTX_LIVE_TEST_SLOW=<ms>: while the traced view is on screen, every game frame takes that much
 * longer (a slow machine's frame), and every 10 s the frame times and the pacing waits are logged,
 * so a run shows how the core paces frames that come late.
 */
using System.Diagnostics;
using System.Globalization;
using Vintagestory.API.Client;

namespace VsRtx.Scene;

/// <summary>Slows the game's frames and reports the pacing.</summary>
internal sealed class LiveTestPacing : IRenderer
{
    readonly ICoreClientAPI api;
    readonly Func<nint> live;
    readonly Func<bool> viewOnScreen;
    readonly double delayMs;
    long last = Stopwatch.GetTimestamp(), reportedAt = Stopwatch.GetTimestamp();
    int frames;
    double frameMs, longestMs, waitedMs;

    LiveTestPacing(ICoreClientAPI api, Func<nint> live, Func<bool> viewOnScreen, double delayMs)
    {
        (this.api, this.live, this.viewOnScreen, this.delayMs) = (api, live, viewOnScreen, delayMs);
        api.Event.RegisterRenderer(this, EnumRenderStage.Before, "vsrtx-test-pacing");
        api.Logger.Notification(string.Create(CultureInfo.InvariantCulture, $"[vspt] Test pacing: frames {delayMs:0.#} ms slower while the view is on screen."));
    }

    public static LiveTestPacing? IfWanted(ICoreClientAPI api, Func<nint> live, Func<bool> viewOnScreen)
        => double.TryParse(Environment.GetEnvironmentVariable("VS_RTX_LIVE_TEST_SLOW"), NumberStyles.Float, CultureInfo.InvariantCulture, out var ms) && ms > 0
            ? new LiveTestPacing(api, live, viewOnScreen, ms)
            : null;

    public double RenderOrder => -0.9;

    public int RenderRange => 0;

    public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
    {
        var now = Stopwatch.GetTimestamp();
        var ms = Stopwatch.GetElapsedTime(last, now).TotalMilliseconds;
        last = now;
        if (live() == 0 || !viewOnScreen()) return;
        frames++;
        frameMs += ms;
        longestMs = Math.Max(longestMs, ms);
        waitedMs += LiveLink.LastPacingSleepMs;
        Thread.Sleep(TimeSpan.FromMilliseconds(delayMs));
        if (Stopwatch.GetElapsedTime(reportedAt).TotalSeconds < 10) return;
        api.Logger.Notification(string.Create(CultureInfo.InvariantCulture,
            $"[vspt] Test pacing: {frames} frames, {frameMs / frames:0.0} ms on average, {longestMs:0.0} ms the longest, {waitedMs / frames:0.00} ms paced a frame."));
        reportedAt = Stopwatch.GetTimestamp();
        frames = 0;
        frameMs = longestMs = waitedMs = 0;
    }

    public void Dispose() => api.Event.UnregisterRenderer(this, EnumRenderStage.Before);
}
