/*
 * Answers two client-side questions: whether the firepits at cells around an origin are lit, and
 * where the firepit fire texture sits in the block atlas. For builds a closure over a lock-free
 * block accessor, which is cached across calls until Forget clears it on world unload.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace VsRtx.Scene;

// Client-side probe: is the firepit at a cell burning, and where is the fire
// texture in the block atlas.
internal sealed class FirepitCells(ICoreClientAPI api) {
    private static readonly AssetLocation FireTexture = new("game", "block/wood/firepit/fire");

    // The block reader, created once and kept until Forget().
    private IBlockAccessor accessor;

    // The lit predicate for cells relative to an origin. Null while no world
    // is there to read from.
    public Func<int, int, int, bool> For(int originX, int originY, int originZ, int dimension) {
        // ??= stores only a non-null accessor, so while no world is present nothing is cached and
        // the next call tries again.
        IBlockAccessor reader = accessor ??= api.World?.GetLockFreeBlockAccessor();
        if (reader == null) return null;

        // Coordinates are offsets from the origin within the given dimension. A cell counts only
        // when its block is a BlockFirepit whose burnstate variant is exactly "lit".
        return (int x, int y, int z) =>
            reader.GetBlock(new BlockPos(originX + x, originY + y, originZ + z, dimension))
                is BlockFirepit pit && pit.Variant?["burnstate"] == "lit";
    }

    // The fire texture's atlas page, origin and size. Null while the atlas
    // has no usable position for it.
    public (int Page, float X, float Y, float W, float H)? Fire() {
        TextureAtlasPosition atlas = api.BlockTextureAtlas?[FireTexture];
        // The negated comparisons reject zero or inverted extents as well as NaN bounds.
        if (atlas is null || !(atlas.x2 > atlas.x1) || !(atlas.y2 > atlas.y1)) return null;

        return ((int)atlas.atlasNumber, atlas.x1, atlas.y1, atlas.x2 - atlas.x1, atlas.y2 - atlas.y1);
    }

    // World unload.
    public void Forget() => accessor = null;
}
