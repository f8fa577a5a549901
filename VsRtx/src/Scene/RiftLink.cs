/*
 * Each frame, Update advances the counter and gathers the nearest sized rifts into a fixed array.
 * It passes that array, the counter and an in-world time value to the native SetRifts call. The
 * rift system is looked up lazily and released by Stop. If the native library lacks the entry
 * point, the link marks itself missing and makes no more native calls for the rest of its life.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace VsRtx.Scene;

/// <summary>
/// Sends the rifts nearest the camera to the native tracer each frame.
///
/// Along with them goes a counter that runs on the frame time, takes an occasional random
/// jump and wraps at 200π.
/// </summary>
internal sealed class RiftLink
{
    private const string LogPrefix = "[vspt] ";

    /// <summary>
    /// The length of the sending array, which is reused every frame, so Gather stops at this many.
    /// </summary>
    private const int MaxRifts = 16;

    /// <summary>Where the counter wraps: 200π.</summary>
    private const float CounterWrap = 628.31854f;

    private readonly ICoreClientAPI api;

    /// <summary>Off when VS_RTX_LIVE_RIFTS is 0.</summary>
    private readonly bool enabled = Environment.GetEnvironmentVariable("VS_RTX_LIVE_RIFTS") != "0";

    private ModSystemRifts? rifts;

    private float counter;

    private int sentCount;

    private bool missing;

    private readonly Random random = new();
    /// <summary>
    /// Holds squared distances, so no root is taken per rift; only the log line takes the root of
    /// the first.
    /// </summary>
    private readonly List<(double distance, Rift rift)> nearest = [];
    private readonly RiftsNative.Rift[] sending = new RiftsNative.Rift[MaxRifts];

    public RiftLink(ICoreClientAPI api)
    {
        this.api = api;
    }

    public int Count => sentCount;

    public void Update(IntPtr live, float deltaTime)
    {
        if (live == IntPtr.Zero || missing)
        {
            return;
        }

        counter += deltaTime;
        
        if (random.NextDouble() < 0.012)
        {
            counter += 20f * (float)random.NextDouble();
        }

        counter = GameMath.Mod(counter + deltaTime, CounterWrap);

        // In-world seconds wrapped to the range 0 to 4096: 5,000,000 ms is 5,000 s, sent as 904.
        float close = (float)(api.InWorldEllapsedMilliseconds / 1000.0 % 4096.0);

        int toSend = enabled ? Gather() : 0;
        // With nothing to send now and nothing sent last time, the native call is skipped. When
        // the count drops to zero, one call with zero rifts still goes out.
        if (toSend == 0 && sentCount == 0)
            return;

        try
        {
            unsafe
            {
                fixed (RiftsNative.Rift* first = sending)
                {
                    RiftsNative.SetRifts(live, first, toSend, counter, close);
                }
            }

            // Logs only when the count changes, so a steady scene logs once.
            if (toSend != sentCount)
                api.Logger.Notification(
                    string.Create(CultureInfo.InvariantCulture,
                        $"{LogPrefix}Rifts: {toSend} traced, the nearest "
                            + $"{(toSend > 0 ? Math.Sqrt(nearest[0].distance) : 0.0):0.0} blocks away."));

            sentCount = toSend;
        }
        catch (EntryPointNotFoundException)
        {
            // Checked at the top of Update, so the failing call is never tried again.
            missing = true;
            api.Logger.Notification(
                FormattableString.Invariant(
                    $"{LogPrefix}The native core is older than this mod and has no rifts call; the rifts are left out."));
        }
    }

    /// <summary>Release the rift-system reference.</summary>
    public void Stop()
    {
        rifts = null;
        sentCount = 0;
        nearest.Clear();
    }

    /// <summary>
    /// The sixteen nearest rifts that currently have a size, nearest first.
    /// </summary>
    private int Gather()
    {
        // Asked again every frame until the mod loader returns a rift system.
        rifts ??= api.ModLoader.GetModSystem<ModSystemRifts>();

        var list = rifts?.riftsById;
        var camera = api.World.Player?.Entity?.CameraPos;

        if (list is null || list.Count == 0 || camera is null)
            return 0;

        nearest.Clear();

        foreach (var rift in list.Values)
        {
            var pos = rift.Position;
            // Size filters here, and GetNowSize below is checked again, so a rift can be sorted
            // and still be skipped.
            if (pos is not null && rift.Size > 0)
                nearest.Add((pos.SquareDistanceTo(camera), rift));
        }

        nearest.Sort(static (a, b) => a.distance.CompareTo(b.distance));

        int countSent = 0;

        foreach ((_, Rift rift) in nearest)
        {
            float size = rift.GetNowSize(api);
            if (size <= 0)
                continue;

            // For non-negative ids, Seed falls in 1 to 288: id 300 gives 300 % 288 + 1 = 13.
            sending[countSent++] = new RiftsNative.Rift
            {
                X = rift.Position.X, Y = rift.Position.Y, Z = rift.Position.Z,
                Size = size, Seed = rift.RiftId % 288 + 1
            };

            if (countSent == MaxRifts)
                break;
        }

        return countSent;
    }
}
