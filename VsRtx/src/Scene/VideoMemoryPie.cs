/*
 * Draws where video memory goes as a 120-wedge pie with a legend of up to 14 rows. Update queries
 * the native library at most twice a second, fills one byte count per group through
 * VideoMemoryGroups, and sorts the groups biggest first with the free space last. SetWedges and
 * DrawLegend both read that order and those counts, and they show hidden wedges and blank rows
 * until a query has succeeded. A missing entry point turns Available off for good. Text textures
 * are created on the first legend draw and released in Dispose.
 */
using System.Runtime.InteropServices;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;

namespace VsRtx.Scene;

// Where the card's memory is: one wedge per group, ours, the DLSS ones, the
// framegen ones, the Vulkan driver, and every other program. From the native
// library's query, refreshed at most twice a second. A library without that
// query turns the whole thing off.
internal sealed class VideoMemoryPie : IDisposable
{
    public bool Available { get; private set; } = true;

    public const int Rows = 14;
    public const int Wedges = 120;

    readonly ICoreClientAPI api;

    AsyncTextTexture title;
    /// <summary>
    /// One entry per group in VideoMemoryGroups.Groups, indexed by group number.
    /// </summary>
    readonly ulong[] bytes = new ulong[VideoMemoryGroups.Groups.Length];
    /// <summary>
    /// Group numbers in display order, shared by the pie and the legend.
    /// </summary>
    readonly int[] order = new int[VideoMemoryGroups.Groups.Length];

    readonly AsyncTextTexture[] rows = new AsyncTextTexture[Rows];
    /// <summary>
    /// The group shown on each legend row, or -1 for a blank row without a swatch.
    /// </summary>
    readonly int[] rowGroups = new int[Rows];

    MemoryNative.Shares shares;
    long readAt;
    /// <summary>
    /// True only after the latest query succeeded; a failed query clears it while the earlier
    /// shares stay stored.
    /// </summary>
    bool have;

    public VideoMemoryPie(ICoreClientAPI api)
    {
        this.api = api;
        Array.Fill(rowGroups, -1);
    }

    // From the render thread only, at most twice a second.
    public void Update(nint live)
    {
        long now = Environment.TickCount64;
        // readAt starts at 0, so the first call queries at once; calls within 500 ms of the last
        // query return without querying.
        if (!Available || now - readAt < Cadence)
        {
            return;
        }

        readAt = now;
        // Size tells the native query the byte size of the struct it fills.
        var fresh = new MemoryNative.Shares { Size = (uint)Marshal.SizeOf<MemoryNative.Shares>() };
        try
        {
            have = MemoryNative.MemoryShares(live, ref fresh) == 1;
        }
        catch (EntryPointNotFoundException)
        {
            // The native library lacks the query, so the pie stays off from then on.
            Available = false;
            have = false;
            return;
        }

        if (!have)
        {
            return;
        }

        shares = fresh;
        VideoMemoryGroups.Fill(in shares, bytes);

        // Reset to 0..n-1 before each sort. The comparer then puts Free last and orders the rest
        // by bytes, largest first.
        for (int g = 0; g < order.Length; g++)
        {
            order[g] = g;
        }

        // By size, biggest first; the free space is whatever is left, so always last.
        Array.Sort(order, (a, b) => a == VideoMemoryGroups.Free ? 1 : b == VideoMemoryGroups.Free ? -1 : bytes[b].CompareTo(bytes[a]));
    }

    // The title above the pie, and the pie's height for a list of that many rows.
    public static float TitleHeight(float rowHeight) => MathF.Round(rowHeight * 1.5f);
    /// <summary>
    /// For example, radius 60, pad 8 and rowHeight 16 give a title of 24, and 14 rows of 16 (224)
    /// beat the 120 diameter, for 8·2 + 24 + 224 = 264.
    /// </summary>
    public static float Height(float radius, float pad, float rowHeight) => pad * 2 + TitleHeight(rowHeight) + MathF.Max(radius * 2, Rows * rowHeight);

