/*
 * Walks the mesh four vertices at a time, treating each group as a quad. A group qualifies as an
 * upward top or an axis-aligned side wall only when the packed normals of all four vertices agree.
 * The first qualifying quad fills a 40x40 heightmap window from rainHeightAt. Tops get per-corner
 * potential from the surrounding height drop and exposure, with a fixed leaf value as a fallback
 * when drainage is 7, plus per-corner soak from floor drainage. Side walls get potential from the
 * columns in front of them. Each quad's result is one word copied to its four vertices, and the
 * output array is only allocated on the first hit.
 */
using System.Numerics;

namespace VsRtx.Capture;

/// <summary>Per-vertex puddle data for terrain quads: side walls and upward-facing tops get packed per-corner potential, soak and drainage bits; other quads get none.</summary>
public static class PuddleBake
{
    /// <summary>Half-width, in blocks, of the neighbourhood a top corner's potential averages over.</summary>
    private const int Reach = 3;

    /// <summary>Clamp, in blocks, on each sampled height difference.</summary>
    private const int HeightClamp = 2;

    /// <summary>Bits per packed corner.</summary>
    public const int CornerBits = 5;

    /// <summary>Low bits of a corner holding its potential; the soak sits above them.</summary>
    public const int PotentialBits = 3;

    /// <summary>Potential is quantized to 0..<see cref="PotentialSteps"/>.</summary>
    public const int PotentialSteps = 6;

    /// <summary>Highest soak value.</summary>
    public const int SoakMax = 3;

    /// <summary>Bit position of the quad's drainage value.</summary>
    public const int DrainageShift = 20;

    /// <summary>Highest drainage value stored.</summary>
    private const uint DrainageMax = 7;

    /// <summary>Quarter weight: averages a quad's four corners and scales side-wall potential.</summary>
    private const float SideWet = 0.25f;

    /// <summary>Per-vertex puddle words, <paramref name="xyz"/> and <paramref name="flags"/> the mesh's arrays and <paramref name="vertices"/> their used length; null when no quad qualifies.</summary>
    public static uint[] Of(ReadOnlySpan<float> xyz, ReadOnlySpan<int> flags, int vertices, int originX, int originY, int originZ,
        Func<int, int, int, int> rainHeightAt) => Of(xyz, flags, vertices, originX, originY, originZ, rainHeightAt, null);

    /// <summary>With <paramref name="solidAt"/>: solid blocks limit which columns count.</summary>
    public static uint[] Of(ReadOnlySpan<float> xyz, ReadOnlySpan<int> flags, int vertices, int originX, int originY, int originZ,
        Func<int, int, int, int> rainHeightAt, Func<int, int, int, bool> solidAt) => Of(xyz, flags, vertices, originX, originY, originZ, rainHeightAt, solidAt, null);

