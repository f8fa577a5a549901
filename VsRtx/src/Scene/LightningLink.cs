/*
 * Drives lightning as light. Each frame, Update lazily finds the client weather system, forwards
 * the live bolts through SendBolts, and derives a flash brightness from its own decaying copy of
 * the flash time. SendBolts packs the bolts into three reused arrays and pins them for
 * LiveNative.SetLightning: point counts per bolt, flat xyz doubles, and two state floats per bolt.
 * The arrays grow but never shrink. When the last bolt goes, an empty set is sent exactly once.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.GameContent;

namespace VsRtx.Scene;

// Lightning as light. VS keeps the flash's points and its light head in WeatherSimulationLightning.
//
// The timer needs care: VS writes lightningTime on the game thread and lets it fall back toward
// zero, and none of that is per frame, so "the value changed since last frame" would play a flash
// twice. Watching for the time INCREASING, or the intensity changing, is what identifies a new
// strike.
// The bolts themselves go to the native side as paths of points, one path per live flash.
internal sealed class LightningLink
{
    private readonly ICoreClientAPI api;
    private WeatherSystemClient weather;
    /// <summary>
    /// Records that something was sent, so the clearing call is made once rather than every frame.
    /// </summary>
    private bool boltsSent;
    private float seenTime;
    private float seenIntensity;
    /// <summary>
    /// Holds a private copy of the flash time that Update decrements itself, separate from the
    /// simulation's own value.
    /// </summary>
    private float flashTime;
    private float flashIntensity;
    /// <summary>
    /// Only the first liveCount entries of each buffer are meaningful, because the buffers are
    /// reused and may be longer.
    /// </summary>
    private int[] pointCounts = Array.Empty<int>();
    private double[] points = Array.Empty<double>();
    private float[] shown = Array.Empty<float>();

    public LightningLink(ICoreClientAPI api) => this.api = api;

    // How many blocks higher a bolt's top point is lifted, the bolt stretched from its lowest
    // point to match. 0 leaves the bolts as Vintagestory draws them.
    public float CloudLift { get; set; }

    // Sends the live bolts and returns the flash's brightness for this frame, 0 to 1.
    public float Update(nint live, float deltaTime)
    {
        // Looked up again each frame until it is found.
        if (weather == null) weather = api.ModLoader.GetModSystem<WeatherSystemClient>();
        var simulation = weather?.simLightning;
        if (simulation == null) return 0;

        SendBolts(live, simulation.lightningFlashes);

        float lightningTime = simulation.lightningTime;
        float lightningIntensity = simulation.lightningIntensity;
        // `>` rather than `!=`: lightningTime falls back toward zero, and a `!=` would call that
        // a new strike. A new strike can also land without the clock going up, so a changed
        // intensity counts as well.
        if (lightningTime > seenTime + 1e-4f || lightningIntensity != seenIntensity)
        {
            flashTime = lightningTime;
            flashIntensity = lightningIntensity;
        }
        seenTime = lightningTime;
        seenIntensity = lightningIntensity;

        if (flashTime <= 0) return 0;

        // Intensity 0.1 at time 1.2 gives 5 × 0.1 × 1.2 = 0.6. Intensity 0.5 at time 1 gives 2.5,
        // which is capped at 1. The value is taken before the decay below.
        float value = Math.Min(5f * flashIntensity * flashTime, 1f);
        // The step is capped at 0.5 s, so a long stall removes at most about 0.29. At 60 fps, a
        // flash time of 1 fades out in about 1.7 seconds.
        flashTime -= Math.Min(deltaTime, 0.5f) / 1.7f;
        return value;
    }

    private unsafe void SendBolts(nint live, List<LightningFlash> flashes)
    {
        // At most 64 live flashes with at least two points each; none clears what was sent.
        int liveCount = 0, total = 0;
        foreach (var flash in flashes)
        {
            // This pass uses the same filter as the packing loop, so the sizes computed here match
            // what that loop writes.
            if (!flash.Alive || flash.points == null || flash.points.Count < 2) continue;
            if (liveCount >= 64) break;
            liveCount++;
            total += flash.points.Count;
        }
        if (liveCount == 0)
        {
            if (boltsSent) { LiveNative.SetLightning(live, 0, null, null, null); boltsSent = false; }
            return;
        }
        // pointCounts and shown are grown together, with two shown floats per bolt.
        if (pointCounts.Length < liveCount)
        {
            pointCounts = new int[liveCount];
            shown = new float[liveCount * 2];
        }
        // Three doubles per point: x, y and z.
        if (points.Length < total * 3) points = new double[total * 3];

        int n = 0, at = 0;
        foreach (var flash in flashes)
        {
            if (!flash.Alive || flash.points == null || flash.points.Count < 2) continue;
            // This stops at the same cap as the counting pass.
            if (n >= liveCount) break;
            pointCounts[n] = flash.points.Count;

            // The lift stretches the bolt upward from its lowest point, so its top rises by
            // CloudLift; bolts no more than a block tall are left as they are.
            double minY = double.MaxValue, maxY = double.MinValue;
            foreach (var p in flash.points) { minY = Math.Min(minY, p.Y); maxY = Math.Max(maxY, p.Y); }
            // Take minY 0, maxY 20 and CloudLift 10: the scale is 30 / 20 = 1.5, so the top point
            // moves to 30 and the lowest point stays put. A negative lift that would shrink the
            // bolt to one block or less leaves the scale at 1.
            double scale = CloudLift == 0 || maxY - minY <= 1 || maxY + CloudLift - minY <= 1
                ? 1d : (maxY + CloudLift - minY) / (maxY - minY);
            foreach (var p in flash.points)
            {
                // Points are stored relative to the flash origin and are sent in absolute
                // coordinates.
                points[at++] = flash.origin.X + p.X;
                points[at++] = flash.origin.Y + minY + (p.Y - minY) * scale;
                points[at++] = flash.origin.Z + p.Z;
            }
            // The bolt's own live state: its age over its first tenth of a second, and the
            // strength of its light head.
            shown[n * 2] = Math.Clamp(flash.secondsAlive * 10f, 0f, 1f);
            var head = flash.pointLights[0];
            // A missing head light counts as full strength.
            shown[n * 2 + 1] = head != null ? Math.Clamp(head.Color.X / 50f, 0f, 1f) : 1f;
            n++;
        }
        // Pinning keeps the arrays from moving while the native side reads them through raw
        // pointers.
        fixed (int* counts = pointCounts)
        fixed (double* points = this.points)
        fixed (float* state = shown)
            LiveNative.SetLightning(live, liveCount, counts, points, state);
        boltsSent = true;
    }
}
