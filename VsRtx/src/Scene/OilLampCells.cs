/*
 * Oil lamps for the traced view: which cells hold one (placed, or set on ground storage), where the
 * fire cell their flame is drawn from sits on the block atlas, and the treatment of a held lamp's
 * mesh. The flame itself is packed into its window of the fire cell by OilLampFlame, so the
 * material pack can give it its own light. Pattern: LanternCells.
 */
using VsRtx.Capture;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace VsRtx.Scene;

/// <summary>Which cells hold an oil lamp, and where its flame's texture is.</summary>
internal sealed class OilLampCells(ICoreClientAPI api)
{
    /// <summary>The fire cell the lamp's flame is drawn from.</summary>
    static readonly AssetLocation FireTexture = new("game", "block/fire");

    /// <summary>Fetched by For and kept until Forget.</summary>
    IBlockAccessor? accessor;

    /// <summary>A test, relative to the origin, of whether a cell holds an oil lamp; null without a world.</summary>
    public Func<int, int, int, bool>? For(int originX, int originY, int originZ, int dimension)
    {
        var reader = accessor ??= api.World?.GetLockFreeBlockAccessor();
        if (reader is null) return null;
        return (x, y, z) =>
        {
            var pos = new BlockPos(originX + x, originY + y, originZ + z, dimension);
            return reader.GetBlock(pos) is BlockOilLamp || HoldsLamp(reader.GetBlockEntity(pos));
        };
    }

    /// <summary>A lamp set on ground storage is an item of its inventory; one changing while read counts as none.</summary>
    static bool HoldsLamp(BlockEntity? entity)
    {
        if (entity is not BlockEntityGroundStorage ground) return false;
        try
        {
            foreach (var held in ground.Inventory)
                if (held?.Itemstack?.Block is BlockOilLamp) return true;
        }
        catch (InvalidOperationException) { }
        return false;
    }

    /// <summary>The fire cell's atlas page, corner and size on the block atlas; null where the atlas does not hold it.</summary>
    public (int Page, float X, float Y, float W, float H)? Fire()
    {
        var position = api.BlockTextureAtlas?[FireTexture];
        if (position is null || !(position.x2 > position.x1) || !(position.y2 > position.y1)) return null;
        return (position.atlasNumber, position.x1, position.y1, position.x2 - position.x1, position.y2 - position.y1);
    }

    /// <summary>A held lamp's mesh with its flame packed into the fire cell's window; a copy, never the game's.</summary>
    public static MeshData Held(ICoreClientAPI api, MeshData mesh)
    {
        var fire = api.BlockTextureAtlas?[FireTexture];
        if (mesh.xyz is null || mesh.Uv is null || mesh.Flags is null || mesh.Indices is null || fire is null || !(fire.x2 > fire.x1)) return mesh;
        var copy = mesh.Clone();
        OilLampFlame.Apply(copy.xyz, copy.Uv, copy.Flags, copy.Indices, copy.VerticesCount, copy.IndicesCount, (_, _, _) => true,
            fire.x1, fire.y1, fire.x2 - fire.x1, fire.y2 - fire.y1);
        return copy;
    }

    /// <summary>Drops the cached block accessor at world unload.</summary>
    public void Forget() => accessor = null;
}