    /// <summary>With <paramref name="drainageAt"/>: each quad also stores its drainage and, for tops, the per-corner soak of the surrounding floor; a drainage of 15 skips the quad.</summary>
    public static uint[] Of(ReadOnlySpan<float> xyz, ReadOnlySpan<int> flags, int vertices, int originX, int originY, int originZ,
        Func<int, int, int, int> rainHeightAt, Func<int, int, int, bool> solidAt, Func<int, int, int, int> drainageAt)
    {
        // Null comes back when the height lookup is missing, when there is less than one quad, or
        // when the arrays are shorter than the used length, which needs three floats per vertex in
        // xyz.
        if (rainHeightAt is null || vertices < 4 || xyz.Length < vertices * 3 || flags.Length < vertices) return null;

        // The heightmap window starts 4 blocks before the origin on both axes.
        int baseX = originX - 4, baseZ = originZ - 4;
        int[] window = null;
        uint[] words = null;
        // A trailing group of fewer than four vertices is ignored.
        for (int first = 0; first + 3 < vertices; first += 4)
        {
            var normal = VertexFlags.Normal(flags[first]);
            // walled and walledZ record which horizontal axis a wall faces and its sign; a normal
            // not within 0.9 of an axis leaves both at zero.
            int walled = normal.X > 0.9f ? 1 : normal.X < -0.9f ? -1 : 0;
            int walledZ = normal.Z > 0.9f ? 1 : normal.Z < -0.9f ? -1 : 0;
            bool top = normal.Y > 0.9f;
            bool side = walled != 0 || walledZ != 0;
            var centre = Vector3.Zero;
            // Each vertex can clear top or side, and the loop stops early once both are false. The
            // summed positions become the centroid after the quarter scale, e.g. corner x values
            // 0, 1, 1 and 0 give 0.5.
            for (int n = 0; n < 4 && (top || side); n++)
            {
                var vertexNormal = VertexFlags.Normal(flags[first + n]);
                top &= vertexNormal.Y > 0.9f;
                side &= MathF.Abs(vertexNormal.X * walled + vertexNormal.Z * walledZ) > 0.9f;
                centre += new Vector3(xyz[(first + n) * 3], xyz[(first + n) * 3 + 1], xyz[(first + n) * 3 + 2]);
            }
            if (!top && !side) continue;
            centre *= SideWet;

            if (window is null)
            {
                // The window is read once per call and shared by every later quad; each column is
                // sampled at originY.
                window = new int[WindowSize * WindowSize];
                for (int z = 0; z < WindowSize; z++)
                    for (int x = 0; x < WindowSize; x++)
                        window[z * WindowSize + x] = rainHeightAt(baseX + x, originY, baseZ + z);
            }
            // A top's centroid lies on a block boundary, so 0.01 is taken off to land in the block
            // under the surface; a top at local y 3.0 gives floor(2.99) = 2.
            int blockY = originY + (int)MathF.Floor(centre.Y - (top ? 0.01f : 0f));

            if (side)
            {
                // Stepping half a block against the normal moves from the face into the wall
                // block, in window coordinates, and adding walled or walledZ below picks the
                // column in front. For example, a +X face at local x 5.0 gives floor(4.5) = 4 for
                // the wall and 5 for the front.
                int blockX = originX + (int)MathF.Floor(centre.X - 0.5f * walled) - baseX;
                int blockZ = originZ + (int)MathF.Floor(centre.Z - 0.5f * walledZ) - baseZ;
                // The step direction runs along the wall: along Z for an X-facing wall and along X
                // for a Z-facing one.
                uint grade = SideCorners(window, WindowSize, blockX + walled, blockZ + walledZ, walledZ != 0 ? 1 : 0, walled != 0 ? 1 : 0, blockY, baseX, baseZ, solidAt);
                if (grade == 0) continue;
                int quadDrainage = drainageAt is null ? 0 : drainageAt(blockX + baseX, blockY, blockZ + baseZ);
                // A drainage of 15 drops the quad; any other value is clamped to 0..7 and stored
                // in the three bits at DrainageShift, above the twenty corner bits.
                if (quadDrainage == 15) continue;
                grade |= (uint)(Math.Clamp(quadDrainage, 0, (int)DrainageMax) << DrainageShift);
                words ??= new uint[vertices];
                for (int n = 0; n < 4; n++) words[first + n] = grade;
                continue;
            }

            // The footprint comes from the minimum and maximum vertex x and z, rounded to whole
            // cells. The four packed corners therefore run (x0,z0), (x1,z0), (x1,z1), (x0,z1).
            float x0 = float.MaxValue, x1 = float.MinValue, z0 = float.MaxValue, z1 = float.MinValue;
            for (int n = 0; n < 4; n++)
            {
                int v = first + n;
                x0 = MathF.Min(x0, xyz[v * 3]); x1 = MathF.Max(x1, xyz[v * 3]);
                z0 = MathF.Min(z0, xyz[v * 3 + 2]); z1 = MathF.Max(z1, xyz[v * 3 + 2]);
            }
            int cellX0 = originX + (int)MathF.Round(x0) - baseX, cellX1 = originX + (int)MathF.Round(x1) - baseX;
            int cellZ0 = originZ + (int)MathF.Round(z0) - baseZ, cellZ1 = originZ + (int)MathF.Round(z1) - baseZ;
            uint potential = Corners(window, WindowSize, cellX0, cellZ0, cellX1, cellZ1, blockY, baseX, baseZ, solidAt, false);
            // Caches the drainage lookup so that the leaf path and the final step call drainageAt
            // at most once for this quad.
            int? localDrainage = null;
            if (potential == 0)
            {
                // Nothing from the heightmap: the leaf pass applies, but only where the drainage is 7.
                uint leaf = Corners(window, WindowSize, cellX0, cellZ0, cellX1, cellZ1, blockY, baseX, baseZ, solidAt, true);
                if (leaf != 0)
                {
                    localDrainage ??= drainageAt is null ? 0 : drainageAt(originX + (int)MathF.Floor(centre.X), blockY, originZ + (int)MathF.Floor(centre.Z));
                    if (localDrainage == 7) potential = leaf;
                }
            }
            if (potential == 0) continue;
            int topDrainage = localDrainage ?? (drainageAt is null ? 0 : drainageAt(originX + (int)MathF.Floor(centre.X), blockY, originZ + (int)MathF.Floor(centre.Z)));
            if (topDrainage == 15) continue;
            // The quad's own soak is the fallback for any corner where Soak finds no qualifying
            // floor.
            int ownSoak = SoakOf(topDrainage);
            // Each corner's two-bit soak sits above its three potential bits inside its five-bit
            // slot; for example, corner 2's soak starts at bit 2*5+3 = 13.
            potential |= Soak(cellX0, cellZ0, blockY, ownSoak, baseX, baseZ, solidAt, drainageAt) << PotentialBits
                       | Soak(cellX1, cellZ0, blockY, ownSoak, baseX, baseZ, solidAt, drainageAt) << (CornerBits + PotentialBits)
                       | Soak(cellX1, cellZ1, blockY, ownSoak, baseX, baseZ, solidAt, drainageAt) << (2 * CornerBits + PotentialBits)
                       | Soak(cellX0, cellZ1, blockY, ownSoak, baseX, baseZ, solidAt, drainageAt) << (3 * CornerBits + PotentialBits);
            potential |= (uint)(Math.Clamp(topDrainage, 0, (int)DrainageMax) << DrainageShift);
            words ??= new uint[vertices];
            for (int n = 0; n < 4; n++) words[first + n] = potential;
        }
        return words;
    }

