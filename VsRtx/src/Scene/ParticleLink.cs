/*
 * Receives each finished particle mesh from the RtxSeams.Particles event and passes its vertex
 * arrays, camera position and optional motion to LiveNative.SetParticles for the current native
 * renderer. Pools get slots 0 to 6 in the order they first appear, and no pool is ever given
 * EntitySlot here. The sent flags make sure a slot is cleared once when its pool goes empty. Any
 * exception unsubscribes the link for the rest of the session.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using VsRtx.Engine;

namespace VsRtx.Scene;

/// <summary>
/// Hands each particle pool's finished buffer to the native side, one slot per pool, and clears a slot
/// once its pool has nothing to draw.
/// </summary>
internal sealed class ParticleLink : IDisposable
{
    private const int Slots = 8;
    internal const int EntitySlot = 7;

    private readonly Func<nint> live;
    private readonly ILogger log;
    private readonly List<object> pools = new();
    /// <summary>
    /// Records, per slot, whether the native side currently holds particles from it, so an empty
    /// pool sends one clear call rather than one per frame.
    /// </summary>
    private readonly bool[] sent = new bool[Slots];
    /// <summary>
    /// Subscription is skipped only when VS_RTX_LIVE_PARTICLES is exactly "0".
    /// </summary>
    private readonly bool enabled = Environment.GetEnvironmentVariable("VS_RTX_LIVE_PARTICLES") != "0";

    public ParticleLink(Func<nint> live, ILogger log)
    {
        this.live = live;
        this.log = log;
        if (enabled)
        {
            RtxSeams.Particles += OnParticles;
        }
    }

    public void Dispose()
    {
        RtxSeams.Particles -= OnParticles;
    }

    private void OnParticles(object pool, bool cubes, MeshData buffer, Vec3d cameraPos, float[] moved, float advance)
    {
        try
        {
            Send(pool, cubes, buffer, cameraPos, moved, advance);
        }
        catch (Exception e)
        {
            // Unsubscribing here means one failure stops all later sends, rather than failing
            // again every frame.
            RtxSeams.Particles -= OnParticles;
            log.Warning("[vspt] No particles in the ray traced view from here on: " + e.Message);
        }
    }

    private unsafe void Send(object pool, bool cubes, MeshData buffer, Vec3d cameraPos, float[] moved, float advance)
    {
        nint renderer = live();
        // Zero means no native renderer is live; the frame is skipped without assigning a slot.
        if (renderer == 0)
        {
            return;
        }

        int slot = pools.IndexOf(pool);
        if (slot < 0)
        {
            // At most seven pools get slots, so a further new pool is ignored and EntitySlot stays
            // free.
            if (pools.Count >= EntitySlot)
            {
                return;
            }

            slot = pools.Count;
            pools.Add(pool);
        }

        int count = buffer.VerticesCount;
        float[]? floats = buffer.CustomFloats?.Values;
        byte[]? bytes = buffer.CustomBytes?.Values;
        int[]? flags = buffer.Flags;
        // Each vertex needs 4 custom floats, 12 custom bytes and one flag, so 100 vertices need
        // 400, 1200 and 100. Anything shorter is treated as an empty pool.
        if (count <= 0 || floats is null || bytes is null || flags is null
            || floats.Length < count * 4 || bytes.Length < count * 12 || flags.Length < count)
        {
            if (sent[slot])
            {
                LiveNative.SetParticles(renderer, slot, cubes ? 1 : 0, 0, null, null, null, null, null, 0f);
                sent[slot] = false;
            }

            return;
        }

        sent[slot] = true;
        // Motion is passed only with a finite, non-zero advance and 3 floats per vertex. Otherwise
        // fixed on the null array yields a null pointer, and an advance of 0 is sent.
        float[]? motion = moved is not null && float.IsFinite(advance) && advance != 0f && moved.Length >= count * 3
            ? moved
            : null;
        double* camera = stackalloc double[3] { cameraPos.X, cameraPos.Y, cameraPos.Z };
        fixed (float* floatPtr = floats)
        fixed (byte* bytePtr = bytes)
        fixed (int* flagPtr = flags)
        fixed (float* motionPtr = motion)
        {
            LiveNative.SetParticles(renderer, slot, cubes ? 1 : 0, count, camera, floatPtr, bytePtr, flagPtr, motionPtr,
                motion is null ? 0f : advance);
        }
    }
}
