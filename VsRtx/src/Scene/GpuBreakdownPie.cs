/*
 * Shows one frame's GPU time per pass group as a pie and a legend, both driven by shared state:
 * per-group milliseconds, a drawing order of group indices, the total, and flags for whether
 * timings exist and whether the trace is split. SetWedges turns each group's share into a run of
 * three-degree wedge slots in a caller-owned bar buffer. DrawLegend fills text rows in the same
 * order and draws a colour swatch beside each. The text textures are created on the first
 * DrawLegend call and released by Dispose.
 */
using System;
using System.Globalization;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;

namespace VsRtx.Scene;

// GPU frame breakdown: each pass group's share of one frame's GPU time, drawn as a
// pie -- one wedge per group, arc length proportional to how long the group took.
internal sealed class GpuBreakdownPie : IDisposable
{
    // Wedges are the angles; Groups is the same list index for index.
    public const int Wedges = 120;

    /// <summary>
    /// One total row plus up to eleven group rows; unused rows are filled with blank text.
    /// </summary>
    private const int Rows = 12;
    private const int Capacity = 48;

    private readonly ICoreClientAPI api;
    /// <summary>
    /// Indexed by group index, the same length as GpuBreakdownGroups.Groups.
    /// </summary>
    private readonly float[] groupMs = new float[GpuBreakdownGroups.Groups.Length];
    /// <summary>
    /// Group indices in drawing order; the pie and the legend both walk this array, so wedges and
    /// rows share one order.
    /// </summary>
    private readonly int[] order = new int[GpuBreakdownGroups.Groups.Length];
    private readonly AsyncTextTexture[] rows = new AsyncTextTexture[Rows];
    /// <summary>
    /// Group index shown on each legend row, or -1 for a row with no swatch.
    /// </summary>
    private readonly int[] rowGroups = new int[Rows];
    private long readAt;
    private bool split;
    private float total;
    private bool haveTimings;

    public GpuBreakdownPie(ICoreClientAPI api)
    {
        this.api = api;
        // Starting every row at -1 means no swatch is drawn before the first legend fill.
        Array.Fill(rowGroups, -1);
    }

    // From the render thread, at most twice a second: the core's timed regions of the last
    // frame, summed into their groups and ordered longest first.
    public unsafe void Update(nint live)
    {
        long now = Environment.TickCount64;
        if (live == 0 || now - readAt < 500) return;
        readAt = now;
        var slices = stackalloc LiveNative.GpuSlice[Capacity];
        int traceSplit = 0;
        int count;
        try { count = LiveNative.GpuBreakdown(live, slices, Capacity, &traceSplit); }
        catch (EntryPointNotFoundException) { count = 0; }
        haveTimings = count > 0;
        if (!haveTimings) return;
        Array.Clear(groupMs);
        for (int i = 0; i < Math.Min(count, Capacity); i++)
            groupMs[GpuBreakdownGroups.GroupOf(LiveLink.Utf8(slices[i].Name))] += slices[i].Ms;
        total = 0f;
        foreach (float ms in groupMs) total += ms;
        split = traceSplit != 0;
        for (int i = 0; i < order.Length; i++) order[i] = i;
        Array.Sort(order, CompareByTimeDescending);
    }

    // The vertical space the pie takes to stay round (Radius + Pad above and below):
    // the caller sets it aside before drawing the legend beneath it.
    public static float Height(float radius, float pad)
    {
        // For example, radius 40 and pad 6 give 92.
        return radius * 2f + pad * 2f;
    }