    /// <summary>Soak a drainage value stands for: 2 for 3 and 6, 3 for 4 and 5, otherwise 0.</summary>
    public static int SoakOf(int drainage) => drainage switch { 3 or 6 => 2, 4 or 5 => 3, _ => 0 };

    /// <summary>Rounded mean <see cref="SoakOf"/> over the 2x2 solid, uncovered floor blocks at a corner; <paramref name="own"/> when no lookups are given or none count.</summary>
    private static uint Soak(int x, int z, int y, int own, int baseX, int baseZ,
        Func<int, int, int, bool> solidAt, Func<int, int, int, int> drainageAt)
    {
        // Without both lookups, every corner takes the quad's own soak.
        if (drainageAt is null || solidAt is null) return (uint)own;
        int sum = 0, counted = 0;
        for (int dz = -1; dz <= 0; dz++)
            for (int dx = -1; dx <= 0; dx++)
            {
                int cellX = baseX + x + dx, cellZ = baseZ + z + dz;
                // Only floor cells count: solid at y, not covered by a solid block at y+1, and
                // among the 2x2 cells that meet at corner (x, z).
                if (!solidAt(cellX, y, cellZ) || solidAt(cellX, y + 1, cellZ)) continue;
                int drn = drainageAt(cellX, y, cellZ);
                if (drn == 15) continue;
                sum += SoakOf(drn);
                counted++;
            }
        // For example, soaks 2, 3 and 3 average 2.67, which rounds to 3; with no counted cells the
        // corner keeps own.
        return counted == 0 ? (uint)own : (uint)Math.Clamp((int)MathF.Floor(sum / (float)counted + 0.5f), 0, SoakMax);
    }

    /// <summary><see cref="PotentialSteps"/>' rounding: floor(p * 6 + 0.5).</summary>
    private static uint Potential(float potential) => (uint)Math.Clamp((int)MathF.Floor(potential * PotentialSteps + 0.5f), 0, PotentialSteps);

    /// <summary>Side of the square heightmap window; columns outside it are missing.</summary>
    const int WindowSize = 40;

    /// <summary>
    /// Carries the window, the solid lookup, the front column, the step direction and the front
    /// reading between SideCorners, Wall and Step.
    /// </summary>
    private record struct SideState(int[] heights, int size, int y, Func<int, int, int, bool> solidAt, int baseX, int baseZ, int fx, int sx, int fz, int sz, float front);

    /// <summary>Side wall corners: nothing unless the front column counts; each end averages the front with the column one step along the wall, when that one counts.</summary>
    private static uint SideCorners(int[] heights, int size, int fx, int fz, int sx, int sz, int y, int baseX, int baseZ, Func<int, int, int, bool> solidAt)
    {
        var s = new SideState(heights, size, y, solidAt, baseX, baseZ, fx, sx, fz, sz, 0);
        // The front reading is stored in the state because Step averages every end against it.
        s.front = Wall(fx, fz, out bool counts, ref s);
        if (!counts) return 0;
        // Each end is quartered before quantising, so a side corner reaches at most
        // floor(0.25*6+0.5) = 2.
        uint u0 = Potential(Step(-1, ref s) * SideWet), u1 = Potential(Step(1, ref s) * SideWet);
        // Which slots take the -1 end depends on the step axis: along Z, corners 0 and 1 take it;
        // along X, corners 0 and 3 do.
        return sx == 0 ? u0 | u0 << CornerBits | u1 << (2 * CornerBits) | u1 << (3 * CornerBits)
                       : u0 | u1 << CornerBits | u1 << (2 * CornerBits) | u0 << (3 * CornerBits);
    }

