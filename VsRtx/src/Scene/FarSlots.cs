/*
 * Tracks which region's tile occupies each slot of a paged atlas, where each page is a grid of
 * slots and the per-slot state lives in flat arrays indexed by page, row and column. Take seats a
 * region in the first aligned free square of its span. Release frees a region's cells. When no
 * free square exists, MakeRoom releases the farther holders of one square so that a later Take can
 * find it free. Clear resets all state and reserves one slot per page, and the constructor runs
 * it.
 */
using System;
using System.Collections.Generic;

namespace VsRtx.Scene;

internal sealed class FarSlots
{
    /// <summary>Where a region's tile sits: its page, its lower-left slot and its width in slots.</summary>
    public readonly record struct Placement(int Page, int X, int Y, int Span);

    public const int SlotTexels = 256;

    /// <summary>
    /// slotsPerPage is slotsAcross times slotsDown, and pages are laid end to end, so a slot's
    /// index is page * slotsPerPage + row * slotsAcross + column.
    /// </summary>
    private readonly int slotsAcross, slotsDown, slotsPerPage, pages;
    /// <summary>
    /// The keys are the only record of which regions are seated, because owner entries are not
    /// cleared by Release.
    /// </summary>
    private readonly Dictionary<long, Placement> tileOf = new();
    /// <summary>
    /// taken, reserved and owner all use the same flat slot index, and an owner entry only means
    /// something where taken is true.
    /// </summary>
    private readonly bool[] taken;
    private readonly bool[] reserved;
    private readonly long[] owner;

    public FarSlots(int slotsAcross, int slotsDown, int pages)
    {
        this.slotsAcross = slotsAcross;
        this.slotsDown = slotsDown;
        this.pages = pages;
        slotsPerPage = slotsAcross * slotsDown;
        taken = new bool[pages * slotsPerPage];
        reserved = new bool[pages * slotsPerPage];
        owner = new long[pages * slotsPerPage];
        Clear();
    }

    /// <summary>How many pages are needed to hold this many slots when each page gives slotsPerPage - 1 of
    /// them. Zero when a page has no room for even one.</summary>
    public static int PagesFor(int slotsPerPage, int slotsWanted)
        => slotsPerPage > 1 ? Math.Max(1, (slotsWanted + slotsPerPage - 2) / (slotsPerPage - 1)) : 0;

    public int Count => tileOf.Count;
    /// <summary>
    /// This is a live view of the dictionary keys, so enumerating it across a Take, Release or
    /// MakeRoom call that changes the map throws.
    /// </summary>
    public IEnumerable<long> Holders => tileOf.Keys;

    public void Clear()
    {
        tileOf.Clear();
        Array.Clear(taken);
        Array.Clear(reserved);
        // The last slot of each page stays reserved.
        for (int page = 0; page < pages; page++)
        {
            // This is the page's highest-column, highest-row slot, e.g. index 15 of page 0 on a
            // 4×4 page. Marking it taken keeps Place away from it, and marking it reserved keeps
            // MakeRoom from choosing it.
            int carrier = page * slotsPerPage + slotsPerPage - 1;
            taken[carrier] = true;
            reserved[carrier] = true;
        }
    }

    public bool TryGet(long region, out Placement at) => tileOf.TryGetValue(region, out at);

    /// <summary>The ring decides and a near region outranks any far one; within a ring, the nearer region wins.</summary>
    public static double RegionRank(int ring, double squaredDistance) => ring * 1e12 + squaredDistance;

    public Placement? Take(long region, int span)
    {
        // A matching span reuses the existing tile. A different span releases the old tile first,
        // so if no room is then found, the region is left with no tile and null is returned.
        if (tileOf.TryGetValue(region, out var had))
        {
            if (had.Span == span) return had;
            Release(region);
        }
        if (Place(span) is not { } at) return null;
        Mark(at, region);
        tileOf[region] = at;
        return at;
    }

    public void Release(long region)
    {
        // Only taken is cleared and owner keeps the old region, which is harmless because every
        // reader of owner checks taken first.
        if (!tileOf.Remove(region, out var tile)) return;
        for (int y = 0; y < tile.Span; y++)
        for (int x = 0; x < tile.Span; x++)
            taken[Index(tile.Page, tile.X + x, tile.Y + y)] = false;
    }

