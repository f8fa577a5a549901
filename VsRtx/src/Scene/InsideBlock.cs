/*
 * What the camera sees with its eye inside a block (a third-person camera pushed into a wall, the
 * player's head in a falling block): the chunk meshes leave out every face between solid blocks,
 * so the traced view would look straight through the wall into the world behind it. While the eye
 * is inside one of a block's collision boxes, the block's own mesh is posed around the eye, with
 * its triangles turned inward, so the view sees the block from inside as the game does. One mesh
 * per block kind is sent and kept; it is forgotten once the eye leaves.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace VsRtx.Scene;

/// <summary>Poses the block the eye is inside, seen from within.</summary>
internal sealed class InsideBlock(ICoreClientAPI api) : IPoseSource
{
    /// <summary>Ids of its own, below every other source's.</summary>
    const long IdBase = -15_393_162_788_864;

    readonly float[] model = Mat4f.Create();
    long sentId;
    int sentBlock;

    public void Collect(IPoseSink sink, Vec3d camera, float deltaTime)
    {
        ArgumentNullException.ThrowIfNull(sink);
        var pos = new BlockPos((int)Math.Floor(camera.X), (int)Math.Floor(camera.Y), (int)Math.Floor(camera.Z), 0);
        var block = api.World.BlockAccessor.GetBlock(pos);
        if (!Inside(block, pos, camera) || api.TesselatorManager.GetDefaultBlockMesh(block) is not { VerticesCount: > 0 } mesh)
        {
            Stop(sink);
            return;
        }
        if (sentBlock != block.BlockId)
        {
            Stop(sink);
            var id = IdBase - block.BlockId;
            if (!sink.SendMesh(id, Inward(mesh))) return;
            (sentId, sentBlock) = (id, block.BlockId);
        }
        Mat4f.Identity(model);
        Mat4f.Translate(model, model, (float)(pos.X - camera.X), (float)(pos.Y - camera.Y), (float)(pos.Z - camera.Z));
        sink.Pose(sentId, model);
    }

    /// <summary>Whether the eye lies in one of the solid block's collision boxes.</summary>
    bool Inside(Block? block, BlockPos pos, Vec3d eye)
    {
        if (block is null || block.BlockId == 0 || block.IsLiquid()) return false;
        var boxes = block.GetCollisionBoxes(api.World.BlockAccessor, pos);
        if (boxes is null) return false;
        double x = eye.X - pos.X, y = eye.Y - pos.Y, z = eye.Z - pos.Z;
        foreach (var box in boxes)
            if (box is not null && x > box.X1 && x < box.X2 && y > box.Y1 && y < box.Y2 && z > box.Z1 && z < box.Z2) return true;
        return false;
    }

    /// <summary>A copy with every triangle's winding reversed, so its faces look inward.</summary>
    static MeshData Inward(MeshData mesh)
    {
        var copy = mesh.Clone();
        for (var i = 0; i + 2 < copy.IndicesCount; i += 3)
            (copy.Indices[i + 1], copy.Indices[i + 2]) = (copy.Indices[i + 2], copy.Indices[i + 1]);
        return copy;
    }

    void Stop(IPoseSink sink)
    {
        if (sentBlock != 0) sink.Forget(sentId);
        Stop();
    }

    public void Stop() => sentId = sentBlock = 0;
}
