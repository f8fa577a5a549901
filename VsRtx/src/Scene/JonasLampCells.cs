/*
 * Reports, for cells of one patch, whether each holds a lit Jonas lamp and of what kind. For
 * returns a closure fixed to the patch corner, and every call of it reads the world through one
 * cached lock-free accessor. A cell counts only if three things hold: its block is shaped from
 * attributes, its behavior type maps to a lamp kind, and that type has a positive light value.
 * Host finds the green fire texture on the block atlas, and Forget drops the accessor.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using VsRtx.Capture;

#nullable enable
namespace VsRtx.Scene
{
    /// <summary>
    /// Which of one patch's cells are lit Jonas lamps, read through the client's
    /// lock-free block accessor. A cell's world position is the patch's block corner
    /// plus its index.
    /// </summary>
    internal sealed class JonasLampCells
    {
        private readonly ICoreClientAPI api;
        private IBlockAccessor? accessor;

        public JonasLampCells(ICoreClientAPI api) { this.api = api; }

        /// <summary>The reader for a patch rooted at the given block corner, or null when there is no world to read (in which case no cell can be a lamp).</summary>
        public Func<int, int, int, JonasLampKind>? For(int originX, int originY, int originZ, int dimension)
        {
            // The accessor is kept across patches until Forget; with no world it stays null and
            // For returns null.
            IBlockAccessor? reader = accessor ??= api.World?.GetLockFreeBlockAccessor();
            if (reader is null) return null;
            return (int x, int y, int z) =>
            {
                // Cell (x, y, z) lies at the patch corner plus its index, in the given dimension.
                BlockPos pos = new(originX + x, originY + y, originZ + z, dimension);
                // Only blocks shaped from attributes can be lamps; everything else is None without
                // touching block entities.
                if (reader.GetBlock(pos) is not BlockShapeFromAttributes block) return JonasLampKind.None;
                return KindAt(reader, block, pos);
            };
        }

        /// <summary>The lamp kind of the block's type, only when that type gives off light.</summary>
        private static JonasLampKind KindAt(IBlockAccessor reader, BlockShapeFromAttributes block, BlockPos pos)
        {
            try
            {
                if (reader.GetBlockEntity(pos)?.GetBehavior<BEBehaviorShapeFromAttributes>() is not { } behavior) return JonasLampKind.None;
                JonasLampKind kind = JonasLampLight.KindOf(behavior.Type);
                if (kind == JonasLampKind.None) return JonasLampKind.None;
                byte[]? hsv = block.GetTypeProps(behavior.Type, null, behavior)?.LightHsv;
                // The third HSV byte must be above zero: {a, b, 0} or an array shorter than three
                // gives None.
                return hsv is not null && hsv.Length >= 3 && hsv[2] > 0 ? kind : JonasLampKind.None;
            }
            catch (InvalidOperationException) { return JonasLampKind.None; /* chunk released mid-meshing */ }
        }

        /// <summary>Where the green fire texture sits on the block atlas: (atlas page, u, v, width, height), or null when it is missing or empty.</summary>
        public (int Page, float X, float Y, float W, float H)? Host()
        {
            TextureAtlasPosition? texture = api.BlockTextureAtlas?[HostTexture];
            // A texture of zero or negative width or height counts as missing.
            if (texture is null || texture.x2 <= texture.x1 || texture.y2 <= texture.y1) return null;
            return (texture.atlasNumber, texture.x1, texture.y1, texture.x2 - texture.x1, texture.y2 - texture.y1);
        }

        /// <summary>Drops the cached accessor, so the next patch fetches a fresh one.</summary>
        public void Forget() => accessor = null;

        private static readonly AssetLocation HostTexture = new("game", "block/fire-green");
    }
}
