/*
 * Turns one far region's grid of column heights into render meshes in two ways. Build makes a
 * smooth height-field: each drawn grid cell becomes two triangles over vertices shared per grid
 * point, a skirt hangs down along each edge that borders an undrawn cell, crowns are added in tile
 * mode, and cells reaching below sea level get a flat water mesh. BuildVoxels rounds heights
 * sampled at column centres to whole blocks and emits a flat top quad per column, plus walls down
 * to lower neighbours, layered as soil and rock for soil-topped ground. All geometry goes through
 * Builder, whose working lists are rented from the Scratch pool and handed back in Finish, so
 * every builder must be finished once, after its last triangle. Water is built last through Sea
 * with its own pooled lists.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Numerics;

namespace VsRtx.Scene;

public static class FarTerrainMesh
{
    /// <summary>
    /// The depth below a grid point's height that skirts hang. In Build, zero or less skips skirts
    /// entirely; BuildVoxels uses it only for the bottom of walls beside covered columns.
    /// </summary>
    public const int DefaultSkirtDepth = 64;

    /// <summary>
    /// Slope magnitude at every grid point, stored at iz * side + ix. The loops visit gridSize + 1
    /// points per row and column. For example, gradients of 0.3 along X and 0.4 along Z give 0.5.
    /// </summary>
    public static float[] Gradients(FarRegionColumns columns, int regionSize)
    {
        ArgumentNullException.ThrowIfNull(columns);
        var size = columns.GridSize;
        var side = FarTerrainGrid.PointsPerSide(size);
        var spacing = FarTerrainGrid.Step(regionSize, size);
        var result = new float[side * side];
        for (var iz = 0; iz <= size; iz++)
        {
            for (var ix = 0; ix <= size; ix++)
            {
                var (gradX, gradZ) = Slope(columns, spacing, ix, iz);
                result[iz * side + ix] = MathF.Sqrt(gradX * gradX + gradZ * gradZ);
            }
        }
        return result;
    }

    // Central differences where both neighbours exist, one-sided at the edges.
    private static (float X, float Z) Slope(FarRegionColumns columns, int step, int ix, int iz)
    {
        // A missing neighbour falls back to the point itself, so the run shrinks from 2 * step to
        // step at an edge. For example, at ix = 0 west is 0 and east is 1, giving one-sided
        // differences.
        var west = columns.Has(ix - 1, iz) ? ix - 1 : ix;
        var east = columns.Has(ix + 1, iz) ? ix + 1 : ix;
        var north = columns.Has(ix, iz - 1) ? iz - 1 : iz;
        var south = columns.Has(ix, iz + 1) ? iz + 1 : iz;
        float runX = (east - west) * step;
        float runZ = (south - north) * step;
        // The run is zero only when neither neighbour exists, and then the slope is taken as flat
        // instead of dividing by zero.
        var gradX = runX <= 0f
            ? 0f
            : (columns.Heights[columns.At(east, iz)] - columns.Heights[columns.At(west, iz)]) / runX;
        var gradZ = runZ <= 0f
            ? 0f
            : (columns.Heights[columns.At(ix, south)] - columns.Heights[columns.At(ix, north)]) / runZ;
        return (gradX, gradZ);
    }

    /// <summary>
    /// Per-point normals packed into one int each, in the same iz * side + ix layout that
    /// Builder.Surface indexes.
    /// </summary>
    public static int[] PackedNormals(FarRegionColumns columns, int regionSize)
    {
        ArgumentNullException.ThrowIfNull(columns);
        var side = FarTerrainGrid.PointsPerSide(columns.GridSize);
        var step = FarTerrainGrid.Step(regionSize, columns.GridSize);
        var normals = new int[side * side];
        for (var iz = 0; iz <= columns.GridSize; iz++)
        {
            for (var ix = 0; ix <= columns.GridSize; ix++)
            {
                var (gradX, gradZ) = Slope(columns, step, ix, iz);
                // (-dh/dx, 1, -dh/dz) is perpendicular to the surface y = h(x, z). A flat point
                // gives straight up, and ground rising toward +X tilts the normal toward -X.
                normals[iz * side + ix] = OctahedralNormal.Pack(-gradX, 1f, -gradZ);
            }
        }
        return normals;
    }

    public static IReadOnlyList<FarRegionMesh> Build(
        FarRegionColumns columns,
        int regionSize,
        IReadOnlyList<FarSurface> palette,
        ReadOnlySpan<byte> cellSurface,
        ReadOnlySpan<bool> cellCovered,
        ReadOnlySpan<int> tintPerPoint = default,
        FarWater? water = null,
        int skirtDepth = DefaultSkirtDepth,
        FarTile? tile = null,
        IReadOnlyList<FarCrown>? crowns = null)
    {
        ArgumentNullException.ThrowIfNull(columns);
        ArgumentNullException.ThrowIfNull(palette);
        // The palette check matters even without cellSurface, because every cell then falls back
        // to builder 0, which must exist.
        if (palette.Count == 0)
        {
            throw new ArgumentException("The far field needs at least one surface to be made of.", nameof(palette));
        }
        var gridSize = columns.GridSize;
        var cellCount = gridSize * gridSize;
        // Every byte is checked before any geometry is built, so the builders[...] lookup below
        // cannot run past the array.
        if (!cellSurface.IsEmpty)
        {
            if (cellSurface.Length != cellCount)
            {
                throw new ArgumentException("One surface index per cell, or none at all.", nameof(cellSurface));
            }
            foreach (byte surface in cellSurface)
            {
                if (surface >= palette.Count)
                {
                    throw new ArgumentException("A cell asks for a surface the palette does not have.", nameof(cellSurface));
                }
            }
        }
        if (!cellCovered.IsEmpty && cellCovered.Length != cellCount)
        {
            throw new ArgumentException("One covered flag per cell, or none at all.", nameof(cellCovered));
        }
        var step = FarTerrainGrid.Step(regionSize, gridSize);
        var side = FarTerrainGrid.PointsPerSide(gridSize);
        if (!tintPerPoint.IsEmpty && tintPerPoint.Length != side * side)
        {
            throw new ArgumentException("One tint per grid point, or none at all.", nameof(tintPerPoint));
        }
        // Copied to an array because a Builder keeps it in a field, and a span cannot be stored in
        // a class.
        var tints = tintPerPoint.IsEmpty ? null : tintPerPoint.ToArray();
        // Per-point normals from the height slopes; the renderer smooths each vertex across
        // the triangles that share it.
        var normals = PackedNormals(columns, regionSize);
        // With a tile, a single builder over the tile's atlas page; otherwise one builder per
        // palette surface.
        var builders = tile is { } page
            ? [new Builder(new FarSurface(page.AtlasPage, 0f, 0f), side, null, normals, page, gridSize)]
            : new Builder[palette.Count];
        // With a tile the array already holds its one builder, and this loop never runs. Tints are
        // used only on the palette path.
        for (var i = 0; tile is null && i < builders.Length; i++)
        {
            builders[i] = new Builder(palette[i], side, tints, normals, null, gridSize);
        }
        // Copied to an array because the local function below captures it, and a span parameter
        // cannot be captured.
        var covered = cellCovered.IsEmpty ? null : cellCovered.ToArray();

        // True for a cell of this grid that no other mesh covers; only those cells are drawn.
        bool Covered(int cx, int cz) => cx >= 0 && cz >= 0 && cx < gridSize && cz < gridSize && (covered is null || !covered[cz * gridSize + cx]);

        for (var cz = 0; cz < gridSize; cz++)
        {
            for (var cx = 0; cx < gridSize; cx++)
            {
                if (!Covered(cx, cz))
                {
                    continue;
                }
                // In tile mode, or when no per-cell surfaces are given, every cell goes to builder
                // 0.
                var builder = builders[tile is null && !cellSurface.IsEmpty ? cellSurface[cz * gridSize + cx] : 0];
                var a = builder.Surface(columns, cx, cz, step);
                var b = builder.Surface(columns, cx + 1, cz, step);
                var c = builder.Surface(columns, cx, cz + 1, step);
                var d = builder.Surface(columns, cx + 1, cz + 1, step);
                // Both triangles use the same winding, a-c-b and b-c-d, over the shared corner
                // vertices. This is the same order the water quads use.
                builder.Triangle(a, c, b);
                builder.Triangle(b, c, d);
                // The skirt checks below run only for drawn cells, and each checks the neighbour
                // across one edge. Grid-border edges always get a skirt, because Covered is false
                // outside the grid.
                if (skirtDepth <= 0)
                {
                    continue;
                }
                // A skirt hangs down along every edge whose neighbouring cell is not drawn here.
                if (!Covered(cx, cz - 1))
                {
                    // The four edges are walked in one rotation around the cell: north
                    // west-to-east, south east-to-west, west south-to-north, and east
                    // north-to-south. Skirt derives its facing from this direction.
                    builder.Skirt(columns, cx, cz, cx + 1, cz, step, skirtDepth);
                }
                if (!Covered(cx, cz + 1))
                {
                    builder.Skirt(columns, cx + 1, cz + 1, cx, cz + 1, step, skirtDepth);
                }
                if (!Covered(cx - 1, cz))
                {
                    builder.Skirt(columns, cx, cz + 1, cx, cz, step, skirtDepth);
                }
                if (!Covered(cx + 1, cz))
                {
                    builder.Skirt(columns, cx + 1, cz, cx + 1, cz + 1, step, skirtDepth);
                }
            }
        }
        // Crowns take their UVs from the tile's span, measured from the region's corner.
        if (tile is { } uvTile && crowns is not null)
        {
            foreach (var crown in crowns)
            {
                // Crowns are placed only with a tile. On the palette path, a crowns list is
                // ignored.
                builders[0].Crown(crown,
                    uvTile.U0 + crown.X / regionSize * uvTile.USpan,
                    uvTile.V0 + crown.Z / regionSize * uvTile.VSpan);
            }
        }
        var meshes = new List<FarRegionMesh>();
        // Finish hands each builder's scratch back to the pool. A builder that got no triangles,
        // such as an unused palette surface, yields null and is dropped.
        foreach (var builder in builders)
        {
            if (builder.Finish() is { } mesh)
            {
                meshes.Add(mesh);
            }
        }
        // Water comes after the land meshes and is tested against the same Covered cells, so it
        // appears only where land was drawn.
        if (water is { } sea
            && Sea(columns, side, step, gridSize, sea, Covered) is { } puddle)
        {
            meshes.Add(puddle);
        }
        return meshes;
    }

    // A far region as a field of columns: every column is a flat top at its own whole-block
    // height, with side walls drawn wherever it stands above its neighbour.
    public static IReadOnlyList<FarRegionMesh> BuildVoxels(
        FarRegionColumns columns,
        int regionSize,
        int voxelBlocks,
        ReadOnlySpan<bool> cellCovered,
        FarTile tile,
        FarWalls walls,
        FarWater? water = null,
        IReadOnlyList<FarCrown>? crowns = null,
        int skirtDepth = DefaultSkirtDepth)
    {
        ArgumentNullException.ThrowIfNull(columns);
        ArgumentNullException.ThrowIfNull(walls);
        var gridSize = columns.GridSize;
        var step = FarTerrainGrid.Step(regionSize, gridSize);
        // For example, with a step of 8, a voxelBlocks of 32 passes when regionSize is a multiple
        // of 32. A voxelBlocks of 12 fails because 12 % 8 is 4, and 4 fails because it is below
        // the step.
        if (voxelBlocks < step || voxelBlocks % step != 0 || regionSize % voxelBlocks != 0)
        {
            throw new ArgumentException("A column is a whole number of grid cells, and the region a whole number of columns.", nameof(voxelBlocks));
        }
        var cellCount = gridSize * gridSize;
        if (!cellCovered.IsEmpty && cellCovered.Length != cellCount)
        {
            throw new ArgumentException("One covered flag per cell, or none at all.", nameof(cellCovered));
        }
        var columnsPerSide = regionSize / voxelBlocks;
        // The number of grid cells along one column edge. For example, 32 / 8 gives a column of 4
        // by 4 cells.
        var cellsPerColumn = voxelBlocks / step;
        var covered = cellCovered.IsEmpty ? null : cellCovered.ToArray();

        // Grid cells fold up into columns: a column is covered when any cell of it is, so the
        // piece of terrain it covers is dropped whole rather than in fragments.
        bool ColumnCovered(int col, int row)
        {
            if (covered is null)
            {
                return false;
            }
            for (var dz = 0; dz < cellsPerColumn; dz++)
            {
                for (var dx = 0; dx < cellsPerColumn; dx++)
                {
                    // Cell (col * cellsPerColumn + dx, row * cellsPerColumn + dz) in the
                    // gridSize-wide covered array.
                    if (covered[(row * cellsPerColumn + dz) * gridSize + col * cellsPerColumn + dx])
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        // The heights the walls are measured between: every column's, plus one ring of
        // neighbours each way beyond the region.
        var heights = new int[(columnsPerSide + 2) * (columnsPerSide + 2)];
        int heightsStride = columnsPerSide + 2;
        for (var row = -1; row <= columnsPerSide; row++)
        {
            for (var col = -1; col <= columnsPerSide; col++)
            {
                // Each height is sampled at the column's centre, (col + 0.5) * voxelBlocks. For
                // col = -1 this is half a column outside the region.
                var height = FarTerrainTexture.HeightAt(
                    columns, step, (col + 0.5f) * voxelBlocks, (row + 0.5f) * voxelBlocks);
                // MathF.Round rounds halves to even, so 2.5 becomes 2 and 3.5 becomes 4.
                heights[(row + 1) * heightsStride + col + 1] = (int)MathF.Round(height);
            }
        }

        var uvMap = new TileUv(tile, regionSize);
        (float U, float V) UvAt(float x, float z) => uvMap.At(x, z);
        var columnHeight = (int col, int row) => heights[(row + 1) * heightsStride + col + 1];
        // An empty normal array and no tints are passed because this builder only makes Free
        // vertices, through TopQuad, Wall and Crown, which never read either.
        var builder = new Builder(new FarSurface(tile.AtlasPage, 0f, 0f), FarTerrainGrid.PointsPerSide(gridSize),
            null, [], tile, gridSize);
        for (var row = 0; row < columnsPerSide; row++)
        {
            for (var col = 0; col < columnsPerSide; col++)
            {
                if (ColumnCovered(col, row))
                {
                    continue;
                }
                var y = columnHeight(col, row);
                var x0 = col * voxelBlocks;
                var z0 = row * voxelBlocks;
                var x1 = x0 + voxelBlocks;
                var z1 = z0 + voxelBlocks;
                // The top is drawn even when every neighbour is higher. Walls are the only part
                // that depends on neighbours.
                builder.TopQuad(x0, z0, x1, z1, y, uvMap);
                // A column whose ground is a soil-topped kind gets a soil band under its top
                // and rock below that.
                var ground = columns.Ground[columns.At(Math.Min(col * cellsPerColumn + cellsPerColumn / 2, gridSize), Math.Min(row * cellsPerColumn + cellsPerColumn / 2, gridSize))];
                // A ground value past the end of SoilTopped counts as not soil-topped rather than
                // throwing.
                var soilTopped = ground < walls.SoilTopped.Count && walls.SoilTopped[ground];
                for (var side = 0; side < 4; side++)
                {
                    var (dx, dz) = FarWalls.Sides[side];
                    var ax = col + dx;
                    var az = row + dz;
                    var across = ax >= 0 && az >= 0 && ax < columnsPerSide && az < columnsPerSide;
                    // Safe even when the neighbour is outside the region, because the ring holds
                    // one extra column on every side.
                    var neighbourY = columnHeight(ax, az);
                    int bottom;
                    // Beside a covered column, the wall drops skirtDepth below this top, like a
                    // skirt, whatever the neighbour's height.
                    if (across && ColumnCovered(ax, az))
                    {
                        bottom = y - skirtDepth;
                    }
                    else if (!across)
                    {
                        // Past the region's edge: down to a little under the lower of the two.
                        bottom = Math.Min(neighbourY, y) - 4;
                    }
                    // A neighbour at least as high needs no wall on this side.
                    else if (neighbourY >= y)
                    {
                        continue;
                    }
                    else
                    {
                        // A lower neighbour inside the region is met exactly, so the wall fills
                        // the step between the two tops.
                        bottom = neighbourY;
                    }
                    // The edge of the top quad that faces this side.
                    var (ax0, az0, ax1, az1) = dx switch
                    {
                        1 when dz == 0 => (x1, z1, x1, z0),
                        -1 when dz == 0 => (x0, z0, x0, z1),
                        0 when dz == 1 => (x0, z1, x1, z1),
                        _ => (x1, z0, x0, z0),
                    };
                    if (!soilTopped)
                    {
                        // Both ends take the tile UV at the top corners, so the whole wall repeats
                        // the top's colour along that edge.
                        builder.Wall(ax0, az0, ax1, az1, y, bottom, dx, dz, UvAt(ax0, az0), UvAt(ax1, az1));
                        continue;
                    }
                    // The tile-coloured band is one block, the soil reaches 4 below the top, and
                    // rock fills the rest. For example, y = 70 and bottom = 60 give tile 70–69,
                    // soil 69–66 and rock 66–60, while bottom = 68 gives tile 70–69, soil 69–68
                    // and no rock.
                    var soilTop = Math.Max(bottom, y - 1);
                    builder.Wall(ax0, az0, ax1, az1, y, soilTop, dx, dz, UvAt(ax0, az0), UvAt(ax1, az1));
                    var soilBottom = Math.Max(bottom, y - 4);
                    if (soilBottom < soilTop)
                    {
                        // Both ends of the band get the same UV from walls.Soil for this side, so
                        // the band has one flat colour.
                        builder.Wall(ax0, az0, ax1, az1, soilTop, soilBottom, dx, dz, walls.Soil[side], walls.Soil[side]);
                    }
                    if (bottom < soilBottom)
                    {
                        builder.Wall(ax0, az0, ax1, az1, soilBottom, bottom, dx, dz, walls.Rock[side], walls.Rock[side]);
                    }
                }
            }
        }
        // Crowns stand on the top of the column under them.
        foreach (var crown in crowns ?? [])
        {
            // The column index truncates the crown's position and is clamped, so a crown on or
            // past the far edge stands on the last column.
            var col = Math.Clamp((int)(crown.X / voxelBlocks), 0, columnsPerSide - 1);
            var row = Math.Clamp((int)(crown.Z / voxelBlocks), 0, columnsPerSide - 1);
            var (u, v) = UvAt(crown.X, crown.Z);
            // The crown keeps its own X, Z, height and radius. Only its Ground is replaced by the
            // rounded column top, so it sits on the block surface.
            builder.Crown(crown with { Ground = columnHeight(col, row) }, u, v);
        }
        var meshes = new List<FarRegionMesh>();
        if (builder.Finish() is { } mesh)
        {
            meshes.Add(mesh);
        }
        // The lambda matches the Covered test in Build. The water quads follow the smooth grid
        // heights, not the rounded column heights.
        if (water is { } sea
            && Sea(columns, side: FarTerrainGrid.PointsPerSide(gridSize), step, gridSize, sea,
                (cx, cz) => cx >= 0 && cz >= 0 && cx < gridSize && cz < gridSize
                    && (covered is null || !covered[cz * gridSize + cx])) is { } puddle)
        {
            meshes.Add(puddle);
        }
        return meshes;
    }

    // The water of a region: every drawn grid cell with a corner below sea level gets a flat
    // quad at the water's surface height. The working lists are borrowed from the pool.
    private static FarRegionMesh? Sea(FarRegionColumns columns, int side, int step, int gridSize,
        FarWater water, Func<int, int, bool> emitted)
    {
        // Rent fills the first side * side entries of Shared with -1, so no grid point has a water
        // vertex yet. The finally block returns the lists even if building throws.
        var scratch = Scratch.Rent(side * side);
        try
        {
            return Sea(columns, side, step, gridSize, water, emitted, scratch.Xyz, scratch.Indices, scratch.Shared);
        }
        finally
        {
            scratch.Return();
        }
    }

    private static FarRegionMesh? Sea(FarRegionColumns columns, int side, int step, int gridSize,
        FarWater water, Func<int, int, bool> emitted, List<float> xyz, List<int> indices, int[] shared)
    {
        // The first request for a grid point appends its vertex and records the index. Later
        // requests reuse it, so neighbouring water cells share corners.
        int Sample(int ix, int iz)
        {
            var slot = iz * side + ix;
            if (shared[slot] >= 0)
            {
                return shared[slot];
            }
            shared[slot] = xyz.Count / 3;
            xyz.Add(ix * step);
            xyz.Add(water.SurfaceY);
            xyz.Add(iz * step);
            return shared[slot];
        }
        for (var cz = 0; cz < gridSize; cz++)
        {
            for (var cx = 0; cx < gridSize; cx++)
            {
                if (!emitted(cx, cz))
                {
                    continue;
                }
                // Only the cells the water reaches.
                if (columns.Heights[columns.At(cx, cz)] < water.SeaLevel
                    || columns.Heights[columns.At(cx + 1, cz)] < water.SeaLevel
                    || columns.Heights[columns.At(cx, cz + 1)] < water.SeaLevel
                    || columns.Heights[columns.At(cx + 1, cz + 1)] < water.SeaLevel)
                {
                    var a = Sample(cx, cz);
                    var b = Sample(cx + 1, cz);
                    var c = Sample(cx, cz + 1);
                    var d = Sample(cx + 1, cz + 1);
                    // The same a-c-b, b-c-d winding as the land cells in Build.
                    indices.Add(a); indices.Add(c); indices.Add(b);
                    indices.Add(b); indices.Add(c); indices.Add(d);
                }
            }
        }
        // Null when no drawn cell reaches the water, so the callers add nothing.
        if (indices.Count == 0)
        {
            return null;
        }
        var vertexCount = xyz.Count / 3;
        // Every water vertex gets the one surface UV and flags.
        var uv = FarMeshPool.Rent<float>(vertexCount * 2);
        var flags = FarMeshPool.Rent<int>(vertexCount);
        for (var i = 0; i < vertexCount; i++)
        {
            uv[i * 2] = water.Surface.U;
            uv[i * 2 + 1] = water.Surface.V;
            flags[i] = water.Surface.Flags;
        }
        // No tint and no normals: the custom ints are all zero.
        var custom = FarMeshPool.Rent<int>(vertexCount * 2);
        // Cleared explicitly so the custom ints are zero whatever the rented array held.
        Array.Clear(custom, 0, vertexCount * 2);
        // The pooled arrays may be longer than the mesh; the counts say how much of them it is.
        return new FarRegionMesh(water.Surface.AtlasPage)
        {
            RenderPass = water.Surface.RenderPass,
            SmoothNormals = false,
            VertexCount = vertexCount,
            Xyz = FarMeshPool.From<float>(xyz),
            Uv = uv,
            Flags = flags,
            CustomInts = custom,
            CustomIntCount = vertexCount * 2,
            Indices = FarMeshPool.From<int>(indices),
            IndexCount = indices.Count,
            Pooled = FarMeshPool.Enabled,
        };
    }

    /// <summary>
    /// Maps a region-local X, Z linearly onto the tile's span of the atlas page.
    /// </summary>
    private readonly struct TileUv
    {
        private readonly FarTile tile;
        private readonly float regionSize;

        public TileUv(FarTile tile, float regionSize)
        {
            this.tile = tile;
            this.regionSize = regionSize;
        }

        /// <summary>
        /// For example, x = regionSize / 2 gives U0 + USpan / 2, and x = regionSize gives U0 +
        /// USpan.
        /// </summary>
        public (float U, float V) At(float x, float z) => (
            tile.U0 + x / regionSize * tile.USpan,
            tile.V0 + z / regionSize * tile.VSpan);
    }

    /// <summary>
    /// A pooled set of working lists shared by Builder and Sea. Each instance is rented, filled by
    /// one owner, then handed back by Return.
    /// </summary>
    private sealed class Scratch
    {
        /// <summary>
        /// Caps how many idle sets stay pooled. Beyond that count, a returned set is left for the
        /// garbage collector.
        /// </summary>
        private const int MostKept = 32;

        /// <summary>
        /// A concurrent bag, so meshes built on different threads can rent and return sets at once.
        /// </summary>
        private static readonly ConcurrentBag<Scratch> Free = new();

        public readonly List<float> Xyz = new();
        public readonly List<float> Uvs = new();
        public readonly List<int> Indices = new();
        public readonly List<int> TintSource = new();
        public readonly List<int> Normals = new();
        /// <summary>
        /// Keyed by corner position and whole-block height, so TopQuad can find a corner already
        /// made.
        /// </summary>
        public readonly Dictionary<(float, int, float), int> Tops = new();
        /// <summary>
        /// Per grid point, the vertex index made for that point, or -1 for none yet. It grows as
        /// needed and never shrinks.
        /// </summary>
        public int[] Shared = Array.Empty<int>();

        public static Scratch Rent(int points)
        {
            var scratch = Free.TryTake(out var taken) ? taken : new Scratch();
            if (scratch.Shared.Length < points)
            {
                scratch.Shared = new int[points];
            }
            // Only the first points entries are reset. Entries beyond them keep old indices but
            // are never read for this grid size.
            Array.Fill(scratch.Shared, -1, 0, points);
            return scratch;
        }

        /// <summary>
        /// Clears every list but not Shared, which the next Rent refills. Using a set after Return
        /// would read lists another owner may already hold.
        /// </summary>
        public void Return()
        {
            Xyz.Clear();
            Uvs.Clear();
            Indices.Clear();
            TintSource.Clear();
            Normals.Clear();
            Tops.Clear();
            if (Free.Count < MostKept)
            {
                Free.Add(this);
            }
        }
    }

    /// <summary>
    /// Accumulates the vertices and triangles of one mesh in rented scratch lists. Finish turns
    /// them into a FarRegionMesh and returns the lists, so a builder is used once and dropped.
    /// </summary>
    private sealed class Builder
    {
        /// <summary>
        /// 1/√2, used both for the shoulder ring's height fraction between middle and top and for
        /// its radius fraction.
        /// </summary>
        private const float CrownShoulder = 0.7071f;

        private readonly FarSurface surface;
        private readonly int side;
        private readonly int[]? tintPerPoint;
        private readonly int[] normalPerPoint;
        private readonly FarTile? tile;
        private readonly int gridSize;
        private readonly Scratch scratch;
        /// <summary>
        /// Tint is written only when the surface has a nonzero TintTemplate and per-point tints
        /// were given.
        /// </summary>
        private readonly bool tinted;
        /// <summary>
        /// The number of vertices added so far, and so the index the next vertex receives.
        /// </summary>
        private int count;

        public Builder(FarSurface surface, int side, int[]? tintPerPoint, int[] normalPerPoint, FarTile? tile, int gridSize)
        {
            this.surface = surface;
            this.side = side;
            this.tintPerPoint = tintPerPoint;
            this.normalPerPoint = normalPerPoint;
            this.tile = tile;
            this.gridSize = gridSize;
            scratch = Scratch.Rent(side * side);
            tinted = surface.TintTemplate != 0 && tintPerPoint is not null;
        }

        /// <summary>
        /// These properties read through to the rented scratch, so they are only valid until
        /// Finish.
        /// </summary>
        private List<float> xyz => scratch.Xyz;
        private List<float> uvs => scratch.Uvs;
        private List<int> indices => scratch.Indices;
        private List<int> tintSource => scratch.TintSource;
        private List<int> normals => scratch.Normals;
        private int[] shared => scratch.Shared;
        private Dictionary<(float, int, float), int> tops => scratch.Tops;

        /// <summary>
        /// Each grid point gets one vertex per builder, shared by every cell of this builder that
        /// touches it. A point on the border of two palette surfaces gets a separate vertex in each
        /// builder.
        /// </summary>
        public int Surface(FarRegionColumns columns, int ix, int iz, int step)
        {
            var point = iz * side + ix;
            if (shared[point] >= 0)
            {
                return shared[point];
            }
            var vertex = Add(ix * step, columns.Heights[columns.At(ix, iz)], iz * step, point, normalPerPoint[point]);
            shared[point] = vertex;
            return vertex;
        }

        /// <summary>
        /// The skirt vertices come from Add, not Surface, so they never share the top vertices.
        /// This gives the skirt its own horizontal normal while the tile UV and tint still follow
        /// the grid points.
        /// </summary>
        public void Skirt(FarRegionColumns columns, int ax, int az, int bx, int bz, int step, int depth)
        {
            var pointA = az * side + ax;
            var pointB = bz * side + bx;
            float runX = (bx - ax) * step;
            // The horizontal normal comes from the edge direction: an edge running along +X gives
            // (0, 0, -run), and one running along +Z gives (run, 0, 0).
            var normal = OctahedralNormal.Pack((bz - az) * step, 0f, -runX);
            var heightA = columns.Heights[columns.At(ax, az)];
            var heightB = columns.Heights[columns.At(bx, bz)];
            var topA = Add(ax * step, heightA, az * step, pointA, normal);
            var topB = Add(bx * step, heightB, bz * step, pointB, normal);
            // Each bottom sits depth below its own top, so the skirt's lower edge follows the
            // slope of the top edge.
            var bottomA = Add(ax * step, heightA - depth, az * step, pointA, normal);
            var bottomB = Add(bx * step, heightB - depth, bz * step, pointB, normal);
            Triangle(topA, topB, bottomA);
            Triangle(topB, bottomB, bottomA);
        }

        // A tree crown as a closed hexagonal solid: an apex, a shoulder ring, a widest ring, a
        // narrower lower ring and a foot.
        public void Crown(FarCrown crown, float u, float v)
        {
            // For example, Ground 60 and Height 10 give a foot at 63.5, the widest ring at 66.5,
            // the shoulder near 68.97 and the apex at 70.
            var bottom = crown.Ground + crown.Height * 0.35f;
            var middle = crown.Ground + crown.Height * 0.65f;
            var top = crown.Ground + crown.Height;
            var shoulder = middle + (top - middle) * CrownShoulder;
            // The hexagon's rotation depends on the crown's X, so crowns at different X are turned
            // differently.
            var turn = crown.X * 0.37f;
            var apex = Free(crown.X, top, crown.Z, u, v, 0f, 1f, 0f);
            var foot = Free(crown.X, bottom, crown.Z, u, v, 0f, -1f, 0f);
            var upper = new int[6];
            var rim = new int[6];
            var lower = new int[6];
            for (var i = 0; i < 6; i++)
            {
                var angle = turn + i * MathF.PI / 3f;
                var cos = MathF.Cos(angle);
                var sin = MathF.Sin(angle);
                upper[i] = Free(crown.X + cos * crown.Radius * CrownShoulder, shoulder, crown.Z + sin * crown.Radius * CrownShoulder,
                    u, v, cos * 0.45f, 0.89f, sin * 0.45f);
                rim[i] = Free(crown.X + cos * crown.Radius, middle, crown.Z + sin * crown.Radius,
                    u, v, cos * 0.8f, 0.6f, sin * 0.8f);
                lower[i] = Free(crown.X + cos * crown.Radius * 0.8f, bottom, crown.Z + sin * crown.Radius * 0.8f,
                    u, v, cos * 0.8f, -0.6f, sin * 0.8f);
            }
            // Winding is judged from the point on the axis at the widest ring's height.
            var centre = new Vector3(crown.X, middle, crown.Z);
            // Each of the six sectors adds six triangles: apex cap, two between shoulder and rim,
            // two between rim and lower ring, and the foot cap, 36 triangles over 20 vertices in
            // all.
            for (var i = 0; i < 6; i++)
            {
                var next = (i + 1) % 6;
                Outward(apex, upper[i], upper[next], centre);
                Outward(upper[i], rim[i], upper[next], centre);
                Outward(upper[next], rim[i], rim[next], centre);
                Outward(rim[i], lower[i], rim[next], centre);
                Outward(rim[next], lower[i], lower[next], centre);
                Outward(foot, lower[next], lower[i], centre);
            }
        }

        // Top corners at the same position and height are shared between neighbouring quads.
        public void TopQuad(float x0, float z0, float x1, float z1, int y, TileUv uv)
        {
            // Corners are keyed on x, y and z, so a neighbouring column of the same height shares
            // the corner. One of a different height gets its own vertex, which keeps the step
            // sharp.
            int Corner(float x, float z)
            {
                if (!tops.TryGetValue((x, y, z), out var vertex))
                {
                    var (u, v) = uv.At(x, z);
                    vertex = Free(x, y, z, u, v, 0f, 1f, 0f);
                    tops[(x, y, z)] = vertex;
                }
                return vertex;
            }
            var a = Corner(x0, z0);
            var b = Corner(x1, z0);
            var c = Corner(x0, z1);
            var d = Corner(x1, z1);
            Triangle(a, c, b);
            Triangle(b, c, d);
        }

        /// <summary>
        /// Four unshared vertices with a horizontal normal (dx, 0, dz). Each end keeps one UV from
        /// top to bottom.
        /// </summary>
        public void Wall(float ax, float az, float bx, float bz, float top, float bottom, int dx, int dz,
            (float U, float V) uvA, (float U, float V) uvB)
        {
            var topA = Free(ax, top, az, uvA.U, uvA.V, dx, 0f, dz);
            var topB = Free(bx, top, bz, uvB.U, uvB.V, dx, 0f, dz);
            var bottomA = Free(ax, bottom, az, uvA.U, uvA.V, dx, 0f, dz);
            var bottomB = Free(bx, bottom, bz, uvB.U, uvB.V, dx, 0f, dz);
            var facing = new Vector3(dx, 0f, dz);
            Facing(topA, bottomA, topB, facing);
            Facing(topB, bottomA, bottomB, facing);
        }

        // Winds the triangle so that its face normal points along the given direction.
        private void Facing(int a, int b, int c, Vector3 facing)
        {
            var pa = Position(a);
            // A negative dot product means the cross product points away from the facing
            // direction, so two corners are swapped to flip the triangle.
            if (Vector3.Dot(Vector3.Cross(Position(b) - pa, Position(c) - pa), facing) < 0f)
            {
                Triangle(a, c, b);
                return;
            }
            Triangle(a, b, c);
        }

        // Winds the triangle so that its face normal points away from the centre.
        private void Outward(int a, int b, int c, Vector3 centre)
        {
            var pa = Position(a);
            var pb = Position(b);
            var pc = Position(c);
            // Compares the face normal with the direction from the centre to the triangle's
            // centroid. For example, an apex triangle's centroid is above the centre, so its
            // normal must point up.
            if (Vector3.Dot(Vector3.Cross(pb - pa, pc - pa), (pa + pb + pc) / 3f - centre) < 0f)
            {
                Triangle(a, c, b);
                return;
            }
            Triangle(a, b, c);
        }

        /// <summary>
        /// Reads a vertex back from the xyz list, so it only works for vertices this builder
        /// already added.
        /// </summary>
        private Vector3 Position(int vertex) =>
            new(xyz[vertex * 3], xyz[vertex * 3 + 1], xyz[vertex * 3 + 2]);

        // A vertex of its own, not tied to a grid point.
        private int Free(float x, float y, float z, float u, float v, float nx, float ny, float nz)
        {
            // Always stores its own UV, and never adds a tint source. It is called only from
            // builders made with no tints, where tinted is false.
            xyz.Add(x);
            xyz.Add(y);
            xyz.Add(z);
            normals.Add(OctahedralNormal.Pack(nx, ny, nz));
            uvs.Add(u);
            uvs.Add(v);
            return count++;
        }

        public void Triangle(int a, int b, int c)
        {
            indices.Add(a);
            indices.Add(b);
            indices.Add(c);
        }

        /// <summary>
        /// The scratch goes back to the pool even if Make throws.
        /// </summary>
        public FarRegionMesh? Finish()
        {
            try
            {
                return Make();
            }
            finally
            {
                scratch.Return();
            }
        }

        private FarRegionMesh? Make()
        {
            // Null when nothing was drawn, which Build uses to drop unused palette builders.
            if (indices.Count == 0)
            {
                return null;
            }
            var uv = FarMeshPool.Rent<float>(count * 2);
            var flags = FarMeshPool.Rent<int>(count);
            for (var i = 0; i < count; i++)
            {
                // Without a tile, every vertex takes the surface's fixed UV and the uvs list is
                // not read. With a tile, each vertex keeps its own stored UV.
                uv[i * 2] = tile is null ? surface.U : uvs[i * 2];
                uv[i * 2 + 1] = tile is null ? surface.V : uvs[i * 2 + 1];
                flags[i] = surface.Flags;
            }
            var custom = FarMeshPool.Rent<int>(count * 2);
            for (var i = 0; i < count; i++)
            {
                // The first int is the surface's TintTemplate OR'd with the tint of the vertex's
                // source grid point, or zero untinted. The second int is the packed normal.
                custom[i * 2] = tinted ? surface.TintTemplate | tintPerPoint![tintSource[i]] : 0;
                custom[i * 2 + 1] = normals[i];
            }
            return new FarRegionMesh(surface.AtlasPage)
            {
                RenderPass = surface.RenderPass,
                SmoothNormals = true,
                VertexCount = count,
                Xyz = FarMeshPool.From<float>(xyz),
                Uv = uv,
                Flags = flags,
                CustomInts = custom,
                CustomIntCount = count * 2,
                Indices = FarMeshPool.From<int>(indices),
                IndexCount = indices.Count,
                Pooled = FarMeshPool.Enabled,
            };
        }

        // A vertex at a grid point; with a tile its UV follows the point's place in the grid.
        private int Add(float x, float y, float z, int point, int normal)
        {
            // Adds the same position, normal, UV and tint entries as Free, but takes the normal as
            // given and ties the UV and tint to grid point 'point'.
            xyz.Add(x);
            xyz.Add(y);
            xyz.Add(z);
            normals.Add(normal);
            if (tile is { } page)
            {
                // point % side is the column and point / side is the row, so grid point (ix, iz)
                // maps to U0 + ix / gridSize * USpan. For example, ix = gridSize lands on the far
                // edge of the tile.
                uvs.Add(page.U0 + (float)(point % side) / gridSize * page.USpan);
                uvs.Add(page.V0 + (float)(point / side) / gridSize * page.VSpan);
            }
            if (tinted)
            {
                // Records the grid point for the vertex, so tintSource[i] lines up with vertex i
                // in Make.
                tintSource.Add(point);
            }
            return count++;
        }
    }
}

/// <summary>
/// Pairs a fixed name string with a fixed list of message types.
/// </summary>
static class FarTerrainChannel
{
    public const string Name = "vsrtxfar";

    /// <summary>
    /// A static array built once, listing five message types in a fixed order.
    /// </summary>
    public static readonly Type[] MessageTypes =
    [
        typeof(FarTerrainHello),
        typeof(FarTerrainWatch),
        typeof(FarTerrainRegionPacket),
        typeof(FarTerrainProbeRequest),
        typeof(FarTerrainProbeReply),
    ];
}
