/*
 * Gathers, once per world, the baked texture names for the contents of every liquid container
 * whose contents spill as a non-lava liquid block. It then answers per atlas page with the
 * rectangles those textures occupy. The name list is cached in textures on first use. Forget
 * clears the cache so the next call to On scans the newly loaded world.
 */
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace VsRtx.Scene;

/// <summary>
/// Finds the textures of the liquid held in containers — a bowl, bucket or barrel, from this mod
/// or any other — so that the ray tracer can treat it as water.
/// </summary>
/// <remarks>
/// Nothing is singled out by mod or block: every collectible object with a
/// <c>waterTightContainerProps</c> attribute, a content texture, and a liquid block as what it
/// spills contributes the baked name of that texture.
/// </remarks>
internal sealed class ContainerWater
{
    private readonly ICoreClientAPI api;
    private AssetLocation[]? textures;

    public ContainerWater(ICoreClientAPI api)
    {
        this.api = api;
    }

    /// <summary>The atlas rectangles of the water textures that are in <paramref name="page"/>.</summary>
    public IReadOnlyList<(float X, float Y, float Width, float Height)> On(int page)
    {
        // The first call after construction or after Forget runs the scan. Later calls reuse its
        // result.
        textures ??= Find();
        var rectangles = new List<(float X, float Y, float Width, float Height)>();
        foreach (var texture in textures)
        {
            // A texture that is missing from the atlas, or whose rectangle has no area, adds
            // nothing. Width and height are atlas-coordinate differences.
            var position = api.BlockTextureAtlas?[texture];
            if (position is not null && position.atlasNumber == page && position.x2 > position.x1 && position.y2 > position.y1)
            {
                rectangles.Add((position.x1, position.y1, position.x2 - position.x1, position.y2 - position.y1));
            }
        }

        return rectangles;
    }

    /// <summary>Waits for the next world, since which objects are collectible is set at load.</summary>
    public void Forget()
    {
        textures = null;
    }

    /// <summary>
    /// Bakes the content texture of every container whose contents spill as a liquid block. Lava is
    /// excluded, as it is not water.
    /// </summary>
    private AssetLocation[] Find()
    {
        // Without a loaded world, the result is an empty array.
        if (api.World?.Collectibles is not { } collectibles)
        {
            return System.Array.Empty<AssetLocation>();
        }

        // A set keeps a texture that is shared by several containers from being reported twice.
        var found = new HashSet<AssetLocation>();
        foreach (var collectible in collectibles)
        {
            var properties = collectible?.Attributes?["waterTightContainerProps"];
            if (collectible?.Code is null || properties is null || !properties.Exists)
            {
                continue;
            }

            // Items and blocks are wrapped in a stack for the lookup. Any other collectible type
            // passes null.
            var held = BlockLiquidContainerBase.GetContainableProps(collectible switch
            {
                Item item => new ItemStack(item),
                Block block => new ItemStack(block),
                _ => null,
            });
            // Contents qualify only if they have a texture and spill as a block stack.
            if (held?.Texture is null || held.WhenSpilled?.Stack is not { Type: EnumItemClass.Block } spilled)
            {
                continue;
            }

            var contents = api.World.GetBlock(spilled.Code);
            // The spilled block must exist, be liquid, and not have the liquid code "lava".
            if (contents is null || !contents.IsLiquid() || contents.LiquidCode == "lava")
            {
                continue;
            }

            // Baking is done on a clone, so the props' own texture is left unchanged, and the
            // clone's baked name is what the atlas is indexed by.
            var baked = held.Texture.Clone();
            baked.Bake(api.Assets);
            if (baked.Baked?.BakedName is { } name)
            {
                found.Add(name);
            }
        }

        return found.ToArray();
    }
}
