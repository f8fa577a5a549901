/*
 * Decides which world cells hold a lantern and marks the glass and flame of held and mounted
 * lantern meshes. For builds a per-origin cell test that reads through a lock-free block accessor,
 * which is cached in a field until Forget clears it. A cell counts when its block is a lantern,
 * when its ground storage holds one, or when it sits above a downward-offset slab and holds one.
 * CandleTexel reads the candle flame's rectangle from the block atlas. Held and Mounted both go
 * through Treated, which clones the mesh, sorts its quads into glass and flame index lists, and
 * hands those lists to LanternGlass.
 */
using System;
using System.Collections.Generic;
using VsRtx.Capture;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace VsRtx.Scene;

// Lanterns as glass with a flame inside: which cells hold a lantern (placed, set on ground storage,
// or set into a slab), where the candle texel sits on the block atlas, and the treatment of held
// and mounted lantern meshes so their glass and flame are marked for the ray traced view.
internal sealed class LanternCells
{
    // The light a held lantern carries.
    public const float HeldLanternLumens = 31300f;

    private readonly ICoreClientAPI api;
    private readonly SlabOffset slabs;
    /// <summary>
    /// Filled lazily by For. Each closure captures its own copy of the reader, so a closure built
    /// before Forget keeps using the old accessor.
    /// </summary>
    private IBlockAccessor accessor;

    /// <summary>
    /// slabs may be null, and the cell test then skips the slab case.
    /// </summary>
    public LanternCells(ICoreClientAPI api) { this.api = api; slabs = SlabOffset.For(api); }

    // A test, relative to the given origin, of whether a cell holds a lantern. Null while the
    // world has no block accessor yet.
    public System.Func<int, int, int, bool> For(int originX, int originY, int originZ, int dimension)
    {
        // Fetched only while the cache is empty. It stays null while the client has no world.
        var reader = accessor ??= api.World?.GetLockFreeBlockAccessor();
        if (reader == null) return null;
        return (int x, int y, int z) =>
        {
            // Offsets are relative to the origin, so origin (100, 64, -20) with offset (1, 2, 3)
            // reads cell (101, 66, -17).
            var pos = new BlockPos(originX + x, originY + y, originZ + z, dimension);
            if (IsLantern(reader, pos)) return true;
            // A lantern set into a slab sits in the cell above it: count that cell only where
            // the slab is offset downward and what is there is a lantern.
            if (slabs == null) return false;
            // Up moves this same position. That is harmless, because each call builds a fresh
            // BlockPos.
            pos.Up();
            return slabs.At(reader, pos) < 0 && IsLantern(reader, pos);
        };
    }

    private static bool IsLantern(IBlockAccessor reader, BlockPos pos)
        => reader.GetBlock(pos) is BlockLantern || HoldsLantern(reader.GetBlockEntity(pos));

    // A lantern placed on ground storage is an item in that storage's inventory, not a lantern
    // block. The inventory may change while it is read, which counts as no lantern.
    private static bool HoldsLantern(BlockEntity entity)
    {
        if (!(entity is BlockEntityGroundStorage ground)) return false;
        try
        {
            // Any held stack whose block is a lantern answers true at once. Empty slots and slots
            // holding items fall through.
            foreach (var held in ground.Inventory)
                if (held?.Itemstack?.Block is BlockLantern) return true;
        }
        catch (System.InvalidOperationException) { return false; }
        return false;
    }

    // The texture the lantern's flame is drawn from.
    private static readonly AssetLocation CandleTexture = new AssetLocation("game", "block/candle");

    // The candle's flame on the block atlas: its atlas number, its corner and the size of one of
    // its 32 texels. Null where the atlas does not hold it.
    public (int atlasNumber, float u, float v, float width, float height)? CandleTexel()
    {
        var atlas = api.BlockTextureAtlas?[CandleTexture];
        // An empty or inverted rectangle is rejected, so a zero or negative texel size never
        // reaches callers.
        if (atlas == null || atlas.x2 <= atlas.x1 || atlas.y2 <= atlas.y1) return null;
        // For example, x1 = 0.25 and x2 = 0.2578125 give a texel width of 0.0078125 / 32 =
        // 0.000244140625.
        return (atlas.atlasNumber, atlas.x1, atlas.y1,
                (atlas.x2 - atlas.x1) / 32f, (atlas.y2 - atlas.y1) / 32f);
    }

    // A held lantern, textured off the block atlas.
    public static MeshData Held(ICoreClientAPI api, MeshData mesh) => Treated(mesh, api.BlockTextureAtlas, 2.4f);

    // A mounted lantern, textured off the entity atlas, with a larger flame.
    public static MeshData Mounted(ICoreClientAPI api, MeshData mesh) => Treated(mesh, api.EntityTextureAtlas, 3.5f);

    // The same treatment for both, so a fix to glass belongs in one place.
    private static MeshData Treated(MeshData mesh, ITextureAtlasAPI atlas, float scale)
    {
        // When any array is missing, the original mesh is returned untouched rather than a clone.
        if (mesh.xyz == null || mesh.Uv == null || mesh.Flags == null || mesh.Indices == null
            || mesh.RenderPassesAndExtraBits == null) return mesh;
        // Cloned rather than mutated: VS owns the mesh object it hands the renderer, not this line.
        var meshData = mesh.Clone();
        var glass = new List<int>();
        var flame = new List<int>();
        // Quads in the Transparent pass are the glass, all others may carry the flame. A quad
        // without a render pass entry counts as not glass.
        for (int l = 0; (l + 1) * IndicesPerQuad <= meshData.IndicesCount; l++)
        {
            // Render passes are read one per quad, so quad l reads entry l. Quads past
            // RenderPassCount get -1 and therefore land in the flame list.
            int pass = l < meshData.RenderPassCount ? meshData.RenderPassesAndExtraBits[l] : -1;
            // From 1024 upward only the low ten bits are kept, so 1027 becomes 3. Smaller values,
            // including -1, are left as they are.
            pass = pass >= 1024 ? pass & 1023 : pass;
            var to = pass == (int)EnumChunkRenderPass.Transparent ? glass : flame;
            for (int i = 0; i < IndicesPerQuad; i++)
                to.Add(meshData.Indices[l * IndicesPerQuad + i]);
        }
        int[] glassIndices = glass.ToArray();
        int[] flameIndices = flame.ToArray();
        // The test passed here accepts everything, so every glass index is marked.
        LanternGlass.Apply(meshData.xyz, meshData.Flags, glassIndices, meshData.VerticesCount, glassIndices.Length,
            (_, _, _) => true);
        // Without an atlas the mesh still gets its glass marked, but no flame.
        if (atlas != null)
        {
            var candle = atlas[CandleTexture];
            // Only the scale differs between callers: 2.4 for held lanterns and 3.5 for mounted
            // ones.
            if (candle != null && candle.x2 > candle.x1 && candle.y2 > candle.y1)
                LanternGlass.ApplyFlame(meshData.xyz, meshData.Uv, meshData.Flags, flameIndices,
                    meshData.VerticesCount, flameIndices.Length, (_, _, _) => true,
                    candle.x1, candle.y1, (candle.x2 - candle.x1) / 32f, (candle.y2 - candle.y1) / 32f,
                    scale);
        }
        return meshData;
    }

    // A quad is six indices, and VS's own batches are all GL triangles.
    private const int IndicesPerQuad = 6;

    // Drops the cached block accessor, so the next call fetches it again.
    public void Forget() => accessor = null;
}
