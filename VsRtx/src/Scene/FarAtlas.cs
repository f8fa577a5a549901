/*
 * Manages the far-terrain texture atlas in the native core. Its pages are sized like the game's
 * block atlas and cut into 256-texel slots that FarSlots hands out per region. Follow runs every
 * frame with the current live. A new live drops all placements and starts a worker that uploads
 * blank colour pages and flat material pages. Once the core reports the first page index, the
 * queued tile colours, normals and swatches are written. Tile reserves a slot and returns its UV
 * rectangle, Upload and UploadNormals write into it, and Release frees it. page and sentTo change
 * only in Follow; the worker writes only failed.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace VsRtx.Scene;

// The atlas pages the far terrain tiles are drawn into: a slot per tile, sized
// like the block atlas, written to the native core a rectangle at a time.
internal sealed class FarAtlas
{
    const string LogPrefix = "[vspt] ";

    readonly ICoreClientAPI capi;

    /// <summary>
    /// Worked example for a 4096 by 4096 block atlas: 16 slots across and 256 slots per page. The
    /// page count comes from FarSlots.PagesFor.
    /// </summary>
    readonly int width, height, slotsAcross, slotsPerPage, pages;

    // Region key to slot and back.
    readonly FarSlots slots;

    const byte Roughness = 230;

    // The aux atlas slot the material pages go to.
    const int Slot = 3;

    // The live the pages were made for; the worker sets failed concurrently.
    nint sentTo;
    /// <summary>
    /// volatile so that Follow sees the worker's failure on its next call. Nothing here clears it,
    /// so Follow, Ready and Tile all refuse from then on.
    /// </summary>
    volatile bool failed;

    // The texels of one slot's side.
    public const int SlotTexels = 256;

    // The side of one swatch cell, in texels.
    const int SwatchTexels = 16;

    // Tiles arrive before the pages do; the pixels wait here until the first
    // page is in and are written then. Remembered per tile, so a retile before
    // arrival keeps the newest picture.
    readonly Dictionary<long, byte[]> waiting = new();
    /// <summary>
    /// Normals wait separately from colours, so a tile can have either or both queued. Forget drops
    /// both.
    /// </summary>
    readonly Dictionary<long, byte[]> waitingNormals = new();

    // No page until the core says one exists.
    int page = -1;

    // The swatch colours while a page waits for them (SetSwatches).
    FarRgb[] swatches = Array.Empty<FarRgb>();

    public FarAtlas(ICoreClientAPI capi, int slotsWanted)
    {
        ArgumentNullException.ThrowIfNull(capi);
        this.capi = capi;

        // The atlas size is read once, at construction.
        width = capi.BlockTextureAtlas.Size.Width;
        height = capi.BlockTextureAtlas.Size.Height;

        // Integer division drops any remainder narrower than a slot. For example, a 4096 by 2048
        // atlas gives 16 across, 8 down and 128 slots per page.
        slotsAcross = width / SlotTexels;
        slotsPerPage = slotsAcross * (height / SlotTexels);
        pages = FarSlots.PagesFor(slotsPerPage, slotsWanted);
        slots = new FarSlots(slotsAcross, height / SlotTexels, pages);
    }

    // A swatch's texel centre inside the last slot of a page.
    public (float U, float V) Swatch(FarTile tile, int index)
    {
        // The last slot of each page holds 16 by 16 swatch cells of 16 texels each. For a
        // 4096-wide atlas, last is 255, at x 15 and y 15. Index 17 is column 1, row 1, so texelX =
        // 3840 + 16 + 8 = 3864, the centre of that cell.
        int last = slotsPerPage - 1;
        int x = last % slotsAcross, y = last / slotsAcross;
        float texelX = x * SlotTexels + index % SwatchTexels * SwatchTexels + 8f;
        float texelY = y * SlotTexels + index / SwatchTexels * SwatchTexels + 8f;
        return (texelX / width, texelY / height);
    }

    // The mean colour per block, in slot order, into the last slot of every
    // page, stored as sRGB. Held until the first page exists.
    public void SetSwatches(nint live, FarRgb[] colours)
    {
        // The colours are kept even when they can't be written yet. Follow calls WriteSwatches
        // again once the first page exists.
        swatches = colours;
        WriteSwatches(live);
    }

    unsafe void WriteSwatches(nint live)
    {
        // Nothing is written before the core reports a page, for a live other than the one the
        // pages were made for, or when there are no colours.
        if (page < 0 || live == 0 || live != sentTo || swatches.Length == 0)
        {
            return;
        }

        byte[] strip = new byte[SlotTexels * SlotTexels * 4];
        for (int y = 0; y < SlotTexels; y++)
        {
            for (int x = 0; x < SlotTexels; x++)
            {
                // The cell index is row * 16 + column, matching Swatch; for example, texel (40,
                // 20) lies in cell 1 * 16 + 2 = 18. Cells beyond the colours given get a dark
                // grey.
                int index = y / SwatchTexels * SwatchTexels + x / SwatchTexels;
                FarRgb c = index < swatches.Length
                    ? swatches[index]
                    : new(0.2f, 0.2f, 0.2f);
                int p = (y * SlotTexels + x) * 4;
                strip[p] = FarRgb.ToSrgb(c.R);
                strip[p + 1] = FarRgb.ToSrgb(c.G);
                strip[p + 2] = FarRgb.ToSrgb(c.B);
                strip[p + 3] = 255;
            }
        }

        // One strip serves every page. The same slot, slotsPerPage - 1, is written on each of the
        // pages counting up from page.
        int tile = slotsPerPage - 1;
        fixed (byte* rows = strip)
            for (int k = 0; k < pages; k++)
            {
                EntityNative.UpdateAtlasRegion(live, page + k,
                    tile % slotsAcross * SlotTexels, tile / slotsAcross * SlotTexels,
                    SlotTexels, SlotTexels, rows);
            }
    }

    /// <summary>
    /// Tile depends on this. It is false before the core reports a page, and permanently false
    /// after a worker failure.
    /// </summary>
    public bool Ready => page >= 0 && !failed;
    /// <summary>
    /// This count includes the last slot of each page, the one the swatches are written into.
    /// </summary>
    public int Capacity => pages * slotsPerPage;
    public int InUse => slots.Count;

    // Followed every frame; `live` is 0 while nothing is resident.
    // Returns false until the atlas can be written and its rect trusted.
    public unsafe bool Follow(nint live, Func<nint> current, out bool rebake)
    {
        rebake = false;

        // pages is 0 when FarSlots.PagesFor gives none; in that case the atlas never starts.
        if (failed || pages == 0)
        {
            return false;
        }

        // A new live: its pages are made afresh.
        if (live != sentTo)
        {
            // Everything tied to the old live is dropped at once: placements, queued pixels and
            // the page index. rebake is set so the caller learns its tiles were dropped.
            sentTo = live;
            page = -1;
            slots.Clear();
            waiting.Clear();
            waitingNormals.Clear();
            rebake = true;

            if (live == 0)
            {
                // With no live there is nothing to build. The call returns true with rebake set,
                // so the caller still hears of the reset.
                return true;
            }

            // The pages are made on a worker, off the main thread.
            Task.Run(() =>
            {
                // The read guard keeps the live from being released while
                // the pages are made.
                LiveLink.NativeGate.EnterReadLock();
                try
                {
                    // This check runs after the lock is taken, so a live replaced while the task
                    // waited is left alone.
                    if (current() != live)
                    {
                        // The live has already been replaced.
                        return;
                    }

                    // Materials are sent only after the colour pages are accepted. A refusal or an
                    // exception sets failed, which Follow tests first on every later frame.
                    if (!SendBlank(live))
                    {
                        failed = true;
                    }
                    else
                    {
                        SendMaterials(live);
                    }
                }
                catch (Exception threw)
                {
                    failed = true;
                    capi.Logger.Warning(
                        $"[vspt] Far terrain atlas: its pages could not be made: {threw.Message}");
                }
                finally { LiveLink.NativeGate.ExitReadLock(); }
            });
        }
        if (live == 0)
        {
            return false;
        }

        // Polled every frame. A call that does not return 1, or an index equal to the stored one,
        // returns rebake. That is false on every frame except the one where the live changed.
        int first;
        if (FarNative.GetAtlasPage(live, &first) != 1 ||
            first == page)
        {
            return rebake;
        }

        page = first;
        // A negative index reported by the core is stored, but nothing is written to it.
        if (page >= 0)
        {
            // Write what arrived before the pages.
            foreach (var (region, rgba) in waiting)
            {
                // Only regions that still hold a slot are written. Release and MakeRoom have
                // already removed the queued data of freed regions.
                if (slots.TryGet(region, out var placed))
                {
                    Write(live, placed, rgba);
                }
            }

            waiting.Clear();

            foreach (var (region, rgba) in waitingNormals)
            {
                if (slots.TryGet(region, out var placed))
                {
                    WriteNormals(live, placed, rgba);
                }
            }

            waitingNormals.Clear();

            // Swatches set before the page existed are written here.
            WriteSwatches(live);

            capi.Logger.Notification(string.Create(CultureInfo.InvariantCulture,
                $"{LogPrefix}Far terrain atlas: {pages} page(s) of {width}x{height} at page {page}, {slotsPerPage} slots of {SlotTexels} a page."));
        }

        return true;
    }

    // A slot for a tile at a span's worth of texels, keeping the one it
    // already holds when its span is unchanged. `distance` lets the atlas
    // make room: the released regions are appended to `released`, and
    // whoever owns the tiles takes them off the far field.
    // Null where no slot could be had.
    public FarTile? Tile(long region, int texels, Func<long, double>? distance,
        List<long> released)
    {
        ArgumentNullException.ThrowIfNull(released);
        if (!Ready)
        {
            return null;
        }

        // The span is counted in slots: 512 texels gives 2, a 2 by 2 block of slots. Anything
        // under 256 still takes one slot.
        int span = Math.Max(1, texels / SlotTexels);

        // A changed span: the waiting pixels are stale.
        if (slots.TryGet(region, out var placed) && placed.Span != span)
        {
            Forget(region);
        }

        var slot = slots.Take(region, span);
        if (slot == null && distance != null)
        {
            // MakeRoom picks victims using the distance function. Each victim's queued data is
            // dropped, and its region is added to released so the caller can remove those tiles.
            foreach (long victim in slots.MakeRoom(region, span, distance))
            {
                Forget(victim);
                released.Add(victim);
            }

            // There is one retry only. If room still can't be made, the result is null.
            slot = slots.Take(region, span);
        }

        if (slot is not { } at)
        {
            return null;
        }

        // The UV rectangle is inset by half a texel. For a slot at X 3, Y 0 with span 1 on a 4096
        // atlas, u starts at 768.5/4096 and spans 255/4096, ending at the centre of texel 1023.
        // The page is absolute: page plus the slot's page offset.
        int colourSpan = at.Span * SlotTexels;
        int x = at.X * SlotTexels, y = at.Y * SlotTexels;
        return new FarTile(page + at.Page,
            (x + 0.5f) / width, (y + 0.5f) / height,
            (colourSpan - 1f) / width, (colourSpan - 1f) / height);
    }

    // The span a tile's pixels arrive at, by its region (0 if unknown).
    public int TexelsOf(long region) =>
        slots.TryGet(region, out var at) ? at.Span * SlotTexels : 0;

    // Gives a region's slot back, waiting data included; a stale copy of
    // either would refill the slot's next owner.
    public void Release(long region)
    {
        Forget(region);
        slots.Release(region);
    }

    void Forget(long region)
    {
        waiting.Remove(region);
        waitingNormals.Remove(region);
    }

    // A tile's colours at its slot.
    public void Upload(nint live, long region, byte[] rgba)
    {
        ArgumentNullException.ThrowIfNull(rgba);
        // Pixels are silently dropped for a region without a slot, when there is no live, or for a
        // live other than the current one.
        if (!slots.TryGet(region, out var at) || live == 0 || live != sentTo)
        {
            return;
        }

        // A span is square, so one side names the byte count.
        int span = at.Span * SlotTexels;
        // A span-1 tile must be exactly 256 * 256 * 4 = 262144 bytes, and a span-2 tile four times
        // that. Any other length is ignored.
        if (rgba.Length != span * span * 4)
        {
            return;
        }

        if (page < 0)
        {
            // No page yet; the pixels wait for the first one.
            waiting[region] = rgba;
            return;
        }

        Write(live, at, rgba);
    }

    // A tile's normals at the same slot.
    public void UploadNormals(nint live, long region, byte[] rgba)
    {
        ArgumentNullException.ThrowIfNull(rgba);
        if (!slots.TryGet(region, out var at) || live == 0 || live != sentTo)
        {
            return;
        }

        int span = at.Span * SlotTexels;
        if (rgba.Length != span * span * 4)
        {
            return;
        }

        if (page < 0)
        {
            waitingNormals[region] = rgba;
            return;
        }

        WriteNormals(live, at, rgba);
    }

    unsafe void WriteNormals(nint live, FarSlots.Placement at, byte[] rgba)
    {
        int span = at.Span * SlotTexels;
        fixed (byte* rows = rgba)
        {
            FarNative.UpdateNormalRegion(live, page + at.Page, at.X * SlotTexels, at.Y * SlotTexels, span, span, rows);
        }
    }

    // The material pages of the aux slot: normal pages flat, surface pages at
    // the default surface, material ids zero, one material in the table.
    // Runs on a worker.
    unsafe void SendMaterials(nint live)
    {
        // Runs on the worker after SendBlank succeeded. It builds every page and hands all of them
        // over in one call.
        long started = Stopwatch.GetTimestamp();
        int texels = width * height;
        byte[][] normalPages = new byte[pages][];
        byte[][] surfacePages = new byte[pages][];
        ushort[][] idPages = new ushort[pages][];

        // A flat normal, and the surface default with roughness 230 first.
        uint flatNormal = System.Buffers.Binary.BinaryPrimitives
            .ReadUInt32LittleEndian(new byte[] { 128, 128, 255, 128 });
        uint flatSurface = System.Buffers.Binary.BinaryPrimitives
            .ReadUInt32LittleEndian(new byte[] { Roughness, 0, 0, 255 });
        for (int k = 0; k < pages; k++)
        {
            // Every byte is written by the fills below, so the zeroing the
            // heap gives is not paid for.
            normalPages[k] = GC.AllocateUninitializedArray<byte>(texels * 4);
            surfacePages[k] = GC.AllocateUninitializedArray<byte>(texels * 4);
            // The ids need the zeroing, so these pages come from a plain new.
            idPages[k] = new ushort[texels];
            // Casting to uint fills four bytes per step. On a little-endian machine, reading the
            // pattern as little-endian puts its bytes back in the listed order.
            MemoryMarshal.Cast<byte, uint>(normalPages[k].AsSpan()).Fill(flatNormal);
            MemoryMarshal.Cast<byte, uint>(surfacePages[k].AsSpan()).Fill(flatSurface);
        }

        LiveNative.Material[] table = [new() { Authored = 1u }];
        // GCHandles are used because a variable number of page arrays can't all be fixed in one
        // statement. Every array stays pinned through the native call.
        List<GCHandle> pins = [];
        nint Pin(Array array)
        {
            GCHandle handle = GCHandle.Alloc(array, GCHandleType.Pinned);
            pins.Add(handle);
            return handle.AddrOfPinnedObject();
        }

        try
        {
            byte*[] normals = new byte*[pages], surfaces = new byte*[pages];
            ushort*[] ids = new ushort*[pages];
            for (int k = 0; k < pages; k++)
            {
                normals[k] = (byte*)Pin(normalPages[k]);
                surfaces[k] = (byte*)Pin(surfacePages[k]);
                ids[k] = (ushort*)Pin(idPages[k]);
            }

            // The pointer arrays are fixed as well, giving the byte** and ushort** fields of
            // Materials.
            fixed (LiveNative.Material* tablePointer = table)
            fixed (byte** normalsP = normals)
            fixed (byte** surfacesP = surfaces)
            fixed (ushort** idsP = ids)
            {
                LiveNative.Materials materials = new()
                {
                    NormalPages = normalsP,
                    SurfacePages = surfacesP,
                    IdPages = idsP,
                    Table = tablePointer,
                    MaterialCount = 1u,
                };

                long handedOver = Stopwatch.GetTimestamp();
                int result = EntityNative.SetAuxAtlasMaterials(
                    live, Slot, width, height, pages, &materials);
                capi.Logger.Notification(string.Create(CultureInfo.InvariantCulture,
                    $"{LogPrefix}Far terrain atlas: the material pages made on a worker in {Stopwatch.GetElapsedTime(started, handedOver).TotalMilliseconds:0.0} ms and handed over in {Stopwatch.GetElapsedTime(handedOver).TotalMilliseconds:0.0}"));
                // A refusal is only logged. failed is not set, so the colour pages stay in use.
                if (result != 1)
                {
                    capi.Logger.Warning(
                        $"[vspt] Far terrain atlas: its materials were refused; lit faces " +
                        $"will have no normals to read.");
                }
            }
        }
        finally
        {
            // The pins are freed even if the call throws, so no page array stays pinned
            // afterwards.
            foreach (GCHandle pin in pins)
            {
                pin.Free();
            }
        }
    }

    unsafe void Write(nint live, FarSlots.Placement at, byte[] rgba)
    {
        int span = at.Span * SlotTexels;
        fixed (byte* rows = rgba)
        {
            // The rectangle is span by span texels, starting at the slot's corner on the absolute
            // page page + at.Page.
            EntityNative.UpdateAtlasRegion(live, page + at.Page, at.X * SlotTexels, at.Y * SlotTexels, span, span, rows);
        }
    }

    // Blank pages before any tile has arrived; every tile's pixels replace
    // theirs as they land. Runs on a worker.
    unsafe bool SendBlank(nint live)
    {
        long started = Stopwatch.GetTimestamp();
        // Every byte 110.
        byte[][] blank = new byte[pages][];
        for (int k = 0; k < pages; k++)
        {
            // Every byte is written here, so the zeroing is not paid for.
            blank[k] = GC.AllocateUninitializedArray<byte>(width * height * 4);
            Array.Fill<byte>(blank[k], 110);
        }

        // The byte arrays sit on the managed heap; pin them for the call.
        List<GCHandle> pins = new();
        try
        {
            // The stack table holds one pointer per page and lives only for this call.
            byte** pointers = stackalloc byte*[pages];
            for (int k = 0; k < pages; k++)
            {
                GCHandle handle = GCHandle.Alloc(blank[k], GCHandleType.Pinned);
                pins.Add(handle);
                pointers[k] = (byte*)handle.AddrOfPinnedObject();
            }

            long handedOver = Stopwatch.GetTimestamp();
            // The live is the one the worker checked as current just before, while holding the
            // read lock.
            int result = FarNative.SetAtlas(live, width, height, pages, pointers);
            capi.Logger.Notification(string.Create(CultureInfo.InvariantCulture,
                $"{LogPrefix}Far terrain atlas: {pages} blank page(s) made on a worker in {Stopwatch.GetElapsedTime(started, handedOver).TotalMilliseconds:0.0} ms and handed over in {Stopwatch.GetElapsedTime(handedOver).TotalMilliseconds:0.0}"));
            if (result == 1)
            {
                return true;
            }

            capi.Logger.Warning(
                $"[vspt] Far terrain atlas: the native core refused it; the far field keeps " +
                $"its flat surfaces.");
            return false;
        }
        finally
        {
            foreach (GCHandle handle in pins)
            {
                handle.Free();
            }
        }
    }
}
