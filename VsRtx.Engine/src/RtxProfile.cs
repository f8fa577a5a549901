/*
 * Holds optional listener delegates and shared counters for profiling, plus start and end helper
 * pairs that the client's input, per-frame listener, entity and tick paths call. Each start helper
 * returns 0 when its listener is absent, and its end helper treats 0 as nothing to measure, so a
 * path with no listener pays only one null test. The public long counters are added to with
 * Interlocked from tesselation workers.
 */
using System;
using System.Diagnostics;
using Vintagestory.API.Client;
using Vintagestory.Client.NoObf;
using Vintagestory.Server;

namespace VsRtx.Engine;

/// <summary>
/// Everything the profiling capability needs and nothing the mods' own
/// capabilities pay attention to. Each member is here for a supplier or for
/// the profile line itself; none of them changes the path it sits on.
/// </summary>
public static class RtxProfile
{
    /// <summary>
    /// A tick listener taking longer than this many milliseconds is reported
    /// to <see cref="SlowTickListener"/>.
    /// </summary>
    public const double SlowTickListenerMs = 4;

    /// <summary>
    /// True when a supplier gives the screen's top-left quadrant to its own
    /// readout in place of the client's frame-rate graph.
    /// </summary>
    public static bool HideFpsGraph;

    /// <summary>
    /// Handed the frame profiler's previous root entry when a frame ends.
    /// </summary>
    public static Action<object, bool>? Profiled;

    /// <summary>
    /// What the client runs once per handled input event with the name of the
    /// handler and the milliseconds it took.
    /// </summary>
    public static Action<string, double>? InputHandled;

    /// <summary>
    /// Runs once the window's events have been polled.
    /// </summary>
    public static Action? EventsPolled;

    /// <summary>
    /// Wraps an input handler so its duration is reported to
    /// <see cref="InputHandled"/>; while no one listens the handler is called
    /// without timing.
    /// </summary>
    public static Action<T> Timed<T>(string what, Action<T> handler)
    {
        // InputHandled is read on every call, not once when the handler is wrapped, so installing
        // a listener later starts timing handlers that are already wrapped.
        return delegate(T e)
        {
            if (InputHandled is null) { handler(e); return; }
            long start = Stopwatch.GetTimestamp();
            // The finally reports the duration even if the handler throws.
            try { handler(e); }
            finally
            {
                InputHandled?.Invoke(what,
                    (Stopwatch.GetTimestamp() - start) * 1_000.0 / Stopwatch.Frequency);
            }
        };
    }

    /// <summary>Chunks this frame's tesselation tasks finished on the client,
    /// across however many workers the settings asked for.</summary>
    public static long TesselatedChunks;

    /// <summary>
    /// What measured one hooked per-frame listener slipped past the loaders'
    /// clock and which object it was, so a long frame names its own culprit.
    /// </summary>
    public static Action<string, double>? SlowStep;

    /// <summary>Stopwatch ticks tesselation itself took, across every worker.</summary>
    public static long TesselateTicks;

    /// <summary>Stopwatch ticks staging took.</summary>
    public static long StageTicks;

    /// <returns>The listener's start timestamp, zero while no tap listens.</returns>
    internal static long StartStep()
    {
        return RtxProfile.SlowStep is null ? 0 : Stopwatch.GetTimestamp();
    }

    internal static void EndStep(long start, string what, object who)
    {
        if (start == 0) return;
        double ms = (Stopwatch.GetTimestamp() - start) * 1_000.0 / Stopwatch.Frequency;
        // This step threshold is a fixed 20 ms, separate from SlowTickListenerMs.
        if (ms > 20.0)
        {
            // A delegate is named by its method's declaring type and method name, any other object
            // by its type name, and null leaves the name empty.
            string? name = who is Delegate handler
                ? handler.Method.DeclaringType?.FullName + "." + handler.Method.Name
                : who?.GetType().FullName;
            SlowStep?.Invoke(what + " " + name, ms);
        }
    }

    /// <summary>
    /// What measured one entity's simulation, per object, so a long frame
    /// keeps its own culprit.
    /// </summary>
    public static Action<object, double>? EntityTicked;

    /// <returns>The entity's start timestamp, zero while no tap listens.</returns>
    internal static long StartEntity() => EntityTicked is null ? 0 : Stopwatch.GetTimestamp();

    internal static void EndEntity(object entity, long start)
    {
        // A zero start means no listener was present when the entity began, so nothing is reported
        // even if one has appeared since.
        if (start != 0)
        {
            EntityTicked?.Invoke(entity, (Stopwatch.GetTimestamp() - start) * 1_000.0 / Stopwatch.Frequency);
        }
    }

    /// <returns>The listener's start timestamp, zero while no tap listens.</returns>
    internal static long Start()
    {
        return RtxProfile.SlowTickListener is null ? 0 : Stopwatch.GetTimestamp();
    }

    internal static void End(Delegate handler, long start)
    {
        if (start == 0) return;
        double ms = (Stopwatch.GetTimestamp() - start) * 1_000.0 / Stopwatch.Frequency;
        // A listener taking 6 ms exceeds the 4 ms limit and is reported with its delegate; exactly
        // 4 ms is not.
        if (ms > SlowTickListenerMs) RtxProfile.SlowTickListener?.Invoke(handler, ms);
    }

    /// <summary>
    /// What the slower half of the simulation step was measured against: a
    /// world tick above the classification threshold, with the delegate the
    /// loaders pushed it through. Absent means no tap is listening and the
    /// loaders run exactly as they always did.
    /// </summary>
    public static Action<Delegate, double>? SlowTickListener;
}
