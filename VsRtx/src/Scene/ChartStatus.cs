/*
 * Takes one snapshot of video memory, chunk geometry pools, view distance and atlas pages, and
 * turns it into chart text. Read gathers the numbers from native calls, client settings and the
 * atlases, and falls back to zeros and false flags when a source fails. Lines then formats the
 * snapshot into five lines and uses a "not known" wording for any missing source.
 */
using System.Globalization;
using Vintagestory.API.Client;
using Vintagestory.Client.NoObf;
using VsRtx.Engine;

namespace VsRtx.Scene;

/// <summary>
/// What the chart draws beside its numbers: how the memory and the view range stand now.
/// Everything here is read between frames.
/// </summary>
internal readonly record struct ChartStatus(
    ulong VideoUsed,
    ulong VideoBudget,
    bool RoomKnown,
    bool PoolsFull,
    uint Waiting,
    ulong ChunkVertices,
    ulong RoomVertices,
    float TracedReach,
    int ViewSetting,
    int ViewAsked,
    string CapReason,
    string AtlasPages,
    int PageLimitWidth,
    int PageLimitHeight)
{
    /// <summary>
    /// Display divisors: VideoUsed 3221225472 prints as 3.0, and ChunkVertices 12500000 prints as
    /// 12.5 M.
    /// </summary>
    const double GiB = 1073741824.0;
    const double Mega = 1e6;
    /// <summary>
    /// An atlas page limit above this on either side adds a note to the last chart line.
    /// </summary>
    const int SafePageLimit = 4096;

    /// <summary>Used memory over the budget, as asked of the graphics system; zero while unknown.</summary>
    public double VideoShare => VideoBudget == 0 ? 0 : (double)VideoUsed / VideoBudget;

    /// <summary>Reads the live numbers between frames, on the main thread.</summary>
    public static unsafe ChartStatus Read(ICoreClientAPI api, nint live, string capReason)
    {
        ulong used = 0;
        ulong budget = 0;
        // Any result other than 1 counts as failure, and both numbers go back to zero so that
        // VideoShare is 0 and the chart says not known.
        if (LiveNative.ProcessVideoMemory(&used, &budget) != 1)
        {
            used = 0;
            budget = 0;
        }

        LiveNative.Room r = default;
        // A zero live handle skips sampling, and a sample with SampledMs zero counts as not yet
        // taken; the other fields of r are still passed on, but Lines shows them only when room is
        // true.
        bool room = live != 0 && LiveNative.SampleRoom(live, out r) == 1 && r.SampledMs != 0;

        int setting = ClientSettings.ViewDistance;
        int cap = RtxViewDistance.Cap;
        // The cap applies only when it is positive and below the setting: setting 512 with cap 256
        // gives 256, while a cap of 0 or 600 leaves 512 and blanks the reason.
        int asked = cap > 0 && cap < setting ? cap : setting;

        return new ChartStatus(
            used, budget,
            room,
            room && r.Full != 0,
            r.Waiting,
            r.ChunkVertices,
            r.RoomVertices,
            r.TracedReach,
            setting,
            asked,
            asked < setting ? capReason : "",
            AtlasLine(api),
            ClientSettings.MaxTextureAtlasWidth,
            ClientSettings.MaxTextureAtlasHeight);
    }

    static string AtlasLine(ICoreClientAPI api)
    {
        var block = api.BlockTextureAtlas;
        var item = api.ItemTextureAtlas;
        var entity = api.EntityTextureAtlas;
        if (block is null || Pages(block) == 0)
        {
            return "Atlas pages: none yet";
        }

        // When the item and entity atlases are missing or match the block atlas size, the size is
        // written once for all three; otherwise it is written only for blocks.
        bool same = Same(item, block) && Same(entity, block);
        return same
            ? string.Create(CultureInfo.InvariantCulture, $"Atlas pages of {block.Size.Width}x{block.Size.Height}: blocks {Pages(block)}, items {Pages(item)}, entities {Pages(entity)}")
            : string.Create(CultureInfo.InvariantCulture, $"Atlas pages: blocks {Pages(block)} of {block.Size.Width}x{block.Size.Height}, items {Pages(item)}, entities {Pages(entity)}");
    }

    internal static int Pages(ITextureAtlasAPI? atlas) => atlas?.AtlasTextures?.Count ?? 0;

    internal static bool Same(ITextureAtlasAPI? a, ITextureAtlasAPI b) =>
        a is null || (a.Size.Width == b.Size.Width && a.Size.Height == b.Size.Height);

    /// <summary>The lines for the chart, in order.</summary>
    public IReadOnlyList<string> Lines()
    {
        var lines = new List<string>(5);

        lines.Add(VideoBudget != 0
            ? string.Create(CultureInfo.InvariantCulture,
                $"Video memory {VideoUsed / GiB:0.0} GB of a {VideoBudget / GiB:0.0} GB budget ({VideoShare * 100:0} %)")
            : "Video memory: not known");

        lines.Add(RoomKnown
            ? PoolsFull
                ? string.Create(CultureInfo.InvariantCulture,
                    $"Chunk geometry {ChunkVertices / Mega:0.0} M vertices; pools full, {Waiting:N0} waiting")
                : string.Create(CultureInfo.InvariantCulture,
                    $"Chunk geometry {ChunkVertices / Mega:0.0} M vertices; room for {RoomVertices / Mega:0.0} M more")
            : "Chunk geometry: not sampled yet");

        // An asked value at or above the setting reads as set; a lower one shows both numbers,
        // followed by the reason and "cap" in brackets when a reason exists.
        string view = ViewAsked >= ViewSetting
            ? string.Create(CultureInfo.InvariantCulture, $"View distance {ViewSetting} blocks, as set")
            : string.Create(CultureInfo.InvariantCulture,
                $"View distance {ViewAsked} of {ViewSetting} blocks{(CapReason.Length > 0 ? " (" + CapReason + " cap)" : "")}");
        // Traced reach is added only when a room sample exists.
        lines.Add(RoomKnown
            ? string.Create(CultureInfo.InvariantCulture, $"{view}; traced to {TracedReach:0}")
            : view);

        lines.Add(AtlasPages);
        // Either side above 4096 counts as large; for example, 8192x4096 does.
        bool large = PageLimitWidth > SafePageLimit || PageLimitHeight > SafePageLimit;
        lines.Add(string.Create(CultureInfo.InvariantCulture,
            $"Atlas page limit {PageLimitWidth}x{PageLimitHeight} set{(large ? $"; the view keeps {SafePageLimit}" : "")}"));

        return lines;
    }
}
