/*
 * Turns each chunk-mesh update into a capture region while recording is on, keyed so that a newer
 * update replaces the older one. For every part and each of its four detail levels, it copies the
 * vertex streams and lets the optional lamp, firepit, plaque and water helpers mark them or split
 * meshes off them. The helper properties are shared state set from outside, and any helper left
 * null just skips its step. Clear drops the regions and makes every helper that is set forget what
 * it held.
 */
namespace VsRtx.Scene;

using System;
using System.Collections.Generic;
using VsRtx.Capture;
using VsRtx.Engine;
using Vintagestory.API.Client;

/// <summary>
/// Holds the loaded chunks' meshes as capture regions while a recording is on, with the lamp
/// flames, plaques and container water marked into them.
/// </summary>
internal sealed class SceneStore
{
	/// <summary>
	/// Holds one region per origin, dimension and edge flag, so an edge region and a non-edge
	/// region at the same origin are kept apart.
	/// </summary>
	private readonly Dictionary<RegionKey, CaptureRegion> regions = new();

	/// <summary>
	/// Whether the store keeps chunk meshes for the recorder. Setting it also tells the engine
	/// whether to keep the chunk meshes.
	/// </summary>
	public bool Recording
	{
		get;
		set
		{
			field = value;
			RtxSeams.KeepChunkMeshes = value;
		}
	}

	/// <summary>How many regions the store is holding.</summary>
	public int RegionCount => regions.Count;

	/// <summary>How many chunk updates came in while recording.</summary>
	public long Updates { get; private set; }

	/// <summary>How many chunks were taken out while recording.</summary>
	public long Removals { get; private set; }

	public IEnumerable<CaptureRegion> Regions => regions.Values;

	public void OnChunkMeshes(
		int originX,
		int originY,
		int originZ,
		int dimension,
		bool edge,
		ushort[]? rainHeights,
		ReadOnlySpan<RtxChunkPart> parts)
	{
		// Outside a recording the update is dropped: nothing is stored or counted.
		if (!Recording) return;
		Updates++;
		CaptureRegion region = new()
		{
			OriginX = originX,
			OriginY = originY,
			OriginZ = originZ,
			Dimension = dimension,
			Edge = edge,
		};
		// Each part's four detail levels go into their own buckets: Lod0 to Near, Lod1 to Always,
		// Lod2Near to NotFar and Lod2Far to Far. A level that is null or has no vertices adds
		// nothing.
		foreach (RtxChunkPart part in parts)
		{
			Add(region, part, part.Lod0, LodBucket.Near);
			Add(region, part, part.Lod1, LodBucket.Always);
			Add(region, part, part.Lod2Near, LodBucket.NotFar);
			Add(region, part, part.Lod2Far, LodBucket.Far);
		}
		// Runs only once all the parts are in, so it sees every mesh of the region.
		DecorLift.ApplyRegion(region);
		// Assigning by key replaces any earlier region for the same chunk, so only the newest
		// update is kept.
		regions[new RegionKey(originX, originY, originZ, dimension, edge)] = region;
		Vintagestory.Client.ScreenManager.FrameProfiler.Mark("chunk-rtx-capture-store");
	}

	public void OnChunkRemoved(int originX, int originY, int originZ, int dimension)
	{
		if (!Recording) return;
		Removals++;
		// The removal doesn't say which edge flag was stored, so both keys are taken out. A key
		// that isn't there is ignored.
		_ = regions.Remove(new RegionKey(originX, originY, originZ, dimension, false));
		_ = regions.Remove(new RegionKey(originX, originY, originZ, dimension, true));
	}

	public Sunlight? Sunlight { get; set; }

	public LanternCells? Lanterns { get; set; }

	public OilLampCells? OilLamps { get; set; }

	public FirepitCells? Firepits { get; set; }

	public JonasLampCells? JonasLamps { get; set; }

	public ContainerWater? Water { get; set; }

	public PlaqueCells? Plaques { get; set; }

	/// <summary>Lets the recorded land go, so none of it carries into the next world.</summary>
	public void Clear()
	{
		regions.Clear();
		// FrostBake is static and is always told to forget; the other helpers are told only when
		// they are set.
		FrostBake.Forget();
		Sunlight?.Forget();
		Lanterns?.Forget();
		OilLamps?.Forget();
		Firepits?.Forget();
		JonasLamps?.Forget();
		Water?.Forget();
		Plaques?.Forget();
	}

	public (long Meshes, long Vertices, long Triangles) Totals()
	{
		long meshCount = 0, vertices = 0, triangles = 0;
		foreach (CaptureRegion region in regions.Values)
		foreach (CaptureMesh mesh in region.Meshes)
		{ meshCount++; vertices += mesh.VertexCount; triangles += mesh.Indices.Length / 3; }
		return (meshCount, vertices, triangles);
	}