    /// <summary>Top quad: one <see cref="Corner"/> per footprint corner, packed <see cref="CornerBits"/> apart.</summary>
    private static uint Corners(int[] heights, int size, int x0, int z0, int x1, int z1, int y, int baseX, int baseZ, Func<int, int, int, bool> solidAt, bool leaf)
    {
        return Corner(heights, size, x0, z0, y, baseX, baseZ, solidAt, leaf)
               | Corner(heights, size, x1, z0, y, baseX, baseZ, solidAt, leaf) << CornerBits
               | Corner(heights, size, x1, z1, y, baseX, baseZ, solidAt, leaf) << (2 * CornerBits)
               | Corner(heights, size, x0, z1, y, baseX, baseZ, solidAt, leaf) << (3 * CornerBits);
    }

    /// <summary>
    /// A leaf corner uses a fixed 0.5 in place of the height-based potential; either value is
    /// scaled by exposure and quantised, so 0.5 at full exposure gives floor(3.5) = 3.
    /// </summary>
    private static uint Corner(int[] heights, int size, int x, int z, int y, int baseX, int baseZ, Func<int, int, int, bool> solidAt, bool leaf)
        => Potential((leaf ? 0.5f : Potential(heights, size, x, z, y)) * Exposure(heights, size, x, z, y, baseX, baseZ, solidAt));

    private static float Potential(int[] heights, int size, int x, int z, int y)
    {
        float drop = 0;
        int n = 0;
        // Samples the 6x6 block of columns from -Reach to Reach-1 around the corner, skipping
        // those outside the window.
        for (int dz = -Reach; dz < Reach; dz++)
            for (int dx = -Reach; dx < Reach; dx++)
            {
                int h = Height(heights, size, x + dx, z + dz);
                if (h == int.MinValue) continue;
                // Each column's height above y is clamped to plus or minus 2, so the mean p lies
                // in -2..2 and 0.5+0.3p lies in -0.1..1.1 before the clamp; a mean rise of 1 gives
                // 0.8.
                drop += Math.Clamp(h - y, -HeightClamp, HeightClamp);
                n++;
            }
        float p = n > 0 ? drop / n : 0;
        return Math.Clamp(0.5f + 0.3f * p, 0.05f, 1f);
    }

    private static float Exposure(int[] heights, int size, int x, int z, int y, int baseX, int baseZ, Func<int, int, int, bool> solidAt)
    {
        int open = 0, under = 0;
        for (int dz = -1; dz <= 0; dz++)
            for (int dx = -1; dx <= 0; dx++)
            {
                int h = Height(heights, size, x + dx, z + dz);
                if (h == int.MinValue) continue;
                // Of the four columns meeting at the corner, those at or below y are open. Higher
                // ones count as under only when not solid just above y, and always do when solidAt
                // is null. Solid ones count for neither, so 2 open and 1 under give 2/3.
                if (h <= y) open++;
                else if (!(solidAt?.Invoke(baseX + x + dx, y + 1, baseZ + z + dz) ?? false)) under++;
            }
        return open + under > 0 ? (float)open / (open + under) : 0;
    }

    /// <summary>
    /// int.MinValue marks a column outside the window, and every caller skips it.
    /// </summary>
    private static int Height(int[] heights, int size, int x, int z) => x < 0 || z < 0 || x >= size || z >= size ? int.MinValue : heights[z * size + x];

    /// <summary>A column counts when it is in the window and either lies below y or is not solid at y; it reads 1 only when it lies below y.</summary>
    private static float Wall(int x, int z, out bool counts, ref SideState s)
    {
        int h = Height(s.heights, s.size, x, z);
        counts = h != int.MinValue && (h < s.y || !(s.solidAt?.Invoke(s.baseX + x, s.y, s.baseZ + z) ?? false));
        // A column at or above y that counts only because it is not solid reads 0.
        return !counts || h >= s.y ? 0 : 1;
    }

    private static float Step(int step, ref SideState s)
    {
        float read = Wall(s.fx + step * s.sx, s.fz + step * s.sz, out bool counts, ref s);
        // When the neighbour does not count, the end keeps the front value alone; a front of 1 and
        // a counted neighbour reading 0 give 0.5.
        return counts ? 0.5f * (s.front + read) : s.front;
    }
}
