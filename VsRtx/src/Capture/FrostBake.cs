/*
 * Gives each frostable vertex of a mesh a frost-strength byte and keeps running counts for a
 * report. Of checks the buffers and scans the vertices whose first word carries the frostable bit.
 * For each one it samples value noise at two scales and subtracts a sky-light penalty, read
 * through a per-thread raster cache. The noise uses lookup tables built at type initialization
 * from the same hash that ValueNoiseReference evaluates directly. Each call adds its counts to
 * shared statics with Interlocked operations; Summary formats them and Forget resets them.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Numerics;
using System.Threading;

namespace VsRtx.Capture;

// How strongly each frostable vertex of a mesh shows frost: two octaves of value
// noise, less a penalty for the sky light at the block the vertex faces.
public static class FrostBake {
	const int FrostableBit = 1 << 12;

	public const float Range = 2f;
	/// <summary>
	/// Read once when the type initializes. A value such as 2.5, parsed with the invariant culture,
	/// is used as given; a missing, unparsable, zero or negative value gives 1.
	/// </summary>
	static readonly float Strength = float.TryParse(Environment.GetEnvironmentVariable("VS_RTX_LIVE_FROST"),
		NumberStyles.Float, CultureInfo.InvariantCulture, out float v) && v > 0 ? v : 1f;

	// Counts from every thread the game meshes on, for one line of the report
	// about whether the bake is finding anything to do at all.
	static long meshesSeen, meshesWithoutLight, meshesWithFrostable, verticesFrosted, lightLookups;
	static long frostableVertices, noisePositive, withoutNormal;
	static long lookupsOpen, lookupsShade, lookupsDark, bakeTicks;

	// The coldest light byte any of those vertices came with, across every thread
	// the game meshes on, for reading the report's own numbers back. 256 is the
	// closed seed: nothing read yet.
	static long coldestTempByte = 256;

	const int TableSize = 1024;

	/// <summary>
	/// Hashes each whole number from 0 to 1023 into an int entry. It throws during type
	/// initialization if any value comes out fractional, since an int entry could not hold it.
	/// </summary>
	static int[] BuildPerm() {
		var t = new int[TableSize];
		for (int i = 0; i < TableSize; i++) {
			float x = Perm(i);
			t[i] = (int)x;
			if (t[i] != x) throw new InvalidOperationException(
				"the noise's hash gave a fraction for a whole number");
		}
		return t;
	}

	static float[] BuildCorners() {
		var t = new float[TableSize];
		for (int i = 0; i < TableSize; i++) t[i] = Frac(Perm(i) / 41f);
		return t;
	}

	/// <summary>
	/// Penalty by sky-light byte: 1 at 0, about 0.93 at 98, about 0.04 at 127, and 0 from 128 up.
	/// The penalty stays high through the dark range and falls steeply just below 128.
	/// </summary>
	static float[] BuildPenalty() {
		var t = new float[256];
		for (int i = 0; i < t.Length; i++)
			t[i] = MathF.Max(0f, 1f - MathF.Pow(2f * (i / 255f), 10f));
		return t;
	}

	static readonly int[] PermTable = BuildPerm();
	static readonly float[] CornerTable = BuildCorners();
	static readonly float[] Penalty = BuildPenalty();

	const int CacheSide = 34;

	[ThreadStatic]
	static BlockCache? blockCache;

	// The hash's period in every direction.
	const double NoisePeriod = 289;

	public static string Summary(float seasonTemperature) {
		long cold = Interlocked.Read(ref coldestTempByte);
		string sightings = cold > 255
			? "nothing frostable seen"
			: string.Create(CultureInfo.InvariantCulture,
				$"coldest {cold / 255f:F3} + season {seasonTemperature:F3} = " +
				$"{cold / 255f + seasonTemperature:F3}, frost shows below 0.333");
		double ms = Interlocked.Read(ref bakeTicks) * 1000.0 / Stopwatch.Frequency;
		return string.Create(CultureInfo.InvariantCulture,
			$"strength {Strength:F2}, {Interlocked.Read(ref meshesSeen)} meshes offered, " +
			$"{Interlocked.Read(ref meshesWithoutLight)} without light data, " +
			$"{Interlocked.Read(ref meshesWithFrostable)} with something frostable, " +
			$"{Interlocked.Read(ref frostableVertices)} frostable vertices, " +
			$"{Interlocked.Read(ref noisePositive)} with noise above zero " +
			$"({Interlocked.Read(ref withoutNormal)} with no normal), " +
			$"{Interlocked.Read(ref verticesFrosted)} frosted; " +
			$"{Interlocked.Read(ref lightLookups)} light lookups in {ms:F1} ms, " +
			$"{Interlocked.Read(ref lookupsOpen)} open, {Interlocked.Read(ref lookupsShade)} shade, " +
			$"{Interlocked.Read(ref lookupsDark)} dark; {sightings}");
	}

	public static void Forget() {
		Interlocked.Exchange(ref meshesSeen, 0);
		Interlocked.Exchange(ref meshesWithoutLight, 0);
		Interlocked.Exchange(ref meshesWithFrostable, 0);
		Interlocked.Exchange(ref verticesFrosted, 0);
		Interlocked.Exchange(ref lightLookups, 0);
		Interlocked.Exchange(ref frostableVertices, 0);
		Interlocked.Exchange(ref noisePositive, 0);
		Interlocked.Exchange(ref withoutNormal, 0);
		Interlocked.Exchange(ref lookupsOpen, 0);
		Interlocked.Exchange(ref lookupsShade, 0);
		Interlocked.Exchange(ref lookupsDark, 0);
		Interlocked.Exchange(ref bakeTicks, 0);
		Interlocked.Exchange(ref coldestTempByte, 256);
	}

	// One byte per vertex: the frost's strength, zero where there is none. Null
	// when the mesh has nothing frostable or no light to read.
	public static byte[] Of(ReadOnlySpan<float> xyz, ReadOnlySpan<int> flags, ReadOnlySpan<int> words,
		int perVertex, int vertices, int originX, int originY, int originZ,
		Func<int, int, int, byte>? sunAt)
		=> Of(xyz, flags, words, perVertex, vertices, originX, originY, originZ, sunAt, Strength);

	public static byte[] Of(ReadOnlySpan<float> xyz, ReadOnlySpan<int> flags, ReadOnlySpan<int> words,
		int perVertex, int vertices, int originX, int originY, int originZ,
		Func<int, int, int, byte>? sunAt, float strength) {
		// Short or invalid buffers return null before any counter moves, so they are missing from
		// the meshes-offered count.
		if (perVertex < 1 || vertices <= 0 ||
			words.Length < vertices * perVertex || xyz.Length < vertices * 3 || flags.Length < vertices)
			return null;
		Interlocked.Increment(ref meshesSeen);
		if (sunAt == null) {
			Interlocked.Increment(ref meshesWithoutLight);
			return null;
		}
		bool any = false;
		// Stops at the first frostable vertex. The bit is read from the first word of each
		// vertex's perVertex-word record, while the normal comes later from flags.
		for (int i = 0; i < vertices && !any; i++) any = (words[i * perVertex] & FrostableBit) != 0;
		if (!any) return null;
		long start = Stopwatch.GetTimestamp();
		Interlocked.Increment(ref meshesWithFrostable);

		int done = 0, looked = 0, frostable = 0, positive = 0, normalless = 0;
		int open = 0, shade = 0, dark = 0;
		var cache = blockCache ??= new BlockCache();
		// Each mesh takes a fresh stamp, so raster cells written for earlier meshes don't match.
		// When the stamp would reach int.MaxValue, the raster is cleared and numbering restarts at
		// 1. A current stamp is never 0, which is the value of an unwritten cell.
		int stamp = ++cache.Stamp;
		if (stamp == int.MaxValue) {
			Array.Clear(cache.Stamps);
			cache.Stamp = stamp = 1;
		}

		// The origin's part of each noise input, brought into one period of the
		// hash once per mesh rather than once per vertex.
		float cx20 = Wrap(originX * 0.5), cy20 = Wrap(originY * 0.5), cz20 = Wrap(originZ * 0.5);
		float cx2 = Wrap(originX * 2.0), cy2 = Wrap(originY * 2.0), cz2 = Wrap(originZ * 2.0);
		long coldest = 256;
		var frost = new byte[vertices];
		for (int i = 0; i < vertices; i++) {
			int flag = words[i * perVertex];
			if ((flag & FrostableBit) == 0) continue;
			frostable++;
			coldest = Math.Min(coldest, (flag >> 16) & 0xff);
			float wx = originX + xyz[i * 3], wy = originY + xyz[i * 3 + 1], wz = originZ + xyz[i * 3 + 2];
			float rx = xyz[i * 3], ry = xyz[i * 3 + 1], rz = xyz[i * 3 + 2];
			// Rewrap folds back only one period. This assumes the scaled offsets stay within one
			// period, which is about ±144 blocks at the ×2 scale.
			float nc20 = ValueNoise(Rewrap(cx20 + rx * 0.5f), Rewrap(cy20 + ry * 0.5f),
				Rewrap(cz20 + rz * 0.5f));
			float nc2 = ValueNoise(Rewrap(cx2 + rx * 2f), Rewrap(cy2 + ry * 2f),
				Rewrap(cz2 + rz * 2f));
			// Each octave lies in [0, 1), so noise spans [-0.5, 2). For example, octaves 0.3 and
			// 0.42 give 0.4. Only vertices above zero go on to the light lookup.
			float noise = (nc20 + nc2) * 1.25f - 0.5f;
			if (noise <= 0) continue;
			positive++;
			var normal = VertexFlags.Normal(flags[i]);
			if (normal.LengthSquared() < 0.01f) { normal = Vector3.UnitY; normalless++; }
			// The block half a block out from the vertex along its normal.
			int bx = (int)MathF.Floor(wx + normal.X * 0.5f);
			int by = (int)MathF.Floor(wy + normal.Y * 0.5f);
			int bz = (int)MathF.Floor(wz + normal.Z * 0.5f);
			// These are offsets into the 34-wide raster, which covers blocks from one below the
			// origin to 32 above on each axis. A block outside it gets -1 and is looked up every
			// time, uncached.
			int lx = bx - originX + 1, ly = by - originY + 1, lz = bz - originZ + 1;
			int cell = (uint)lx < CacheSide && (uint)ly < CacheSide && (uint)lz < CacheSide
				? (ly * CacheSide + lz) * CacheSide + lx
				: -1;
			byte sun;
			if (cell >= 0 && cache.Stamps[cell] == stamp) {
				sun = cache.Values[cell];
			} else {
				sun = sunAt(bx, by, bz);
				if (cell >= 0) { cache.Stamps[cell] = stamp; cache.Values[cell] = sun; }
				// Only real lookups are counted and sorted: 128 and up as open, 98 to 127 as
				// shade, and anything lower as dark.
				looked++;
				if (sun >= 128) open++;
				else if (sun >= 98) shade++;
				else dark++;
			}
			noise -= Penalty[sun];
			if (noise > 0) {
				// With strength 1, a noise of 0.4 after the penalty gives 0.4 / 2 × 255 + 0.5 =
				// 51.5, stored as 51. The floor of 1 keeps a frosted vertex distinct from the zero
				// meaning none, and the ceiling of 255 holds higher strengths.
				frost[i] = (byte)Math.Clamp((int)(noise * strength / 2 * 255 + 0.5f), 1, 255);
				done++;
			}
		}
		// Lowers the shared coldest byte only when this mesh's value is lower. It retries if
		// another thread changed the value between the read and the swap.
		for (long seen = Interlocked.Read(ref coldestTempByte);
			coldest < seen && Interlocked.CompareExchange(ref coldestTempByte, coldest, seen) != seen;
			seen = Interlocked.Read(ref coldestTempByte)) { }
		Interlocked.Add(ref verticesFrosted, done);
		Interlocked.Add(ref lightLookups, looked);
		Interlocked.Add(ref frostableVertices, frostable);
		Interlocked.Add(ref noisePositive, positive);
		Interlocked.Add(ref withoutNormal, normalless);
		Interlocked.Add(ref lookupsOpen, open);
		Interlocked.Add(ref lookupsShade, shade);
		Interlocked.Add(ref lookupsDark, dark);
		Interlocked.Add(ref bakeTicks, Stopwatch.GetTimestamp() - start);
		return frost;
	}

	static float ValueNoise(float px, float py, float pz) {
		float fx = MathF.Floor(px), fy = MathF.Floor(py), fz = MathF.Floor(pz);
		float dx = Smooth(px - fx), dy = Smooth(py - fy), dz = Smooth(pz - fz);
		int i0 = (int)fx;
		// The coordinates must lie in [0, 289). Then g and h are at most 288, a PermTable index is
		// at most 288 + 288 + 1 = 577, and the largest CornerTable index, g1 + 1, is at most 577,
		// within the 1024 entries.
		int g = PermTable[i0], h = PermTable[i0 + 1];
		int g0 = PermTable[g + (int)fy] + (int)fz;
		int h0 = PermTable[h + (int)fy] + (int)fz;
		int g1 = PermTable[g + (int)fy + 1] + (int)fz;
		int h1 = PermTable[h + (int)fy + 1] + (int)fz;
		// CornerTable[index] is Frac(Perm(index) / 41), so the sample is an index
		// and no division.
		float o = Mix(CornerTable[g0], CornerTable[g0 + 1], dz);
		float l = Mix(CornerTable[h0], CornerTable[h0 + 1], dz);
		float m = Mix(CornerTable[g1], CornerTable[g1 + 1], dz);
		float n = Mix(CornerTable[h1], CornerTable[h1 + 1], dz);
		return Mix(Mix(o, l, dx), Mix(m, n, dx), dy);
	}

	// The hash: (x * 34 + 1) * x, taken mod 289.
	static float Perm(float x) {
		// Example: Perm(3) is 103 × 3 = 309, and 309 - 289 leaves 20.
		float product = (x * 34 + 1) * x;
		return product - MathF.Floor(product * (1f / 289)) * 289;
	}

	static float Frac(float x) => x - MathF.Floor(x);
	static float Smooth(float d) => d * d * (3 - 2 * d);
	static float Mix(float a, float b, float t) => a + (b - a) * t;

	// The same noise computed from the hash directly rather than through the
	// tables, to compare the tables against.
	internal static float ValueNoiseReference(float px, float py, float pz) {
		float fx = MathF.Floor(px), fy = MathF.Floor(py), fz = MathF.Floor(pz);
		float dx = Smooth(px - fx), dy = Smooth(py - fy), dz = Smooth(pz - fz);
		float a = Perm(Perm(fx) + fy), b = Perm(Perm(fx + 1) + fy);
		float c = Perm(Perm(fx) + fy + 1), d = Perm(Perm(fx + 1) + fy + 1);
		float z0 = Frac(Perm(a + fz) / 41), z1 = Frac(Perm(a + fz + 1) / 41);
		float e0 = Frac(Perm(b + fz) / 41), e1 = Frac(Perm(b + fz + 1) / 41);
		float f0 = Frac(Perm(c + fz) / 41), f1 = Frac(Perm(c + fz + 1) / 41);
		float g0 = Frac(Perm(d + fz) / 41), g1 = Frac(Perm(d + fz + 1) / 41);
		float u = Mix(z0, z1, dz), w = Mix(e0, e1, dz), x = Mix(f0, f1, dz), y = Mix(g0, g1, dz);
		return Mix(Mix(u, w, dx), Mix(x, y, dx), dy);
	}

	// The noise through the tables, as the bake computes it.
	internal static float ValueNoiseTabled(float px, float py, float pz)
		=> ValueNoise(px, py, pz);

	// Wrap brings a value into one period of the hash; Rewrap brings a sum back
	// in when it has passed one period either way.
	static float Wrap(double p) => (float)(p - Math.Floor(p / NoisePeriod) * NoisePeriod);
	/// <summary>
	/// Example: 300 becomes 11 and -5 becomes 284, but 600 would still be above 289 after one fold.
	/// </summary>
	static float Rewrap(float p) { if (p >= NoisePeriod) return p - (float)NoisePeriod; return p < 0 ? p + (float)NoisePeriod : p; }

	// A block's sky light, laid on a raster of the volume starting one block below
	// the mesh's origin on each axis. Each mesh takes a new stamp, so a cell from
	// an earlier mesh reads as empty without clearing the raster.
	sealed class BlockCache {
		public int Stamp;
		public readonly int[] Stamps = new int[CacheSide * CacheSide * CacheSide];
		public readonly byte[] Values = new byte[CacheSide * CacheSide * CacheSide];
	}
}
