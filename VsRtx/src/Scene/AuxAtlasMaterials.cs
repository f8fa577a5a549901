/*
 * Send runs on the caller's thread: it reads the live handle, captures the atlas pages, takes a
 * new generation number for the slot and starts BakeAndSend on the thread pool. That task bakes
 * the pack's materials. Then, under the native gate's read lock, it checks that neither the handle
 * nor the slot's generation has changed before Hand pins the baked arrays and passes pointers to
 * them to the core.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using VsRtx.Capture;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace VsRtx.Scene;

/// <summary>
/// Bakes the materials of the entity atlas or the item atlas and hands them to the core's
/// slot for that atlas.
///
/// One bake runs off the main thread per sending, since a pack's normal maps take a while;
/// a generation counter drops a bake that a later sending made stale, and a bake is also
/// dropped when a reset moved the core while it ran.
/// </summary>
internal static class AuxAtlasMaterials
{
    private const string LogPrefix = "[vspt] ";

    /// <summary>The core's slot for the entity atlas and the one for the item atlas.</summary>
    public const int EntitySlot = 0, ItemSlot = 1;

    /// <summary>
    /// One counter per slot, indexed by EntitySlot and ItemSlot; only Interlocked and Volatile
    /// touch it, since sends and bakes run on different threads.
    /// </summary>
    private static readonly int[] Generations = new int[2];

    /// <summary>Starts the bake and the hand-over; safe before a connection and mid-reset.</summary>
    public static void Send(ICoreClientAPI api, Func<nint> liveHandle, int slot,
        ITextureAtlasAPI atlas, string packFolder, ILogger log)
    {
        // The handle read here is kept and compared again after the bake, which is how a reset
        // during the bake is noticed.
        nint live = liveHandle();
        if (live == 0 || atlas == null || packFolder == null) return;

        SceneCapture capture = new();
        SceneModSystem.AddAtlas(api, capture, atlas);
        // An atlas with no page, or with an empty first page, has nothing to bake and takes no
        // generation.
        if (capture.AtlasPages.Count == 0 || capture.AtlasPages[0].Rgba.Length == 0) return;

        // Incrementing before the task starts makes any earlier task for the same slot stale, even
        // if that task has not finished.
        int generation = Interlocked.Increment(ref Generations[slot]);
        Task.Run(() => BakeAndSend(liveHandle, live, slot, generation, capture, packFolder, log));
    }

    private static void BakeAndSend(Func<nint> liveHandle, nint live, int slot, int generation,
        SceneCapture capture, string packFolder, ILogger log)
    {
        MaterialSidecar sidecar;
        MaterialBakeReport report;

        try
        {
            IMaterialTextures source = MaterialSources.Get(packFolder);
            // A pack folder with no material source bakes nothing.
            if (source == null) return;
            (sidecar, report) = MaterialBaker.Bake(capture, source, false);
        }
        catch (Exception exception) when (exception is System.IO.IOException or System.IO.InvalidDataException or UnauthorizedAccessException)
        {
            // An unreadable page or pack: this atlas's materials are left out.
            log.Warning($"{LogPrefix}The {Name(slot)} atlas's materials were not baked: {exception.Message}");
            return;
        }

        // The read lock is held across both the staleness check and the native call, so both
        // happen under one hold of the gate.
        LiveLink.NativeGate.EnterReadLock();
        try
        {
            // Dropped when a reset moved the session's core or a later sending superseded this
            // one.
            if (liveHandle() != live || Volatile.Read(in Generations[slot]) != generation) return;
            unsafe { Hand(live, slot, capture, sidecar, report, log); }
        }
        finally { LiveLink.NativeGate.ExitReadLock(); }
    }

    private static unsafe void Hand(nint live, int slot, SceneCapture capture, MaterialSidecar sidecar,
        MaterialBakeReport report, ILogger log)
    {
        // The page count comes from NormalPages; SurfacePages and IdPages are read at the same
        // indices.
        int pages = sidecar.NormalPages.Count;
        byte*[] normals = new byte*[pages], surfaces = new byte*[pages];
        ushort*[] ids = new ushort*[pages];

        LiveNative.Material[] table = new LiveNative.Material[sidecar.Materials.Count];
        for (int i = 0; i < table.Length; i++) table[i] = LiveNative.MaterialOf(sidecar.Materials[i]);

        List<GCHandle> pins = [];
        // Each handle is listed as soon as it is made, so the finally frees every pinned array
        // even when a later pin or the native call throws.
        nint Pinned(Array array) { GCHandle handle = GCHandle.Alloc(array, GCHandleType.Pinned); pins.Add(handle); return handle.AddrOfPinnedObject(); }

        try
        {
            for (int p = 0; p < pages; p++)
            {
                normals[p] = (byte*)Pinned(sidecar.NormalPages[p]);
                surfaces[p] = (byte*)Pinned(sidecar.SurfacePages[p]);
                ids[p] = (ushort*)Pinned(sidecar.IdPages[p]);
            }

            // The pointer arrays and the table must also stay fixed while the core reads the
            // handed struct.
            fixed (LiveNative.Material* tableP = table)
            fixed (byte** normalsP = normals, surfacesP = surfaces)
            fixed (ushort** idsP = ids)
            {
                LiveNative.Materials handed = new()
                {
                    NormalPages = normalsP, SurfacePages = surfacesP, IdPages = idsP, Table = tableP,
                    MaterialCount = (uint)table.Length
                };

                // Every page is given the first capture page's width and height; the note is
                // logged only when the core returns 1 and at least one entry had a surface map.
                if (EntityNative.SetAuxAtlasMaterials(live, slot,
                    capture.AtlasPages[0].Width, capture.AtlasPages[0].Height, pages, &handed) == 1
                    && report.WithSurfaceMap > 0)
                {
                    log.Notification($"{LogPrefix}The {Name(slot)} atlas takes authored materials: " +
                        $"{report.WithSurfaceMap} of {report.Entries} entries, {report.Emitters} emitters.");
                }
            }
        }
        finally { foreach (GCHandle handle in pins) handle.Free(); }
    }

    /// <summary>
    /// Any slot other than EntitySlot is named item.
    /// </summary>
    private static string Name(int slot) => slot == EntitySlot ? "entity" : "item";
}