    // One bar per wedge, groups in order starting at 12 o'clock and going clockwise; a
    // group takes its rounded share of the arc. Until the first timings come in, or
    // while the total is zero, no wedge is drawn and every bar is hidden.
    public void SetWedges(LiveFrameGraph.Bars bars, int first, float centreX, float centreY, float radius)
    {
        float top = -MathF.PI / 2f;
        int slot = 0;
        float sum = 0f;
        // Shares are taken against this sum over the ordered groups, not against total.
        for (int o = 0; o < order.Length && haveTimings; o++) sum += groupMs[order[o]];
        for (int o = 0; o < order.Length && haveTimings && sum > 0f; o++)
        {
            int groupIndex = order[o];
            // For example, 3 ms out of a 12 ms sum gives 0.25 * 120 = 30 slots.
            int count = (int)MathF.Round(groupMs[groupIndex] / sum * Wedges);
            // Rounding can overshoot 120 slots, so the count is clamped to the slots left.
            // Rounding down leaves slots that the loop at the end hides.
            if (o == order.Length - 1 || slot + count > Wedges)
            {
                count = Math.Max(0, Math.Min(count, Wedges - slot));
            }

            for (int i = 0; i < count; i++, slot++)
            {
                // Each slot spans Tau / 120, which is three degrees, measured from -PI/2.
                float a0 = top + MathF.Tau * slot / Wedges;
                float a1 = top + MathF.Tau * (slot + 1) / Wedges;
                // Two corners sit on the centre, so each quad collapses into a triangle.
                bars.SetCorners(first + slot, centreX, centreY, centreX, centreY,
                    centreX + MathF.Cos(a1) * radius, centreY + MathF.Sin(a1) * radius,
                    centreX + MathF.Cos(a0) * radius, centreY + MathF.Sin(a0) * radius,
                    GpuBreakdownGroups.Groups[groupIndex].R,
                    GpuBreakdownGroups.Groups[groupIndex].G,
                    GpuBreakdownGroups.Groups[groupIndex].B, 255);
            }
        }
        // Hides the unused slots, which is all of them when haveTimings is false or the sum is zero.
        for (; slot < Wedges; slot++) bars.Hide(first + slot);
    }

    // The total on the first row, then a swatch and a number for each group in the
    // wedge colour; a group still waiting for its timing gets no row, so the list fills
    // in as the timings come back.
    public void DrawLegend(ClientMain game, float left, float top, float rowHeight)
    {
        const float swatchSize = 0.55f;

        // After Dispose nulls the rows, the next call creates them again.
        if (rows[0] is null)
        {
            for (int row = 0; row < Rows; row++)
            {
                rows[row] = new AsyncTextTexture(api,
                    row == 0 ? () => LiveFrameGraph.Font(12f) : () => LiveFrameGraph.Font(10f));
            }
        }

        int nextRow = 0;
        SetRow(nextRow++, -1, haveTimings
            ? string.Create(CultureInfo.InvariantCulture,
                $"GPU {total:0.0} ms a frame{(split ? "" : ", the trace not yet split")}")
            : "GPU time a frame: waiting for the first half second");
        for (int o = 0; o < order.Length && nextRow < Rows; o++)
        {
            int groupIndex = order[o];
            // Groups under 0.05 ms would print as 0.00, so they get no row.
            if (!haveTimings || groupMs[groupIndex] < 0.05f) continue;
            SetRow(nextRow++, groupIndex, string.Create(CultureInfo.InvariantCulture,
                $"{GpuBreakdownGroups.Groups[groupIndex].Name}  {groupMs[groupIndex]:0.00} ms  ({groupMs[groupIndex] / total * 100f:0}%)"));
        }
        while (nextRow < Rows) SetRow(nextRow++, -1, " ");

        // For example, a rowHeight of 20 gives an 11 px swatch centred 4.5 px down the row, with
        // text starting 16 px in.
        float swatch = MathF.Round(rowHeight * swatchSize);
        float textLeft = left + MathF.Round(rowHeight * 0.8f);
        // Starts at 1 because row 0, the total, never has a swatch.
        for (int row = 1; row < Rows; row++)
        {
            int groupIndex = rowGroups[row];
            if (groupIndex < 0) continue;
            game.Render2DTexture(game.WhiteTexture(),
                left, top + row * rowHeight + (rowHeight - swatch) / 2f, swatch, swatch, 50f,
                new Vec4f(GpuBreakdownGroups.Groups[groupIndex].R / 255f,
                    GpuBreakdownGroups.Groups[groupIndex].G / 255f,
                    GpuBreakdownGroups.Groups[groupIndex].B / 255f, 1f));
        }
        for (int row = 0; row < Rows; row++)
        {
            AsyncTextTexture texture = rows[row];
            texture.Render(row == 0 ? left : textLeft, top + row * rowHeight + (rowHeight - texture.Height) / 2f);
        }
    }

    private void SetRow(int row, int group, string text)
    {
        rowGroups[row] = group;
        rows[row].Set(text);
    }

    public void Dispose()
    {
        for (int i = 0; i < Rows; i++)
        {
            // The null check covers Dispose running before any DrawLegend call.
            rows[i]?.Dispose();
            rows[i] = null;
        }
    }

    // Orders group indices by their time, longest first.
    private int CompareByTimeDescending(int a, int b)
    {
        // Comparing b to a reverses the natural order, putting the longest time first.
        return groupMs[b].CompareTo(groupMs[a]);
    }
}
