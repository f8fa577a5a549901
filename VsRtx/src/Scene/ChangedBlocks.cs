/*
 * Tells the native core which blocks the player (or the world) changed, so its history mask stops
 * reprojecting old samples there: a block that emptied is hidden from the traced scene at once, one
 * that stayed solid is patched until the chunk's new mesh comes. Changes are gathered as they come
 * and sent once a tick, so an explosion's hundreds of changes go over in one pass and a block
 * changed twice goes over once, as it ended. The chunk's draw count rides along, so the core can
 * tell the mesh that includes the change from an older one still on its way.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;

namespace VsRtx.Scene;

/// <summary>Feeds block changes to the native core's history mask.</summary>
internal sealed class ChangedBlocks : IDisposable
{
    readonly ICoreClientAPI api;
    readonly Func<nint> live;
    readonly Func<bool> historyMaskOn;
    readonly long tick;
    /// <summary>The changes of this tick, one per block, in the order they first came.</summary>
    readonly Dictionary<(int X, int Y, int Z, int Dimension), Change> pending = [];
    readonly List<(int X, int Y, int Z, int Dimension)> order = [];

    public ChangedBlocks(ICoreClientAPI api, Func<nint> live, Func<bool> historyMaskOn)
    {
        this.api = api;
        this.live = live;
        this.historyMaskOn = historyMaskOn;
        api.Event.BlockChanged += OnBlockChanged;
        tick = api.Event.RegisterGameTickListener(_ => Flush(), 0);
    }

    /// <summary>One change as it ended: emptied or not, and the chunk's draw count when it came.</summary>
    internal readonly record struct Change(int X, int Y, int Z, int Dimension, bool Emptied, int DrawCount);

    void OnBlockChanged(BlockPos pos, Block oldBlock)
    {
        if (!historyMaskOn()) return;
        var now = api.World.BlockAccessor.GetBlock(pos);
        var drawCount = api.World.BlockAccessor.GetChunkAtBlockPos(pos) is ClientChunk chunk ? chunk.quantityDrawn : 0;
        Note(new Change(pos.X, pos.Y, pos.Z, pos.dimension, now is null || now.Id == 0, drawCount));
        ChangeTrace.Block(now is null || now.Id == 0 ? "emptied" : "changed", pos.X, pos.Y, pos.Z, pos.dimension, oldBlock?.Code?.ToString() ?? "", drawCount);
    }

    /// <summary>Keeps a change for the next flush; a later change of the same block replaces it in place.</summary>
    internal void Note(Change change)
    {
        var key = (change.X, change.Y, change.Z, change.Dimension);
        if (!pending.ContainsKey(key)) order.Add(key);
        pending[key] = change;
    }

    /// <summary>Takes this tick's changes out, in the order their blocks first changed.</summary>
    internal List<Change> Take()
    {
        var taken = new List<Change>(order.Count);
        foreach (var key in order) taken.Add(pending[key]);
        order.Clear();
        pending.Clear();
        return taken;
    }

    /// <summary>Hides a block from the history at once (an animatable started drawing there), dropping what waits for it.</summary>
    public void HideNow(BlockPos pos)
    {
        var key = (pos.X, pos.Y, pos.Z, pos.dimension);
        if (pending.Remove(key)) order.Remove(key);
        var handle = live();
        if (handle != 0 && historyMaskOn()) LiveNative.HideChanged(handle, key.X, key.Y, key.Z, key.dimension);
    }

    void Flush()
    {
        if (order.Count == 0) return;
        var changes = Take();
        var handle = live();
        // Without a core the changes have nowhere to go; the chunks' new meshes bring them anyway.
        if (handle == 0) return;
        foreach (var c in changes)
        {
            if (c.Emptied) LiveNative.HideChanged(handle, c.X, c.Y, c.Z, c.Dimension);
            else LiveNative.MarkChanged(handle, c.X, c.Y, c.Z, c.Dimension, c.DrawCount);
        }
    }

    public void Dispose()
    {
        api.Event.BlockChanged -= OnBlockChanged;
        api.Event.UnregisterGameTickListener(tick);
        Take();
    }
}
