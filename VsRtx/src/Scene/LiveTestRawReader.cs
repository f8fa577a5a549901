/*
 * VS_RTX_LIVE_TEST_RAW_READER=1, or on with the swing test: reads the native raw mouse reader once
 * a frame and logs every 5 s how many events it took, how far the mouse moved, and how old the
 * newest event was when the frame read it, so a run shows whether raw input keeps up with the swing.
 */
using System.Diagnostics;
using System.Globalization;
using Vintagestory.API.Client;

namespace VsRtx.Scene;

/// <summary>Watches the native raw mouse reader.</summary>
internal sealed class LiveTestRawReader : IRenderer
{
    readonly ICoreClientAPI api;
    readonly bool started;
    LiveNative.MouseTotals last;
    long reportedAt = Stopwatch.GetTimestamp();
    int frames;
    double ageMs, oldestMs;

    LiveTestRawReader(ICoreClientAPI api)
    {
        this.api = api;
        // The reader may already run for the mouse look; a second start is harmless.
        started = LiveNative.MouseStart() == 1;
        LiveNative.MouseRead(out last);
        api.Event.RegisterRenderer(this, EnumRenderStage.Before, "vsrtx-test-raw-reader");
        api.Logger.Notification($"[vspt] Test raw reader: {(started ? "on" : "the raw mouse reader did not start")}.");
    }

    public static LiveTestRawReader? IfWanted(ICoreClientAPI api, bool withSwing)
    {
        var set = Environment.GetEnvironmentVariable("VS_RTX_LIVE_TEST_RAW_READER");
        if (set != "1" && !(withSwing && set != "0")) return null;
        try { return new LiveTestRawReader(api); }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
            api.Logger.Warning("[vspt] Test raw reader: " + e.Message);
            return null;
        }
    }

    public double RenderOrder => -0.8;

    public int RenderRange => 0;

    public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
    {
        if (LiveNative.MouseRead(out var now) != 1) return;
        frames++;
        if (now.Events != last.Events)
        {
            var age = (now.Qpc - now.LastEventQpc) * 1000.0 / Stopwatch.Frequency;
            ageMs += age;
            oldestMs = Math.Max(oldestMs, age);
        }
        if (Stopwatch.GetElapsedTime(reportedAt).TotalSeconds < 5) return;
        api.Logger.Notification(string.Create(CultureInfo.InvariantCulture,
            $"[vspt] Test raw reader: {now.Events - last.Events} events over {frames} frames, moved {now.RawX - last.RawX:0} x {now.RawY - last.RawY:0} counts, newest event {ageMs / Math.Max(1, frames):0.00} ms old on average, {oldestMs:0.00} ms at most."));
        (last, reportedAt, frames, ageMs, oldestMs) = (now, Stopwatch.GetTimestamp(), 0, 0, 0);
    }

    public void Dispose()
    {
        api.Event.UnregisterRenderer(this, EnumRenderStage.Before);
        // Stopped only where no mouse look holds the reader.
        if (started && VsRtx.Engine.RtxInput.MouseLook is null) LiveNative.MouseStop();
    }
}