    // Every wedge laid out around the centre; the ones no group uses are hidden.
    public void SetWedges(LiveFrameGraph.Bars bars, int first, float centreX, float centreY, float radius)
    {
        const float twoPi = MathF.PI * 2f;

        // Clockwise from the top; each group's count is bounded by the wedges still left,
        // and the last group takes whatever remains.
        double total = 0;
        foreach (ulong value in bytes)
        {
            total += value;
        }

        // Starts at the top; with screen y growing downward, growing angles run clockwise.
        float phase = -MathF.PI / 2;
        int used = 0;
        // total includes the free group. With no successful read, or a total of zero, the loop
        // does nothing and every wedge is hidden below.
        for (int i = 0; i < order.Length && have && total > 0; i++)
        {
            int group = order[i];
            // For example, 2 GiB of 8 GiB gives round(0.25 × 120) = 30 wedges. Clamping stops
            // rounding from overshooting 120, and the last group in order, the free space, takes
            // whatever is left.
            int count = (int)Math.Round(bytes[group] / total * Wedges);
            count = Math.Max(0, Math.Min(count, Wedges - used));
            if (i == order.Length - 1)
            {
                count = Wedges - used;
            }

            var (_, r, g, b) = VideoMemoryGroups.Groups[group];
            for (int j = 0; j < count; j++)
            {
                float from = phase + twoPi * used / Wedges;
                float to = phase + twoPi * (used + 1) / Wedges;
                // Each wedge is a quad with two corners on the centre, so it draws as a triangle
                // from the centre to the arc between from and to; free space is drawn at alpha
                // 160.
                bars.SetCorners(
                    first + used++, centreX, centreY,
                    centreX, centreY,
                    centreX + MathF.Cos(to) * radius, centreY + MathF.Sin(to) * radius,
                    centreX + MathF.Cos(from) * radius, centreY + MathF.Sin(from) * radius,
                    r, g, b, group == VideoMemoryGroups.Free ? (byte)160 : (byte)255);
            }
        }

        while (used < Wedges)
        {
            // Slots first through first + Wedges − 1 belong to this pie; unused ones are hidden so
            // earlier wedges don't stay on screen.
            bars.Hide(first + used++);
        }
    }

    // The legend beside the pie: the title, then a swatch and a line per group,
    // biggest first.
    public void DrawLegend(ClientMain game, float titleLeft, float titleTop, float left, float top, float rowHeight)
    {
        // Created on the first draw rather than in the constructor, and created again if drawn
        // after Dispose.
        title ??= new(api, () => LiveFrameGraph.Font(12f));
        for (int i = 0; i < Rows; i++)
        {
            rows[i] ??= new(api, () => LiveFrameGraph.Font(10f));
        }

        title.Set(have ? VideoMemoryGroups.Title(in shares) : "Video memory: waiting for the first second");
        // Percentages are of the larger of budget and process use: with an 8 GiB budget and 6 GiB
        // in use, a 2 GiB group reads 25%.
        double usedOf = have && shares.Budget > shares.Process ? shares.Budget : have ? shares.Process : 0;

        int shown = 0;
        foreach (int group in order)
        {
            if (!have || shown == Rows)
            {
                break;
            }

            if (bytes[group] < 1 << 20)
            {
                // Groups under a MiB are left off the list.
                continue;
            }

            SetRow(shown++, group, FormattableString.Invariant(
                $"{VideoMemoryGroups.Label(group, in shares)}  {bytes[group] >> 20} MiB  ({(usedOf > 0 ? bytes[group] / usedOf * 100 : 0):0}%)"));
        }

        // Leftover rows are blanked with group −1, so earlier text and swatches don't remain.
        while (shown < Rows)
        {
            SetRow(shown++, -1, " ");
        }

        // The swatch is a little over half a row tall and centred vertically in its row; the text
        // starts 0.8 of a row in to clear it.
        float square = MathF.Round(rowHeight * 0.55f);
        float textLeft = left + MathF.Round(rowHeight * 0.8f);
        for (int row = 0; row < Rows; row++)
        {
            int group = rowGroups[row];
            if (group >= 0)
            {
                var (_, r, g, b) = VideoMemoryGroups.Groups[group];
                // Swatches are drawn before the title and the row text.
                game.Render2DTexture(game.WhiteTexture(), left, top + row * rowHeight + (rowHeight - square) / 2, square, square, 50, new(r / 255f, g / 255f, b / 255f, 1));
            }
        }

        title.Render(titleLeft, titleTop + (TitleHeight(rowHeight) - title.Height) / 2);

        for (int row = 0; row < Rows; row++)
        {
            AsyncTextTexture t = rows[row];
            t.Render(textLeft, top + row * rowHeight + (rowHeight - t.Height) / 2);
        }
    }

    void SetRow(int row, int group, string text)
    {
        rowGroups[row] = group;
        rows[row].Set(text);
    }

    public void Dispose()
    {
        title?.Dispose();
        title = null;
        for (int i = 0; i < Rows; i++)
        {
            rows[i]?.Dispose();
            rows[i] = null;
        }
    }

    const int Cadence = 500;
}