    /// <summary>Picks the spot of this span whose holders are all farther than this region, preferring the one
    /// whose nearest holder is farthest and then the one with the fewest holders, releases those holders and
    /// returns them. Empty when no such spot exists.</summary>
    public List<long> MakeRoom(long region, int span, Func<long, double> distance)
    {
        ArgumentNullException.ThrowIfNull(distance);
        double want = distance(region);
        int best = -1;
        // Starting at want means a candidate must rank above this region's own distance. A fully
        // free square keeps rank double.MaxValue, so it beats any square that needs evictions.
        double bestRank = want;
        int bestCount = int.MaxValue;
        var blockers = new List<long>();
        int total = pages * slotsPerPage;
        for (int i = 0; i < total; i++)
        {
            // This uses the same scan order as Place, so single tiles are sought from the end and
            // wide ones from the start.
            int slot = span > 1 ? i : total - 1 - i;
            var (page, x, y) = Position(slot);
            if (!Fits(x, y, span)) continue;
            blockers.Clear();
            double rank = double.MaxValue;
            bool ours = true;
            for (int dy = 0; dy < span && ours; dy++)
            for (int dx = 0; dx < span && ours; dx++)
            {
                int at = Index(page, x + dx, y + dy);
                if (reserved[at]) { ours = false; }
                else if (taken[at] && !blockers.Contains(owner[at]))
                {
                    double covered = distance(owner[at]);
                    // The square is ruled out by the region's own tile or by any holder no farther
                    // than the region. Each holder is counted once, even when it covers several
                    // cells.
                    ours = owner[at] != region && covered > want;
                    rank = Math.Min(rank, covered);
                    blockers.Add(owner[at]);
                }
            }
            if (!ours) continue;
            // Example: with want 100, square A held at 400 and 900 ranks 400, and square B held at
            // 250 ranks 250, so A wins. Equal ranks prefer fewer holders, and exact ties keep the
            // earlier square in scan order.
            if (rank > bestRank || (rank == bestRank && blockers.Count < bestCount))
            {
                best = slot; bestRank = rank; bestCount = blockers.Count;
            }
        }
        var victims = new List<long>();
        if (best < 0) return victims;
        var (sp, sx, sy) = Position(best);
        for (int dy = 0; dy < span; dy++)
        for (int dx = 0; dx < span; dx++)
        {
            int at = Index(sp, sx + dx, sy + dy);
            // Each distinct holder is released whole, so a wide tile that only overlaps the chosen
            // square frees cells outside it too.
            if (taken[at] && !victims.Contains(owner[at])) victims.Add(owner[at]);
        }
        foreach (var victim in victims) Release(victim);
        return victims;
    }

    private Placement? Place(int span)
    {
        int total = pages * slotsPerPage;
        for (int i = 0; i < total; i++)
        {
            // Single tiles fill from the last slot down, wide ones from the first slot up.
            int slot = span > 1 ? i : total - 1 - i;
            var (page, x, y) = Position(slot);
            if (!Fits(x, y, span)) continue;
            if (!Free(page, x, y, span)) continue;
            return new Placement(page, x, y, span);
        }
        return null;
    }

    /// <summary>
    /// Example: on 4×4 pages, slot 21 gives page 1 and remainder 5, which is column 1, row 1.
    /// </summary>
    private (int page, int x, int y) Position(int slot)
        => (slot / slotsPerPage, slot % slotsPerPage % slotsAcross, slot % slotsPerPage / slotsAcross);

    /// <summary>
    /// Squares start at multiples of their span, so span 2 on a 4-wide page starts only at column 0
    /// or 2. This keeps tiles of one span on a shared grid.
    /// </summary>
    private bool Fits(int x, int y, int span)
        => x % span == 0 && y % span == 0 && x + span <= slotsAcross && y + span <= slotsDown;

    private int Index(int p, int x, int y) => p * slotsPerPage + y * slotsAcross + x;

    private bool Free(int p, int x, int y, int span)
    {
        for (int dy = 0; dy < span; dy++)
        for (int dx = 0; dx < span; dx++)
            if (taken[Index(p, x + dx, y + dy)]) return false;
        return true;
    }

    /// <summary>
    /// Cells are overwritten without checking, and Take calls this only on a square that Place
    /// found free.
    /// </summary>
    private void Mark(Placement at, long region)
    {
        for (int dy = 0; dy < at.Span; dy++)
        for (int dx = 0; dx < at.Span; dx++)
        {
            int i = Index(at.Page, at.X + dx, at.Y + dy);
            taken[i] = true;
            owner[i] = region;
        }
    }
}
