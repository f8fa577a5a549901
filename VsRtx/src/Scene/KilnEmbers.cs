/*
 * Each frame, Collect poses a flattened copy of the ember block's default mesh over every lit,
 * complete pit kiln near the camera. It reuses a kiln list that is searched again at most once per
 * second. Each kiln position gets a fixed id. The mesh is sent to the sink once per id, and ids
 * that were sent but not posed this frame are forgotten in the sink. Stop clears everything, so
 * the next Collect starts with a fresh search.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

#nullable enable
namespace VsRtx.Scene;

/// <summary>
/// A lit pit kiln's embers: the game's ember block, tesselated once and posed as a
/// thin glowing pad over each lit, complete kiln near the camera.
/// </summary>
internal sealed class KilnEmbers(ICoreClientAPI api) : IPoseSource
{
    /// <summary>
    /// Ids count down from here: the first kiln gets FirstId, the next FirstId - 1.
    /// </summary>
    const long FirstId = -14_293_651_161_088;
    /// <summary>
    /// The search covers up to 5 by 5 by 5 chunks of 32 blocks around the camera's chunk.
    /// </summary>
    const int ChunkSize = 32, SearchChunks = 2;
    const double SearchSeconds = 1.0;
    const float EmberGain = 8.0f;
    /// <summary>
    /// A kiln at block y = 10 gets a pad starting at 10.75 that is 0.125 blocks thick.
    /// </summary>
    const float Inset = 0, Thickness = 0.125f, Lift = 0.75f;
    static readonly AssetLocation EmberCode = new("ember");

    long nextId;
    /// <summary>
    /// Only the exact value "0" turns this off; an unset or any other value leaves it on.
    /// </summary>
    readonly bool enabled = Environment.GetEnvironmentVariable("VS_RTX_LIVE_KILN_EMBERS") != "0";
    readonly List<BlockEntityPitKiln> kilns = [];
    readonly Dictionary<BlockPos, long> ids = [];
    readonly HashSet<long> sent = [], posed = [];
    readonly List<long> gone = [];
    readonly float[] model = Mat4f.Create();
    /// <summary>
    /// Negative infinity makes the first Collect search at once.
    /// </summary>
    double searchedAt = double.NegativeInfinity;

    public void Collect(IPoseSink sink, Vec3d camera, float deltaTime)
    {
        ArgumentNullException.ThrowIfNull(sink);
        ArgumentNullException.ThrowIfNull(camera);
        // Cleared before the checks, so when this is off or the ember mesh is missing, Forget
        // drops every id sent before.
        posed.Clear();
        if (enabled && api.World.GetBlock(EmberCode) is { BlockId: > 0 } ember
            && api.TesselatorManager.GetDefaultBlockMesh(ember) is { } mesh && mesh.VerticesCount > 0)
        {
            double now = api.World.ElapsedMilliseconds / 1000.0;
            // A clock that runs backward also triggers a search.
            if (now - searchedAt >= SearchSeconds || now < searchedAt) { searchedAt = now; Search(camera); }
            foreach (BlockEntityPitKiln kiln in kilns)
                if (kiln.Lit && kiln.IsComplete && ReferenceEquals(api.World.BlockAccessor.GetBlockEntity(kiln.Pos), kiln))
                    Pose(sink, camera, kiln.Pos, mesh);
        }
        Forget(sink);
    }

    public void Stop() { kilns.Clear(); ids.Clear(); sent.Clear(); posed.Clear(); searchedAt = double.NegativeInfinity; }

    void Search(Vec3d camera)
    {
        // Only the loaded chunks around the camera are asked for their block entities.
        kilns.Clear();
        // Floor keeps negative coordinates in the right chunk: X = -1 falls in chunk -1, not 0.
        int cx = (int)Math.Floor(camera.X / ChunkSize), cy = (int)Math.Floor(camera.Y / ChunkSize), cz = (int)Math.Floor(camera.Z / ChunkSize);
        for (int x = cx - SearchChunks; x <= cx + SearchChunks; x++)
        for (int y = Math.Max(0, cy - SearchChunks); y <= cy + SearchChunks; y++)
        for (int z = cz - SearchChunks; z <= cz + SearchChunks; z++)
        {
            // Chunks that are not loaded give null and are skipped.
            var entities = api.World.BlockAccessor.GetChunk(x, y, z)?.BlockEntities;
            if (entities is not { Count: > 0 }) continue;
            foreach (BlockEntity entity in entities.Values) if (entity is BlockEntityPitKiln kiln) kilns.Add(kiln);
        }
    }

    void Pose(IPoseSink sink, Vec3d camera, BlockPos pos, MeshData mesh)
    {
        // A copy of the position is stored as the key, so the map does not share the kiln's
        // BlockPos instance.
        if (!ids.TryGetValue(pos, out long id)) ids[pos.Copy()] = id = FirstId - nextId++;
        if (!sent.Contains(id))
        {
            // A mesh the sink did not take is offered again on the next call.
            if (!sink.SendMesh(id, mesh, animated: false)) return;
            sent.Add(id);
        }
        Mat4f.Identity(model);
        // Placed relative to the camera. InternalY is used for height, and the pad is raised by
        // Lift.
        Mat4f.Translate(model, model, (float)(pos.X + Inset - camera.X), (float)(pos.InternalY + Lift - camera.Y), (float)(pos.Z + Inset - camera.Z));
        // Only height is scaled, which flattens the ember block into a pad.
        Mat4f.Scale(model, model, [1, Thickness, 1]);
        sink.Pose(id, model, null, 0, 0, 0, EmberGain);
        posed.Add(id);
    }

    void Forget(IPoseSink sink)
    {
        gone.Clear();
        foreach (long id in sent) if (!posed.Contains(id)) gone.Add(id);
        // Collected into gone first because sent cannot change while it is being iterated.
        foreach (long id in gone) { sent.Remove(id); sink.Forget(id); }
    }
}
