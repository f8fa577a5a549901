/*
 * Gives each plaque metal a texture of its own in the block atlas by inserting a copy of its sheet
 * texture. For every such metal it records a move from the sheet's atlas rectangle to the copy's.
 * Start hooks the atlas load to build these records and publishes them through two static volatile
 * fields. Pages, PageCount and OnAnySheet read those fields, and an instance's For maps world
 * cells to the move of the plaque there. Until the atlas loads, every reader answers empty, false
 * or null, and each reader takes one snapshot of a field per call.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using VsRtx.Capture;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;

namespace VsRtx.Scene;

/// <summary>
/// The plaque cells of the world: where each metal's sheet texture and the plaque copy
/// inserted for it sit in the block atlas, and which plaque block, if any, is at a cell.
/// </summary>
internal sealed class PlaqueCells
{
    private const string LogPrefix = "[vspt] ";

    /// <summary>Every metal a plaque can be made of.</summary>
    private static readonly string[] Metals =
        ["bismuth", "bismuthbronze", "blackbronze", "brass", "copper", "gold", "iron",
         "meteoriciron", "lead", "molybdochalkos", "silver", "steel", "tinbronze"];

    /// <summary>The metal sheet texture the plaque copy is made from.</summary>
    private static AssetLocation Sheet(string metal) => new("game", "block/metal/sheet/" + metal + "1");

    /// <summary>The plaque copy of the metal inserted into the block atlas.</summary>
    private static AssetLocation Copy(string metal) => new("game", "block/metal/plaque/" + metal);

    // Each metal's move from its sheet to its plaque copy, set once the block atlas has
    // loaded and read from other threads.
    private static volatile Dictionary<string, PlaqueFinish.Move>? moves;

    // Every move with the atlas page its sheet lies on.
    private static volatile System.ValueTuple<PlaqueFinish.Move, int>[]? sheets;

    // Cached after the first lookup; Forget clears it.
    private IBlockAccessor accessor;

    public PlaqueCells(ICoreClientAPI api)
    {
        this.api = api;
    }

    private readonly ICoreClientAPI api;

    /// <summary>
    /// Turns the finish on (<see cref="Enabled"/>): once the block textures have loaded, each
    /// metal whose sheet is in the atlas gets its plaque copy inserted beside it.
    /// </summary>
    public static void Start(ICoreClientAPI api)
    {
        // With the finish off no handler is added, so moves and sheets stay null for the whole
        // session.
        if (!Enabled) return;
        // The handler runs on every block texture load and rebuilds both tables from scratch in
        // locals, assigning the fields only at the end.
        api.Event.BlockTexturesLoaded += () =>
        {
            ITextureAtlasAPI textures = api.BlockTextureAtlas;
            Dictionary<string, PlaqueFinish.Move> known = [];
            List<(PlaqueFinish.Move move, int sheetPage)> finished = [];
            foreach (string metal in Metals)
            {
                // A metal whose sheet is missing from the atlas gets no copy.
                TextureAtlasPosition sheet = textures[Sheet(metal)];
                // Metals the atlas lacks are skipped, including when the lookup hands back the
                // unknown-texture placeholder instead of null.
                if (sheet == null || ReferenceEquals(sheet, textures.UnknownTexturePosition)) continue;
                // Art supplies the pixels when the copy is not yet in the atlas, and a failed
                // insert or a null position leaves the metal out.
                if (!textures.GetOrInsertTexture(Copy(metal), out _, out TextureAtlasPosition copy, () =>
                    Art(api, metal))) continue;
                if (copy == null) continue;

                known[metal] = new PlaqueFinish.Move(
                    sheet.x1, sheet.y1, sheet.x2 - sheet.x1, sheet.y2 - sheet.y1,
                    copy.x1, copy.y1, copy.x2 - copy.x1, copy.y2 - copy.y1, copy.atlasNumber);
                // The sheet's own page is kept beside the move because OnAnySheet matches meshes
                // by the page their uv point into.
                finished.Add((known[metal], sheet.atlasNumber));
            }
            sheets = [.. finished];
            moves = known;
            api.Logger.Notification(string.Create(CultureInfo.InvariantCulture,
                $"{LogPrefix}Plaques: {known.Count} of {Metals.Length} metals have a face of their own in the block atlas (docs/decisions/0039-plaques.md)."));
        };
    }

    /// <summary>
    /// This maps the sheet location to its asset file, for example game:block/metal/sheet/copper1
    /// to textures/block/metal/sheet/copper1.png, and gives null when that asset is absent.
    /// </summary>
    private static BitmapRef Art(ICoreClientAPI api, string metal) =>
        api.Assets.TryGet(Sheet(metal).Clone().WithPathPrefixOnce("textures/").WithPathAppendixOnce(".png"))?.ToBitmap(api);

    /// <summary>The number of atlas pages the plaque copies land on; 0 until the atlas is
    /// loaded.</summary>
    public static int PageCount => Pages().Count();

    /// <summary>
    /// The pages the plaque copies land on, each once; empty until the atlas is loaded.
    /// </summary>
    public static IEnumerable<int> Pages()
    {
        Dictionary<string, PlaqueFinish.Move> seen = moves;
        if (seen == null) yield break;
        // Each distinct ToPage is yielded once, in dictionary order, and PageCount runs this
        // enumeration afresh on every read.
        HashSet<int> pages = [];
        foreach (PlaqueFinish.Move move in seen.Values)
            if (pages.Add(move.ToPage)) yield return move.ToPage;
    }

    /// <summary>
    /// Whether any face of the mesh has its uv on a metal sheet of the given atlas page
    /// (<see cref="PlaqueFinish.AnyFaceOnSheet"/>); false before the atlas is loaded.
    /// </summary>
    public static bool OnAnySheet(float[] uv, int[] indices, int vertexCount, int indexCount, int page)
    {
        // Only moves whose sheet lies on the given page reach the per-face test, so a mesh on
        // another page costs one comparison per metal.
        System.ValueTuple<PlaqueFinish.Move, int>[] onSheets = sheets;
        if (onSheets == null) return false;
        foreach ((PlaqueFinish.Move move, int sheetPage) in onSheets)
            if (sheetPage == page && PlaqueFinish.AnyFaceOnSheet(uv, indices, vertexCount, indexCount, move))
                return true;
        return false;
    }

    /// <summary>
    /// The lookup of plaque cells relative to the given origin in the given dimension: the
    /// move of the plaque's metal, or null where the cell holds no known plaque. Null before
    /// the atlas is loaded or when there is no world.
    /// </summary>
    public System.Func<int, int, int, PlaqueFinish.Move?> For(int originX, int originY, int originZ, int dimension)
    {
        // The accessor is fetched only once moves exist and stays uncached while the world is
        // null, so later calls try again.
        Dictionary<string, PlaqueFinish.Move> known = moves;
        IBlockAccessor reader = known == null ? null : accessor ??= api.World?.GetLockFreeBlockAccessor();
        if (reader == null || known == null) return null;

        // The closure keeps the reader and table it was made with, so a later Forget or atlas
        // reload leaves an existing lookup unchanged.
        return (x, y, z) =>
        {
            Block block = reader.GetBlock(new BlockPos(originX + x, originY + y, originZ + z, dimension));
            // A cell counts only if its code path starts with plaque- and its material variant has
            // a move. A plaque whose sheet was missing from the atlas therefore gives null, like
            // any other block.
            if (block?.Code == null
                || !block.Code.Path.StartsWith("plaque-", System.StringComparison.Ordinal)
                || block.Variant["material"] is not { } metal
                || !known.TryGetValue(metal, out PlaqueFinish.Move move)) return null;
            return move;
        };
    }

    /// <summary>
    /// Forgets the cached block accessor, so the next lookup asks the world for a fresh one.
    /// The atlas positions are kept.
    /// </summary>
    public void Forget() => accessor = null;

    /// <summary>
    /// Any value except exactly "0", an unset variable included, leaves the finish on.
    /// </summary>
    private static readonly bool Enabled = System.Environment.GetEnvironmentVariable("VS_RTX_PLAQUE_FINISH") != "0";
}