	private void Add(CaptureRegion region, RtxChunkPart part, MeshData? mesh, LodBucket lod)
	{
		// A null or vertexless level adds no mesh at all, not even a firepit flame.
		if (mesh is null || mesh.VerticesCount == 0) return;
		int vertexCount = mesh.VerticesCount;
		// The streams are copied to just their used length, so 100 vertices give 300 position
		// floats, 100 flags and 200 uv floats. Whatever the steps below change in positions, uv
		// and flags lands in these copies, not in the game's mesh.
		float[] xyz = Copy(mesh.xyz, vertexCount * 3);
		int[] flags = Copy(mesh.Flags, vertexCount);
		float[] uv = Copy(mesh.Uv, vertexCount * 2);
		// The lanterns: on the transparent pass their glass, otherwise the candle flame, where
		// the candle texel is on this part's atlas.
		Func<int, int, int, bool>? classify = Lanterns?.For(region.OriginX, region.OriginY, region.OriginZ, region.Dimension);
		// A null classifier from For skips the lantern step for this part.
		if (classify is not null)
		{
			if (part.Pass == EnumChunkRenderPass.Transparent)
				LanternGlass.Apply(xyz, flags, mesh.Indices, vertexCount, mesh.IndicesCount, classify);
			else if (Lanterns!.CandleTexel() is { } candle && candle.atlasNumber == part.AtlasNumber)
				LanternGlass.ApplyFlame(xyz, uv, flags, mesh.Indices, vertexCount, mesh.IndicesCount, classify, candle.u, candle.v, candle.width, candle.height, 3.5f);
		}
		// The oil lamps' flames, where their fire texel is on this part's atlas.
		if (OilLamps?.Fire() is { } oilTexel && oilTexel.Page == part.AtlasNumber)
		{
			Func<int, int, int, bool>? oilLamp = OilLamps.For(region.OriginX, region.OriginY, region.OriginZ, region.Dimension);
			if (oilLamp is not null) OilLampFlame.Apply(xyz, uv, flags, mesh.Indices, vertexCount, mesh.IndicesCount, oilLamp, oilTexel.X, oilTexel.Y, oilTexel.W, oilTexel.H);
		}
		// And the firepits: a fire mesh of their own, on the custom translucent pass.
		if (part.Pass == EnumChunkRenderPass.OpaqueNoCull && Firepits?.Fire() is { } pitTexel && pitTexel.Page == part.AtlasNumber)
		{
			Func<int, int, int, bool>? pit = Firepits.For(region.OriginX, region.OriginY, region.OriginZ, region.Dimension);
			// The flame becomes a separate mesh on the TranslucentCustom pass, whatever the part's
			// own pass, with an all-zero colour stream of four bytes per vertex. The part's own
			// mesh is still added at the end.
			if (pit is not null)
				if (FirepitFlame.Build(xyz, uv, flags, mesh.Indices, vertexCount, mesh.IndicesCount, pit, pitTexel.X, pitTexel.Y, pitTexel.W, pitTexel.H) is { } flame)
					region.Meshes.Add(new CaptureMesh
					{
						RenderPass = (int)RenderPass.TranslucentCustom,
						AtlasNumber = part.AtlasNumber,
						Lod = lod,
						VertexCount = flame.VertexCount,
						Xyz = flame.Xyz,
						Uv = flame.Uv,
						Rgba = new byte[flame.VertexCount * 4],
						Flags = flame.Flags,
						CustomInts = flame.CustomInts,
						Indices = flame.Indices,
					});
		}
		// Indices are copied only here, after the lantern, oil-lamp and firepit steps have read
		// the game's list. The JonasLamps and plaque steps take this copy and its length, and the
		// final mesh uses the same array.
		int[] indices = Copy(mesh.Indices, mesh.IndicesCount);
		// The lamps: lit in place where their host texture is on this part's atlas, otherwise
		// taken out as a mesh of their own on the host's atlas.
		if (part.Pass is not (EnumChunkRenderPass.Transparent or EnumChunkRenderPass.Liquid)
			&& JonasLamps?.Host() is { } host)
		{
			Func<int, int, int, JonasLampKind>? bulbs = JonasLamps.For(region.OriginX, region.OriginY, region.OriginZ, region.Dimension);
			if (bulbs is not null)
			{
				if (host.Page == part.AtlasNumber)
				{
					JonasLampLight.Apply(xyz, uv, flags, indices, vertexCount, indices.Length, bulbs, host.X, host.Y, host.W, host.H);
				}
				else if (JonasLampLight.Extract(xyz, uv, flags, indices, vertexCount, indices.Length, new VertexStreams(mesh.CustomInts?.Values, mesh.CustomInts?.Count ?? 0, mesh.CustomShorts?.Values, mesh.CustomShorts?.Count ?? 0, mesh.CustomFloats?.Values, mesh.CustomFloats?.Count ?? 0, mesh.Rgba), bulbs, host.X, host.Y, host.W, host.H) is { } extracted)
				{
					region.Meshes.Add(new CaptureMesh
					{
						RenderPass = (int)part.Pass,
						AtlasNumber = host.Page,
						Lod = lod,
						VertexCount = extracted.VertexCount,
						Xyz = extracted.Xyz,
						Uv = extracted.Uv,
						Rgba = extracted.Rgba,
						Flags = extracted.Flags,
						CustomInts = extracted.CustomInts,
						CustomFloats = extracted.CustomFloats,
						CustomShorts = extracted.CustomShorts,
						Indices = extracted.Indices,
					});
				}
			}
		}
		// The plaques: finished in place on this part's atlas, and taken out onto each of their
		// other pages. Neither runs on the transparent or the liquid pass.
		if (part.Pass is not (EnumChunkRenderPass.Transparent or EnumChunkRenderPass.Liquid)
			&& Plaques?.For(region.OriginX, region.OriginY, region.OriginZ, region.Dimension) is { } plaque)
		{
			PlaqueFinish.Apply(xyz, uv, indices, vertexCount, indices.Length, plaque, part.AtlasNumber);
			foreach (int page in PlaqueCells.Pages())
			{
				// The page that matches this part's atlas was already handled in place. For
				// example, with pages 0, 1 and 2 and a part on atlas 1, extracts go only to pages
				// 0 and 2.
				if (page == part.AtlasNumber) continue;
				if (PlaqueFinish.Extract(xyz, uv, flags, indices, vertexCount, indices.Length, new VertexStreams(mesh.CustomInts?.Values, mesh.CustomInts?.Count ?? 0, mesh.CustomShorts?.Values, mesh.CustomShorts?.Count ?? 0, mesh.CustomFloats?.Values, mesh.CustomFloats?.Count ?? 0, mesh.Rgba), plaque, page) is { } extracted)
				{
					region.Meshes.Add(new CaptureMesh
					{
						RenderPass = (int)part.Pass,
						AtlasNumber = page,
						Lod = lod,
						VertexCount = extracted.VertexCount,
						Xyz = extracted.Xyz,
						Uv = extracted.Uv,
						Rgba = extracted.Rgba,
						Flags = extracted.Flags,
						CustomInts = extracted.CustomInts,
						CustomFloats = extracted.CustomFloats,
						CustomShorts = extracted.CustomShorts,
						Indices = extracted.Indices,
					});
				}
			}
		}
		// The part's own mesh always goes in last, after any flame, lamp or plaque meshes split
		// off from it. Frost is read from the game's unedited positions and flags, with ints per
		// vertex taken as the custom count over the vertex count, so 400 ints over 100 vertices
		// gives 4. The custom ints come from WaterMarked when it marks anything, and otherwise
		// from a plain copy.
		region.Meshes.Add(
			new CaptureMesh
			{
				RenderPass = (int)part.Pass,
				AtlasNumber = part.AtlasNumber,
				Lod = lod,
				VertexCount = vertexCount,
				Xyz = xyz,
				Uv = uv,
				Rgba = Copy(mesh.Rgba, vertexCount * 4),
				// The frost baked for each vertex, empty where there is none.
				Frost = FrostBake.Of(mesh.xyz, mesh.Flags, mesh.CustomInts?.Values, mesh.CustomInts is null || mesh.VerticesCount == 0 ? 0 : mesh.CustomInts.Count / mesh.VerticesCount, mesh.VerticesCount, region.OriginX, region.OriginY, region.OriginZ, Sunlight?.For(region.Dimension)) ?? Array.Empty<byte>(),
				Flags = flags,
				CustomInts = WaterMarked(part, mesh, uv) ?? Copy(mesh.CustomInts?.Values, mesh.CustomInts?.Count ?? 0),
				CustomFloats = Copy(mesh.CustomFloats?.Values, mesh.CustomFloats?.Count ?? 0),
				CustomShorts = Copy(mesh.CustomShorts?.Values, mesh.CustomShorts?.Count ?? 0),
				Indices = indices,
			});
	}

	/// The liquid pass's custom ints, marked where container water sits on this part's atlas;
	/// null where there is nothing to mark.
	private int[]? WaterMarked(RtxChunkPart part, MeshData mesh, float[] uv)
	{
		// Returns null, sending the caller to a plain copy, when the pass isn't liquid, no water
		// is listed on this atlas, the list is empty, or the mesh has no custom ints.
		if (part.Pass != EnumChunkRenderPass.Liquid || Water?.On(part.AtlasNumber) is not { Count: > 0 } liquids || mesh.CustomInts is null) return null;
		// Reads the game's own custom ints but the copied uv, which the lamp steps may already
		// have edited.
		return ContainerLiquids.MarkWater(mesh.CustomInts.Values, mesh.CustomInts.Count, uv, mesh.Indices, mesh.VerticesCount, mesh.IndicesCount, liquids);
	}

	private static T[] Copy<T>(T[]? source, int count)
		=> source is null || count <= 0 ? [] : source.AsSpan(0, Math.Min(count, source.Length)).ToArray();

	private readonly record struct RegionKey(int X, int Y, int Z, int Dimension, bool Edge);
}
