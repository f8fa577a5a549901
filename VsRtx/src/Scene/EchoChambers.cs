/*
 * Keeps the ray tracer's copy of the echo chambers in step with the world. Each frame Collect
 * walks the loaded entities. It sends a chamber's three part meshes once through Send, poses
 * chambers near the camera with a rigid model matrix, and tells the sink to forget the parts of
 * chambers that have unloaded. Build tesselates and clips the parts lazily on the first send and
 * records their extent, which Collect uses to fill the static posed and veils lists.
 * ExposureCeilingCut, NearestBlocks and FillVeils read those lists, so they see whatever the
 * latest Collect left, and Stop clears them along with the ramp state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace VsRtx.Scene;

/// <summary>
/// The echo chambers, sent to the ray tracer as posed entity meshes.
///
/// They are entities, and the entity pose is a rigid transform, so each chamber's three parts are
/// sent once and then only posed every frame. Each part's mesh is cut to the cells of its texture
/// that really repeat before it is sent.
/// </summary>
internal sealed class EchoChambers : IPoseSource
{
	private const string LogPrefix = "[vspt] ";
	private const long IdBase = -0xF00_0000_0000;
	private const int Parts = 3;
	/// <summary>
	/// Compared as a square against the camera distance in Collect, so a farther chamber stays sent
	/// but is not posed.
	/// </summary>
	private const double Reach = 256;

	// The veil placed around a chamber: its clear height, its density, how far it reaches past the
	// mesh, and how many chambers get one.
	private const float VeilClear = 6;
	private const float VeilDensity = 0.375f;
	private const float VeilMargin = 0.25f;
	/// <summary>
	/// FillVeils writes at most this many records, and Collect stops adding veils once this many
	/// chambers have one, taken in the order LoadedEntities yields them.
	/// </summary>
	private const int MaxVeils = 2;

	/// <summary>
	/// Indexed by part, in the same order as Textures; Build pairs entry n of each.
	/// </summary>
	private static readonly string[] ShapePaths =
	[
		"shapes/entity/nonliving/echochamber1.json",
		"shapes/entity/nonliving/echochamber2.json",
		"shapes/entity/nonliving/echochamber3.json"
	];

	private static readonly AssetLocation[] Textures =
	[
		new AssetLocation("game", "entity/nonliving/echochamber/echochamber1"),
		new AssetLocation("game", "entity/nonliving/echochamber/echochamber2"),
		new AssetLocation("game", "entity/nonliving/echochamber/echochamber3")
	];

	/// <summary>
	/// How close the eye has to be to a chamber, in blocks, for the exposure ceiling cut to apply.
	/// </summary>
	private const double ExposureReach = 40;

	/// <summary>
	/// The cut applied while the eye is within reach of a chamber.
	/// </summary>
	private const float ExposureCut = 1f;

	/// <summary>
	/// The cut is taken over two seconds, in the caller's clock, so that it does not jump from one
	/// frame to the next.
	/// </summary>
	private const float ExposureRampSeconds = 2;

	/// <summary>Where the applied answer stands between posts.</summary>
	private static float rampedCut;

	private readonly ICoreClientAPI api;
	private readonly Func<nint> handle;
	/// <summary>
	/// Any value but "0", an unset variable included, leaves the chambers on; Start checks the same
	/// variable.
	/// </summary>
	private readonly bool enabled =
		Environment.GetEnvironmentVariable("VS_RTX_LIVE_ECHO_CHAMBER") != "0";
	/// <summary>
	/// One array serves every chamber, so Collect resets it with Identity before composing each
	/// one.
	/// </summary>
	private readonly float[] model = Mat4f.Create();
	private readonly float[] scale = new float[3];
	/// <summary>
	/// Entity ids whose three parts the sink already holds; loaded is this frame's set of chamber
	/// ids, and gone holds the difference so that sent is not changed while it is being enumerated.
	/// </summary>
	private readonly HashSet<long> sent = [];
	private readonly HashSet<long> loaded = [];
	private readonly List<long> gone = [];
	/// <summary>
	/// Where each posed chamber is standing: its centre, its bottom and its height, for the
	/// exposure cut and the nearest-chamber distance.
	/// </summary>
	private static readonly List<(double X, double Y, double Z, float H)> posed = [];

	/// <summary>When the last measurement was taken, so the next one is ramped over the time between.</summary>
	private static long rampedAtMs = long.MinValue;

	/// <summary>
	/// Each veil holds centre x and z, the mesh bottom less the margin, half width and height, in
	/// world coordinates. With meshReach 2 and size 1.5 the half width is 2 * 1.5 + 0.25 = 3.25.
	/// </summary>
	private static readonly List<(double X, double Y, double Z, float Half, float H)> veils = [];
	/// <summary>
	/// Read once when the class initialises, so changing the variable afterwards has no effect.
	/// </summary>
	private static readonly (bool Wanted, float Clear, float Density) veilWanted = VeilWanted();

	/// <summary>
	/// How far the mesh reaches from its centre, and where it runs up and down. The veils' boxes
	/// need all three, and they are only known once the mesh has been tesselated.
	/// </summary>
	private float meshReach;
	private float meshBottom;
	private float meshTop;

	/// <summary>
	/// Null until the first Send builds it, and again after Stop; positions comes from the same
	/// Build.
	/// </summary>
	private MeshData[] meshes;
	private TextureAtlasPosition[] positions;
	/// <summary>
	/// Set only by Build when a shape or texture is missing; Collect returns early from then on,
	/// and Stop does not clear it.
	/// </summary>
	private bool failed;
	/// <summary>
	/// Keeps the triangle-count notification to one per instance, even when Stop forces a rebuild.
	/// </summary>
	private bool logged;

	public EchoChambers(ICoreClientAPI api, Func<nint> handle) =>
		(this.api, this.handle) = (api, handle);

	/// <summary>
	/// Puts the chambers' textures into the block atlas whenever the block textures have been
	/// loaded, so they are there when the meshes are built.
	/// </summary>
	public static void Start(ICoreClientAPI api)
	{
		// Checked here as well because Start is static and cannot read the instance field.
		if (Environment.GetEnvironmentVariable("VS_RTX_LIVE_ECHO_CHAMBER") == "0") return;
		api.Event.BlockTexturesLoaded += () =>
		{
			// The results are dropped; Build calls Position again and gets the texture from the
			// atlas, or null.
			for (var part = 0; part < Parts; part++) Position(api, part);
		};
	}

	/// <summary>
	/// Must run before the static readers each frame, since it rebuilds posed and veils from
	/// scratch.
	/// </summary>
	public void Collect(IPoseSink sink, Vec3d camera, float deltaTime)
	{
		ArgumentNullException.ThrowIfNull(sink);
		ArgumentNullException.ThrowIfNull(camera);
		if (!enabled || failed) return;

		loaded.Clear();
		veils.Clear();
		// Rebuilt every frame like the veils, so a chamber that is gone no longer counts.
		posed.Clear();
		foreach (var loadedEntity in api.World.LoadedEntities.Values)
		{
			// A chamber is recognised by its client renderer type.
			if (loadedEntity.Properties?.Client?.Renderer is not EchoChamberRenderer) continue;
			loaded.Add(loadedEntity.EntityId);

			// A chamber beyond the reach is not posed, but it stays sent while it is loaded.
			if (loadedEntity.Pos.SquareDistanceTo(camera) > Reach * Reach) continue;
			if (!Send(sink, loadedEntity.EntityId)) continue; // not drawn yet; the world still has it

			var size = loadedEntity.Properties.Client.Size;
			// A uniform scale from the entity's client size, shared by all three parts.
			scale[0] = scale[1] = scale[2] = size;

			// No rotation: translate to the entity relative to the camera, scale by its size, and
			// move the mesh's corner to the origin.
			Mat4f.Identity(model);
			// Applied to each vertex right to left: shift by (-0.5, 0, -0.5), scale by size, then
			// place relative to the camera. For size 2, a vertex at (1, 3, 0.5) lands at (1, 6, 0)
			// from the entity. Subtracting in double before the cast keeps the floats near zero.
			Mat4f.Translate(model, model, (float)(loadedEntity.Pos.X - camera.X),
				(float)(loadedEntity.Pos.InternalY - camera.Y), (float)(loadedEntity.Pos.Z - camera.Z));
			Mat4f.Scale(model, model, scale);
			Mat4f.Translate(model, model, -0.5f, 0, -0.5f);

			// Each part has its own id but the same matrix, so the three parts stay locked
			// together.
			for (var part = 0; part < Parts; part++)
				sink.Pose(Id(loadedEntity.EntityId, part), model);

			// Stores the bottom of the scaled mesh, not the entity origin, with its scaled height;
			// the distance tests treat this as a vertical segment.
			posed.Add((loadedEntity.Pos.X, loadedEntity.Pos.InternalY + meshBottom * size,
				loadedEntity.Pos.Z, (meshTop - meshBottom) * size));

			// One veil per chamber, not per part, reaching the margin past the mesh on every side.
			if (veilWanted.Wanted && veils.Count < MaxVeils)
				veils.Add((loadedEntity.Pos.X, loadedEntity.Pos.InternalY + meshBottom * size - VeilMargin,
					loadedEntity.Pos.Z, meshReach * size + VeilMargin,
					(meshTop - meshBottom) * size + 2 * VeilMargin));
		}

		// Every part of a chamber that has unloaded is forgotten.
		gone.Clear();
		// Gathered into gone first, because removing from sent while enumerating it would throw.
		foreach (var entityId in sent)
			if (!loaded.Contains(entityId)) gone.Add(entityId);
		foreach (var entityId in gone)
		{
			sent.Remove(entityId);
			// Forget gets the same ids that SendMesh and Pose used, since Id depends only on
			// entityId and part.
			for (var part = 0; part < Parts; part++) sink.Forget(Id(entityId, part));
		}
	}

	/// <summary>
	/// Where the applied cut stands this instant: the full cut when a chamber is within reach of the
	/// eye, none when none is, ramped in or out over a couple of seconds.
	/// </summary>
	public static float ExposureCeilingCut(Vec3d eye, long nowMs)
	{
		// All or nothing: the first chamber within reach sets the full cut and ends the search.
		float target = 0;
		foreach (var (x, y, z, h) in posed)
		{
			var dx = eye.X - x;
			var dz = eye.Z - z;
			// The gap to the segment from y to y + h, zero inside it. With y 60 and h 10, an eye
			// at 75 gives dy 5, and an eye at 65 gives dy 0.
			var dy = Math.Max(0, Math.Max(y - eye.Y, eye.Y - (y + h)));
			// Distance to the chamber's vertical extent: no vertical distance while the eye is
			// between its bottom and top.
			if (dx * dx + dy * dy + dz * dz <= ExposureReach * ExposureReach) { target = ExposureCut; break; }
		}

		// The first call after start or Stop jumps straight to the target, since there is no
		// earlier time to ramp from.
		if (rampedAtMs == long.MinValue) rampedCut = target;
		else
		{
			// Covers the full cut over the ramp time: 500 ms since the last call moves 1 * 500 /
			// 2000 = 0.25. A clock that went backwards gives a zero step, not a reverse one.
			var step = ExposureCut * Math.Max(0, nowMs - rampedAtMs) / (1000 * ExposureRampSeconds);
			// Moves toward the target and clamps there, so it never overshoots either way.
			rampedCut = rampedCut < target ? Math.Min(target, rampedCut + step) : Math.Max(target, rampedCut - step);
		}
		rampedAtMs = nowMs;
		return rampedCut;
	}

	/// <summary>
	/// How far the nearest posed chamber is, in blocks, or null when none is.
	/// </summary>
	public static double? NearestBlocks(Vec3d eye)
	{
		double? nearest = null;
		foreach (var (x, y, z, h) in posed)
		{
			var dx = eye.X - x;
			var dz = eye.Z - z;
			var dy = Math.Max(0, Math.Max(y - eye.Y, eye.Y - (y + h)));
			// Same distance as the cut's
			var blocks = Math.Sqrt(dx * dx + dy * dy + dz * dz);
			// The first chamber sets the value; later ones can only lower it.
			nearest = nearest.HasValue ? Math.Min(nearest.Value, blocks) : blocks;
		}
		return nearest;
	}

	/// <summary>
	/// The rule this carries into a frame, for the hosting component's log: the reach and the cut.
	/// </summary>
	public static (double Reach, float Cut, float RampSeconds) ExposureCutRule =>
		(ExposureReach, ExposureCut, ExposureRampSeconds);

	/// <summary>
	/// Writes up to two veil records and returns how many were written. Each record is eight
	/// floats: x, y, z relative to the camera, half width, height, clear height, density, and one
	/// that is unused.
	/// </summary>
	public static unsafe int FillVeils(float* into, Vec3d camera)
	{
		// The target must have room for count * 8 floats.
		var count = Math.Min(veils.Count, MaxVeils);
		for (var slot = 0; slot < count; slot++)
		{
			var (x, y, z, half, h) = veils[slot];
			float* veil = into + slot * 8;
			veil[0] = (float)(x - camera.X); veil[1] = (float)(y - camera.Y); veil[2] = (float)(z - camera.Z);
			veil[3] = half; veil[4] = h;
			veil[5] = veilWanted.Clear; veil[6] = veilWanted.Density; veil[7] = 0;
		}

		return count;
	}

	/// <summary>
	/// The veil, as its two constants or as one override of both:
	///
	/// <code>VS_RTX_ECHO_VEIL=E,D</code>	clear height and density.
	/// <code>VS_RTX_ECHO_VEIL=0</code>	no veils.
	///
	/// Read once: a bad override falls back to the defaults rather than failing.
	/// </summary>
	private static (bool Wanted, float Clear, float Density) VeilWanted()
	{
		var text = Environment.GetEnvironmentVariable("VS_RTX_ECHO_VEIL");
		if (text == "0") return (false, 0, 0);
		// An unset variable gives an empty array and so the defaults. "2,0.5" gives clear 2 and
		// density 0.5, while "2" or "-1,0.5" fall back to the defaults.
		var parts = text?.Split(',') ?? [];
		return parts.Length == 2
			&& float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var clear)
			&& float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var density)
			&& clear >= 0 && density > 0
			? (true, clear, density) : (true, VeilClear, VeilDensity);
	}

	/// <summary>
	/// Also resets the static lists and the ramp, which would otherwise carry the last session's
	/// chambers into the next.
	/// </summary>
	public void Stop()
	{
		sent.Clear();
		loaded.Clear();
		veils.Clear();
		posed.Clear();
		rampedCut = 0;
		rampedAtMs = long.MinValue;
		meshes = null; // the meshes free with their vertex buffers, so a second session rebuilds
		positions = null;
	}

	/// <summary>The ids are computed rather than tabled: they only have to agree between this and Forget.</summary>
	private static long Id(long entityId, int part) => IdBase - (entityId * 4 + part);

	/// <summary>
	/// True when the entity's parts are already in the sink or were just sent. False leaves the
	/// entity out of sent, so a later frame offers all three parts again.
	/// </summary>
	private unsafe bool Send(IPoseSink sink, long entityId)
	{
		if (sent.Contains(entityId)) return true;
		// Built on the first call and shared by every chamber; a failed build leaves it null.
		meshes ??= Build();
		if (meshes is null) return false;

		// The atlas has to have landed on this session, and on a single page every part's
		// texture is on; otherwise the UVs would point at the wrong texture.
		var renderHandle = handle();
		int pages;
		// The native call writes the page count through the pointer into the local.
		if (renderHandle == 0 || EntityNative.BlockAtlasPages(renderHandle, &pages) != 1)
			return false;
		foreach (var position in positions)
			if (position.atlasNumber >= pages) return false;

		for (var part = 0; part < Parts; part++)
			if (!sink.SendMesh(Id(entityId, part), meshes[part], false)) return false;

		sent.Add(entityId);
		return true;
	}

	/// <summary>
	/// Tesselates the three parts, each cut to the cells of its own texture that repeat, and records
	/// how far the meshes reach and where they run up and down.
	/// </summary>
	private MeshData[] Build()
	{
		var meshes = new MeshData[Parts];
		var partPositions = new TextureAtlasPosition[Parts];
		var totalIn = 0;
		var totalOut = 0;
		var reach = 0f;
		// Start at the opposite extremes, so the first vertex sets both bottom and top.
		var bottom = float.MaxValue;
		var top = float.MinValue;

		for (var part = 0; part < Parts; part++)
		{
			var shape = Shape.TryGet(api, ShapePaths[part]);
			var textureAtPath = Position(api, part);
			// Either missing piece stops the whole build and sets failed, so Collect will not try
			// again.
			if (shape is null || textureAtPath is null)
			{
				failed = true;
				api.Logger.Warning(LogPrefix +
					$"Echo chamber: {(shape is null ? $"no shape {ShapePaths[part]}" : $"the block atlas would not take {Textures[part]}")}, so it is not ray traced.");
				return null;
			}

			partPositions[part] = textureAtPath;
			// No rotation, and every texture code maps through RepeatSpace, so the UVs come out in
			// that fixed space rather than in the atlas.
			var meta = new TesselationMetaData
			{
				TexSource = RepeatSpace.Instance, TypeForLogging = "entity",
				WithJointIds = false, WithDamageEffect = false, Rotation = new Vec3f()
			};
			api.Tesselator.TesselateShape(meta, shape, out var raw);

			var count = raw.VerticesCount;
			for (var vertex = 0; vertex < count; vertex++)
			{
				// Offset by the same half block that the model matrix removes, so reach is
				// measured from the chamber's centre axis in x and z.
				var x = raw.xyz[vertex * 3] - 0.5f;
				var y = raw.xyz[vertex * 3 + 1];
				var z = raw.xyz[vertex * 3 + 2] - 0.5f;
				reach = Math.Max(reach, MathF.Sqrt(x * x + z * z));
				bottom = Math.Min(bottom, y);
				top = Math.Max(top, y);
			}

			// Cut against this part's own texture cells rather than a shared one.
			var clipped = RepeatClip.Clip(raw.xyz.AsSpan(0, count * 3), raw.Uv.AsSpan(0, count * 2),
				raw.Flags.AsSpan(0, count), raw.Indices.AsSpan(0, raw.IndicesCount),
				textureAtPath.x1, textureAtPath.y1, textureAtPath.x2, textureAtPath.y2);

			var clippedMesh = new MeshData(clipped.VertexCount, clipped.Indices.Count, false, true, false, true);
			for (var vertex = 0; vertex < clipped.VertexCount; vertex++)
				clippedMesh.AddVertexWithFlagsSkipColor(
					clipped.Xyz[vertex * 3], clipped.Xyz[vertex * 3 + 1], clipped.Xyz[vertex * 3 + 2],
					clipped.Uv[vertex * 2], clipped.Uv[vertex * 2 + 1], clipped.Flags[vertex]);
			foreach (var index in clipped.Indices) clippedMesh.AddIndex(index);

			// The mesh carries its own atlas texture id: this part's, not a shared one.
			clippedMesh.TextureIds = [textureAtPath.atlasTextureId];
			meshes[part] = clippedMesh;
			// Triangle counts, three indices each, before and after the cut; they feed only the
			// log.
			totalIn += raw.IndicesCount / 3;
			totalOut += clipped.Indices.Count / 3;
		}

		// Assigned only once every part has succeeded, so Send never sees a partial array.
		positions = partPositions;
		// The veil needs all three, and they were all found while the parts were being cut anyway:
		// one pass over the parts instead of a second loop that would have to redo it.
		meshReach = reach;
		meshBottom = bottom;
		meshTop = top;

		if (!logged)
		{
			logged = true;
			api.Logger.Notification(string.Create(CultureInfo.InvariantCulture,
				$"{LogPrefix}Echo chamber traced: {totalOut} triangles in {Parts} parts, cut from {totalIn} where their textures repeat."));
		}

		return meshes;
	}

	/// <summary>
	/// The part's texture in the block atlas, inserted if it is not there yet, or null when the
	/// atlas would not take it.
	/// </summary>
	private static TextureAtlasPosition Position(ICoreClientAPI api, int part) =>
		api.BlockTextureAtlas.GetOrInsertTexture(Textures[part], out _, out var position) ? position : null;

	/// <summary>
	/// The texture source every chamber part is tesselated against: every texture code maps to the
	/// same fixed tile in a fixed atlas size, so the raw UVs can be cut to their repeats afterwards.
	/// </summary>
	private sealed class RepeatSpace : ITexPositionSource
	{
		/// <summary>
		/// Every code gets this same rectangle, so all faces share one UV space, which is then cut
		/// against each part's own atlas rectangle.
		/// </summary>
		private static readonly TextureAtlasPosition Whole = new()
			{ x1 = 0, y1 = 0, x2 = 20, y2 = 20 };

		public static readonly RepeatSpace Instance = new();
		public TextureAtlasPosition this[string textureCode] => Whole;
		public Size2i AtlasSize { get; } = new(256, 256);
	}
}
