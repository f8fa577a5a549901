/*
 * Builds a separate mesh of flame quads over lit fire pits found in a chunk mesh. Build keeps the
 * triangles that glow and whose texture coordinates all fall inside the given sheet rectangle. It
 * maps each one to the block cell under its centroid and asks the callback once per cell whether
 * that cell is lit. Emit then appends five quads per lit cell into arrays sized up front. A Plan
 * passed by ref carries the running vertex and index counts from one Emit call to the next.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace VsRtx.Capture;

public static class FirepitFlame {
	// We don't know the texture of a material in a pass we've never drawn, and we
	// never draw a light-only pass, so the flame is built from here rather than
	// clipped out.
	public const int LightOnlyPass = 9;

	// The last cell of the sheet, 32 texels across in cells of four.
	public const int FirstTexel = 28;
	public const int Texels = 4;
	const float SheetTexels = 32f;

	const float Low = 0.32f, High = 0.68f, Bottom = 0.2f, Top = 0.75f;

	struct Plan {
		public float[] uv;
		public float u0;
		public float slackU;
		public float width;
		public float v0;
		public float slackV;
		public float height;
		public int vertex;
		public float[] outXyz;
		public float[] outUv;
		public float flameU0;
		public float flameU1;
		public float flameV0;
		public float flameV1;
		public int[] outFlags;
		public int[] outIndices;
		public int index;
	}

	struct Stamped {
		public int glow;
	}

	// Five quads per lit firepit, one firepit per block even where several of its
	// faces lie in the chunk.
	public static ExtractedMesh? Build(float[] xyz, float[] uv, int[] flags, int[] indices,
		int vertexCount, int indexCount, Func<int, int, int, bool> isLitFirepit,
		float u0, float v0, float width, float height) {
		if (xyz is null) throw new ArgumentNullException(nameof(xyz));
		var p = new Plan {
			uv = uv ?? throw new ArgumentNullException(nameof(uv)),
			u0 = u0,
			width = width,
			v0 = v0,
			height = height,
		};
		if (flags is null) throw new ArgumentNullException(nameof(flags));
		if (indices is null) throw new ArgumentNullException(nameof(indices));
		if (isLitFirepit is null) throw new ArgumentNullException(nameof(isLitFirepit));

		// The tolerance is a hundredth of a texel on each side, so coordinates on the sheet's edge
		// still count; with width 0.032 a texel is 0.001 and the slack is 0.00001.
		p.slackU = p.width / SheetTexels * 0.01f;
		p.slackV = p.height / SheetTexels * 0.01f;
		var firepits = new Dictionary<(int, int, int), bool>();
		var lit = new List<((int, int, int) cell, int glow)>();
		// Each index triple is one triangle, and a trailing one or two indices are ignored. A
		// triangle with any index outside the vertex count is skipped rather than read.
		for (int i = 0; i + 2 < indexCount; i += 3) {
			int a = indices[i], b = indices[i + 1], c = indices[i + 2];
			if ((uint)a >= (uint)vertexCount || (uint)b >= (uint)vertexCount || (uint)c >= (uint)vertexCount) continue;
			int glow = Math.Max(VertexFlags.GlowLevel(flags[a]),
				Math.Max(VertexFlags.GlowLevel(flags[b]), VertexFlags.GlowLevel(flags[c])));
			if (glow == 0) continue;
			if (!OnSheet(a, ref p) || !OnSheet(b, ref p) || !OnSheet(c, ref p)) continue;

			var cell = (Cell(xyz, a, b, c, 0), Cell(xyz, a, b, c, 1), Cell(xyz, a, b, c, 2));
			// The first qualifying triangle of a cell decides it. The callback runs once per cell,
			// and later faces of the same block add no more flames, whether the cell turned out
			// lit or not.
			if (firepits.ContainsKey(cell)) continue;
			bool isLit = isLitFirepit(cell.Item1, cell.Item2, cell.Item3);
			firepits[cell] = isLit;
			if (isLit) lit.Add((cell, glow));
		}
		if (lit.Count == 0) return null;

		// The flame is inset by half a texel on each side of the four-texel cell. With width
		// 0.032, cellU is 0.001, so flameU0 is u0 + 0.0285 and flameU1 is u0 + 0.0315.
		float cellU = p.width / SheetTexels, cellV = p.height / SheetTexels;
		p.flameU0 = p.u0 + cellU * (FirstTexel + 0.5f);
		p.flameU1 = p.u0 + cellU * (FirstTexel + Texels - 0.5f);
		p.flameV0 = p.v0 + cellV * (FirstTexel + 0.5f);
		p.flameV1 = p.v0 + cellV * (FirstTexel + Texels - 0.5f);

		p.outXyz = new float[lit.Count * 5 * 4 * 3];
		p.outUv = new float[lit.Count * 5 * 4 * 2];
		p.outFlags = new int[lit.Count * 5 * 4];
		p.outIndices = new int[lit.Count * 5 * 6];
		p.vertex = 0;
		p.index = 0;

		float tilt = 0.36f;
		float lift = 0.55f;
		foreach (var (cell, glow) in lit) {
			var stamp = new Stamped { glow = glow };
			// For cell (10, 64, 5) this gives x from 10.32 to 10.68, z from 5.32 to 5.68 and a top
			// at y 64.75. The four side quads hang 0.55 down to 64.2, and the fifth lies flat
			// across the top.
			float x0 = cell.Item1 + Low, x1 = cell.Item1 + High;
			float y = cell.Item2 + Top;
			float z0 = cell.Item3 + Low, z1 = cell.Item3 + High;
			Emit(x0, y, z0, tilt, 0f, 0f, 0f, -lift, 0f, ref p, stamp);
			Emit(x1, y, z1, -tilt, 0f, 0f, 0f, -lift, 0f, ref p, stamp);
			Emit(x0, y, z1, 0f, 0f, -tilt, 0f, -lift, 0f, ref p, stamp);
			Emit(x1, y, z0, 0f, 0f, tilt, 0f, -lift, 0f, ref p, stamp);
			Emit(x0, y, z0, 0f, 0f, tilt, tilt, 0f, 0f, ref p, stamp);
		}

		return new ExtractedMesh {
			VertexCount = p.vertex,
			Xyz = p.outXyz, Uv = p.outUv, Flags = p.outFlags,
			Indices = p.outIndices, CustomInts = new int[p.vertex],
		};
	}

	/// <summary>
	/// Takes the floor of the mean of the three vertices on one axis. Floor is used rather than a
	/// cast so that a mean of -0.5 lands in cell -1, not 0.
	/// </summary>
	static int Cell(float[] xyz, int a, int b, int c, int axis)
		=> (int)MathF.Floor((xyz[a * 3 + axis] + xyz[b * 3 + axis] + xyz[c * 3 + axis]) / 3f);

	static bool OnSheet(int v, ref Plan p)
		=> p.uv[v * 2] >= p.u0 - p.slackU && p.uv[v * 2] <= p.u0 + p.width + p.slackU &&
		p.uv[v * 2 + 1] >= p.v0 - p.slackV && p.uv[v * 2 + 1] <= p.v0 + p.height + p.slackV;

	static void Emit(float px, float py, float pz, float ax, float ay, float az,
		float bx, float by, float bz, ref Plan p, Stamped stamp) {
		int start = p.vertex;
		ReadOnlySpan<float> positions =
		[
			px, py, pz,
			px + ax, py + ay, pz + az,
			px + ax + bx, py + ay + by, pz + az + bz,
			px + bx, py + by, pz + bz,
		];
		for (int k = 0; k < 4; k++) {
			positions.Slice(k * 3, 3).CopyTo(p.outXyz.AsSpan(p.vertex * 3, 3));
			// Corners 0 and 3 take the left flame edge and corners 1 and 2 the right one. Corners
			// 0 and 1 take the first row and corners 2 and 3 the second, so a runs across the
			// texture and b runs down it.
			p.outUv[p.vertex * 2] = (k is 0 or 3) ? p.flameU0 : p.flameU1;
			p.outUv[p.vertex * 2 + 1] = k < 2 ? p.flameV0 : p.flameV1;
			p.outFlags[p.vertex++] = stamp.glow;
		}
		p.outIndices[p.index++] = start;
		p.outIndices[p.index++] = start + 1;
		p.outIndices[p.index++] = start + 2;
		p.outIndices[p.index++] = start;
		p.outIndices[p.index++] = start + 2;
		p.outIndices[p.index++] = start + 3;
	}
}
