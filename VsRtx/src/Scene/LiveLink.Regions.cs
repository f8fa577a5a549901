/*
 * LiveLink's chunk hand-over: turns one chunk update (every part, each at its four detail levels)
 * into the native core's mesh records and stages or sends them. Each mesh is copied out of the
 * game's buffers first, then the cells mark it the way the capture store does (lantern glass and
 * flames, oil lamp and firepit flames, lamps, plaques, container water), the decor is lifted off
 * the surfaces, and the frost and puddle bakes are taken from the bake cache when the same mesh
 * was baked a moment ago (an edge update repeats its centre's meshes often). Runs on the tesselator
 * threads as well as the main thread, so it only touches thread-safe helpers.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Vintagestory.API.Client;
using VsRtx.Capture;
using VsRtx.Engine;

namespace VsRtx.Scene;

internal sealed partial class LiveLink
{
    /// <summary>One mesh on its way to the core, with the arrays its record points at.</summary>
    sealed class Outgoing
    {
        public int Pass, Page, Lod, VertexCount;
        public float[] Xyz, Uv;
        public int[] Flags, Indices, CustomInts;
        public short[] CustomShorts;
        public int CustomIntCount, CustomShortCount;
        public byte[] Frost;
        public uint[] Puddle;
    }

    /// <summary>Sends or stages one chunk update; the ticket when staged, else the core's answer.</summary>
    unsafe long SendRegion(bool staged, int originX, int originY, int originZ, int dimension, bool edge, ushort[]? rainHeights, ReadOnlySpan<RtxChunkPart> parts)
    {
        rainColumns.Update(originX, originZ, dimension, rainHeights);
        var meshes = new List<Outgoing>();
        foreach (RtxChunkPart part in parts)
        {
            Add(meshes, part, part.Lod0, LodBucket.Near, originX, originY, originZ, dimension);
            Add(meshes, part, part.Lod1, LodBucket.Always, originX, originY, originZ, dimension);
            Add(meshes, part, part.Lod2Near, LodBucket.NotFar, originX, originY, originZ, dimension);
            Add(meshes, part, part.Lod2Far, LodBucket.Far, originX, originY, originZ, dimension);
        }
        var lifted = new DecorLift.RegionMesh[meshes.Count];
        for (int i = 0; i < lifted.Length; i++)
            lifted[i] = new DecorLift.RegionMesh(meshes[i].Pass, meshes[i].Xyz, meshes[i].Flags, meshes[i].VertexCount, meshes[i].Indices, meshes[i].Indices.Length);
        DecorLift.ApplyRegion(lifted);
        foreach (var mesh in meshes) Bake(mesh, originX, originY, originZ, dimension);

        var records = new LiveNative.Mesh[Math.Max(1, meshes.Count)];
        var pins = new List<GCHandle>();
        try
        {
            T* Pin<T>(T[] array) where T : unmanaged
            {
                if (array is null || array.Length == 0) return null;
                GCHandle pin = GCHandle.Alloc(array, GCHandleType.Pinned);
                pins.Add(pin);
                return (T*)pin.AddrOfPinnedObject();
            }
            for (int i = 0; i < meshes.Count; i++)
            {
                var m = meshes[i];
                records[i] = new LiveNative.Mesh
                {
                    RenderPass = m.Pass, AtlasPage = m.Page, Lod = m.Lod, VertexCount = m.VertexCount, IndexCount = m.Indices.Length,
                    Xyz = Pin(m.Xyz), Uv = Pin(m.Uv), Flags = Pin(m.Flags), Frost = Pin(m.Frost),
                    CustomInts = Pin(m.CustomInts), CustomIntCount = m.CustomIntCount,
                    CustomShorts = Pin(m.CustomShorts), CustomShortCount = m.CustomShortCount,
                    Indices = Pin(m.Indices), Puddle = Pin(m.Puddle),
                };
            }
            fixed (LiveNative.Mesh* first = records)
            {
                return staged
                    ? LiveNative.StageRegion(live, originX, originY, originZ, dimension, edge ? 1 : 0, first, meshes.Count, RtxSeams.LastDrawCount)
                    : LiveNative.UpdateRegion(live, originX, originY, originZ, dimension, edge ? 1 : 0, first, meshes.Count);
            }
        }
        finally
        {
            foreach (GCHandle pin in pins) pin.Free();
        }
    }

    /// <summary>One part at one detail level, marked by the cells; split-off flames and lamps come as meshes of their own.</summary>
    void Add(List<Outgoing> into, RtxChunkPart part, MeshData mesh, LodBucket lod, int originX, int originY, int originZ, int dimension)
    {
        if (mesh is null || mesh.VerticesCount == 0 || mesh.IndicesCount == 0) return;
        int vertices = mesh.VerticesCount;
        float[] xyz = Copy(mesh.xyz, vertices * 3);
        float[] uv = Copy(mesh.Uv, vertices * 2);
        int[] flags = Copy(mesh.Flags, vertices);
        int[] indices = Copy(mesh.Indices, mesh.IndicesCount);
        int page = part.AtlasNumber, pass = (int)part.Pass;
        var streams = new VertexStreams(mesh.CustomInts?.Values, mesh.CustomInts?.Count ?? 0, mesh.CustomShorts?.Values, mesh.CustomShorts?.Count ?? 0,
            mesh.CustomFloats?.Values, mesh.CustomFloats?.Count ?? 0, mesh.Rgba);

        if (lanternCells.For(originX, originY, originZ, dimension) is { } lantern)
        {
            if (part.Pass == EnumChunkRenderPass.Transparent)
                LanternGlass.Apply(xyz, flags, indices, vertices, indices.Length, lantern);
            else if (lanternCells.CandleTexel() is { } candle && candle.atlasNumber == page)
                LanternGlass.ApplyFlame(xyz, uv, flags, indices, vertices, indices.Length, lantern, candle.u, candle.v, candle.width, candle.height, 3.5f);
        }
        if (oilLampCells.Fire() is { } oil && oil.Page == page && oilLampCells.For(originX, originY, originZ, dimension) is { } lamp)
            OilLampFlame.Apply(xyz, uv, flags, indices, vertices, indices.Length, lamp, oil.X, oil.Y, oil.W, oil.H);
        if (part.Pass == EnumChunkRenderPass.OpaqueNoCull && firepitCells.Fire() is { } fire && fire.Page == page
            && firepitCells.For(originX, originY, originZ, dimension) is { } pit
            && FirepitFlame.Build(xyz, uv, flags, indices, vertices, indices.Length, pit, fire.X, fire.Y, fire.W, fire.H) is { } flame)
            into.Add(From(flame, (int)RenderPass.TranslucentCustom, page, lod));
        if (part.Pass is not (EnumChunkRenderPass.Transparent or EnumChunkRenderPass.Liquid))
        {
            if (jonasLampCells.Host() is { } host && jonasLampCells.For(originX, originY, originZ, dimension) is { } bulbs)
            {
                if (host.Page == page) JonasLampLight.Apply(xyz, uv, flags, indices, vertices, indices.Length, bulbs, host.X, host.Y, host.W, host.H);
                else if (JonasLampLight.Extract(xyz, uv, flags, indices, vertices, indices.Length, streams, bulbs, host.X, host.Y, host.W, host.H) is { } extracted)
                    into.Add(From(extracted, pass, host.Page, lod));
            }
            if (plaqueCells.For(originX, originY, originZ, dimension) is { } plaque)
            {
                PlaqueFinish.Apply(xyz, uv, indices, vertices, indices.Length, plaque, page);
                foreach (int sheet in PlaqueCells.Pages())
                    if (sheet != page && PlaqueFinish.Extract(xyz, uv, flags, indices, vertices, indices.Length, streams, plaque, sheet) is { } extracted)
                        into.Add(From(extracted, pass, sheet, lod));
            }
        }
        int[] customInts = part.Pass == EnumChunkRenderPass.Liquid && containerWater.On(page) is { Count: > 0 } liquids && mesh.CustomInts is not null
            ? ContainerLiquids.MarkWater(mesh.CustomInts.Values, mesh.CustomInts.Count, uv, indices, vertices, indices.Length, liquids)
            : Copy(mesh.CustomInts?.Values, mesh.CustomInts?.Count ?? 0);
        into.Add(new Outgoing
        {
            Pass = pass, Page = page, Lod = (int)lod, VertexCount = vertices, Xyz = xyz, Uv = uv, Flags = flags, Indices = indices,
            CustomInts = customInts, CustomIntCount = customInts.Length,
            CustomShorts = Copy(mesh.CustomShorts?.Values, mesh.CustomShorts?.Count ?? 0), CustomShortCount = mesh.CustomShorts?.Count ?? 0,
        });
    }

    static Outgoing From(ExtractedMesh mesh, int pass, int page, LodBucket lod) => new()
    {
        Pass = pass, Page = page, Lod = (int)lod, VertexCount = mesh.VertexCount, Xyz = mesh.Xyz, Uv = mesh.Uv, Flags = mesh.Flags,
        Indices = mesh.Indices, CustomInts = mesh.CustomInts, CustomIntCount = mesh.CustomInts.Length,
        CustomShorts = mesh.CustomShorts, CustomShortCount = mesh.CustomShorts.Length,
    };

    /// <summary>The frost and puddle bakes, from the cache when this very mesh was baked a moment ago.</summary>
    void Bake(Outgoing mesh, int originX, int originY, int originZ, int dimension)
    {
        long begun = Stopwatch.GetTimestamp();
        ulong key = BakeCache.Hash(BakeCache.Hash(BakeCache.Mix((ulong)(uint)originX << 32 | (uint)originZ, (ulong)(uint)originY << 8 | (uint)dimension),
            mesh.Xyz.AsSpan()), mesh.Flags.AsSpan());
        long keyed = Stopwatch.GetTimestamp();
        regionKeyTicks += keyed - begun;
        if (bakeCache.TryGet(key, out byte[] frost, out uint[] puddle))
        {
            (mesh.Frost, mesh.Puddle) = (frost, puddle);
            return;
        }
        int perVertex = mesh.VertexCount == 0 ? 0 : mesh.CustomIntCount / mesh.VertexCount;
        mesh.Frost = FrostBake.Of(mesh.Xyz, mesh.Flags, mesh.CustomInts, perVertex, mesh.VertexCount, originX, originY, originZ, sunlight.For(dimension));
        long frosted = Stopwatch.GetTimestamp();
        regionFrostTicks += frosted - keyed;
        Interlocked.Add(ref FrostTicks, frosted - keyed);
        // Puddles stand only where rain falls: on the surface dimension, and not under water.
        if (dimension == 0 && mesh.Pass != (int)EnumChunkRenderPass.Liquid)
            mesh.Puddle = PuddleBake.Of(mesh.Xyz, mesh.Flags, mesh.VertexCount, originX, originY, originZ, rainColumns.For(dimension));
        regionPuddleTicks += Stopwatch.GetTimestamp() - frosted;
        bakeCache.Put(key, mesh.Frost, mesh.Puddle);
    }

    static T[] Copy<T>(T[]? source, int count)
        => source is null || count <= 0 ? [] : source.AsSpan(0, Math.Min(count, source.Length)).ToArray();
}
