/*
 * Ground storage's share of ContentsRenderers: the game draws a stored stack again, glowing, while
 * it is hot (the rest of the pile is in the chunk mesh). Here each hot slot's mesh is posed where
 * the pile puts it, with its glow temperature, and forgotten once it has cooled or been taken.
 */
using System.Reflection;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace VsRtx.Scene;

internal sealed partial class ContentsRenderers
{
    /// <summary>The pile's per-slot placements, found by name once; null draws each slot at the block's corner.</summary>
    private static readonly MethodInfo? SlotMatrices = typeof(BlockEntityDisplay).GetMethod("genTransformationMatrices",
        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes);

    private void GroundStorage(IPoseSink sink, Vec3d camera, GroundStorageRenderer renderer)
    {
        if (fields.GroundStorage?.GetValue(renderer) is not BlockEntityGroundStorage storage || !Near(storage.Pos, camera, renderer.RenderRange))
        {
            return;
        }

        var placements = SlotMatrices?.Invoke(storage, null) as float[][];
        for (int i = 0; i < storage.Inventory.Count; i++)
        {
            ItemSlot slot = storage.Inventory[i];
            ItemStack stack = slot?.Itemstack;
            float temperature = stack is null ? 0f : HotItems.Celsius(api.World, stack);
            // A cold stack is drawn by the chunk mesh alone; untracked, Forget lets its entry go.
            if (temperature <= 0f)
            {
                continue;
            }

            Entry entry = Track(new Key(renderer, i));
            // The stamp is the stack's item and quantity, so a changed pile sends a new mesh.
            if (entry is null || !Ready(sink, entry, (stack.Collectible.Code?.ToString(), stack.StackSize), () => StoredMesh(storage, slot, stack)))
            {
                continue;
            }

            Translation(camera, storage.Pos.X, storage.Pos.InternalY, storage.Pos.Z);
            if (placements is not null && i < placements.Length && placements[i] is { Length: 16 } placement)
            {
                model.Mul(placement);
            }
            sink.Pose(entry.Id, model.Values, null, 0, 0, temperature, 0f);
        }
    }
}
