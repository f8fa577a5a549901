/*
 * Bakes far terrain tiles and crown sites for one region from a coarse grid of columns. BakeTile
 * walks every texel and takes four sub-samples through Sample. It averages them into sRGB colour
 * and, only when faces are lit and walls terraced, into encoded tangent-space normals. Sample
 * picks a ground palette entry by dithered bilinear weight and tints it through a per-bake Tints
 * cache. It then shades stepped drops read from HeightAt, darkens ground under canopy, and paints
 * crowns from Crown. CrownSites repeats Crown's planting rules to list a region's trees, so the
 * two must change together.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace VsRtx.Scene;

/// <summary>
/// Bakes a region's far terrain texture: each texel takes the block of the surface under it, walls
/// are shaded as a stair of faces dropping to the lower neighbour, and canopy darkens and colours
/// the ground beneath the crowns.
///
/// Kept free of Vintage Story so tests run it: the sampler is given the block's colour (one per palette
/// entry), and the host turns textures and tints into those.
/// </summary>
public static class FarTerrainTexture
{
    /// <summary>Blocks per texel over a region (vanilla 64-block regions: 32 x 32 texels).</summary>
    public const int DefaultBlocksPerTexel = 2;

    /// <summary>
    /// How deep a drop shows the soil face before the rock face takes over.
    /// </summary>
    public const float SoilDepth = 4f;

    /// <summary>Spacing of the crown planting grid, in blocks.</summary>
    private const float TreeSpacing = 6f;

    /// <summary>Radius of a crown while the cover is only partly held, in blocks.</summary>
    private const float CrownRadius = 2.5f;

    /// <summary>
    /// Scale applied to the height differences around a block when building its smoothed normal.
    /// </summary>
    private const float BlockVariation = 0.5f;

    /// <summary>How much a sheer side is shaded; see <see cref="SideShade"/>.</summary>
    private const float RiserShade = 0.65f;

    /// <summary>
    /// How much the game shades a wall facing east or west.
    /// </summary>
    internal const float VanillaEastWest = 3f / 4f;

    /// <summary>How much the game shades a wall facing north or south.</summary>
    internal const float VanillaNorthSouth = 3f / 5f;

    /// <summary>The soft circular falloff towards a tree's rim.</summary>
    private const float CrownRim = 0.5f;

    /// <summary>How much the ground darkens under a full canopy.</summary>
    private const float UnderCanopy = 0.45f;

    /// <summary>
    /// The shade a sheer side gets: the game's own factor by facing for <c>Vanilla</c>, full light
    /// for <c>Lit</c>, and <see cref="RiserShade"/> otherwise.
    /// </summary>
    public static float SideShade(FarFaces faces, int dx, int dz) => faces switch
    {
        FarFaces.Vanilla => dx != 0 ? VanillaEastWest : VanillaNorthSouth,
        FarFaces.Lit => 1f,
        _ => RiserShade,
    };

    /// <summary>Texels along each edge of a <paramref name="regionSize"/>-block region.</summary>
    public static int TexelsPerSide(int regionSize, int blocksPerTexel = DefaultBlocksPerTexel) =>
        regionSize / blocksPerTexel;

    /// <summary>
    /// Bakes the colour tile for a region: <see cref="TexelsPerSide"/> squared RGBA8 sRGB texels, row-major
    /// with z outer.
    /// </summary>
    public static byte[] Bake(
        FarRegionColumns columns,
        int regionX, int regionZ, int regionSize,
        FarBakeInputs inputs,
        int blocksPerTexel = DefaultBlocksPerTexel) =>
        BakeTile(columns, regionX, regionZ, regionSize, inputs, blocksPerTexel).Colour;

    /// <summary>
    /// Bakes a whole tile: the colour (<see cref="Bake"/>) and, when
    /// <see cref="FarBakeInputs.Faces"/> are lit and walls are terraced, the tangent-space normals.
    /// </summary>
    public static (byte[] Colour, byte[]? Normals) BakeTile(
        FarRegionColumns columns,
        int regionX, int regionZ, int regionSize,
        FarBakeInputs inputs,
        int blocksPerTexel = DefaultBlocksPerTexel)
    {
        ArgumentNullException.ThrowIfNull(columns);
        ArgumentNullException.ThrowIfNull(inputs);

        var grid = columns.GridSize;
        var step = FarTerrainGrid.Step(regionSize, grid);
        var side = FarTerrainGrid.PointsPerSide(grid);

        // Every ground and canopy value read from the columns indexes Looks, so a count mismatch
        // is rejected here before any texel is baked.
        if (!columns.HasSurfaces || inputs.Looks.Count != columns.Palette.Count)
        {
            throw new ArgumentException("One look per palette entry, and a palette to look them up in.", nameof(inputs));
        }

        var texels = TexelsPerSide(regionSize, blocksPerTexel);
        var pixels = new byte[texels * texels * 4];
        // When faces are not lit or walls are not terraced this is null, the tuple's second item
        // comes back null, and the normal writes below are skipped.
        var normals = inputs.Faces == FarFaces.Lit && inputs.Staircase ? new byte[texels * texels * 4] : null;
        // The origin is in world blocks: region 3 with size 64 starts at block 192.
        var originX = regionX * regionSize;
        var originZ = regionZ * regionSize;

        // One tint cache per bake; it fills one grid per look on first use, and Return gives the
        // grids back at the end.
        var tints = new Tints(inputs, side);
        // With 2 blocks per texel the jitter is 0.5, so texel ix = 3 samples x at block offsets
        // 6.5 and 7.5, each centred in its half of the texel.
        var jitter = blocksPerTexel * 0.25f;

        for (var iz = 0; iz < texels; ++iz)
        {
            for (var ix = 0; ix < texels; ++ix)
            {
                var colour = default(FarRgb);
                var faces = Vector3.Zero;
                var smooths = Vector3.Zero;

                // Four sub-samples, a half texel apart, averaged into the texel.
                for (var i = 0; i < 4; ++i)
                {
                    // Bit 0 of i picks the x half and bit 1 the z half, so i = 0..3 covers all
                    // four quarters once.
                    var bx = ix * blocksPerTexel + jitter + (i & 1) * (blocksPerTexel * 0.5f);
                    var bz = iz * blocksPerTexel + jitter + (i >> 1) * (blocksPerTexel * 0.5f);
                    colour += Sample(columns, inputs, tints, step, originX, originZ, bx, bz, out var face, out var smooth);
                    faces += face;
                    smooths += smooth;
                }

                var at = (iz * texels + ix) * 4;
                // The four linear samples are summed and scaled by a quarter, so the average is
                // taken before each channel becomes an sRGB byte.
                pixels[at] = FarRgb.ToSrgb(colour.R * 0.25f);
                pixels[at + 1] = FarRgb.ToSrgb(colour.G * 0.25f);
                pixels[at + 2] = FarRgb.ToSrgb(colour.B * 0.25f);
                pixels[at + 3] = 255;

                if (normals != null)
                {
                    // Every face keeps a positive y part because coverage stays below 1, and every
                    // smooth normal has y = 1 before normalising, so neither sum is ever zero and
                    // both normalisations are defined.
                    var normal = TangentSpace(Vector3.Normalize(faces), Vector3.Normalize(smooths));
                    normals[at] = Encode(normal.X);
                    normals[at + 1] = Encode(normal.Y);
                    normals[at + 2] = Encode(normal.Z);
                    normals[at + 3] = 128;
                }
            }
        }

        // Called only after the last texel, because every Sample call may read the cached tint
        // grids.
        tints.Return();

        return (pixels, normals);
    }

    /// <summary>
    /// Turns a world-space normal into tangent space around the smoothed surface normal: the tangent
    /// follows x and the bitangent -z, each made orthogonal to <paramref name="smooth"/>.
    /// </summary>
    public static Vector3 TangentSpace(Vector3 world, Vector3 smooth)
    {
        // Removes the part of x that lies along smooth. Sample always gives smooth a positive y,
        // so it is never parallel to x or z and neither vector collapses to zero. When world
        // equals smooth the result is (0, 0, 1).
        var tangent = Vector3.Normalize(Vector3.UnitX - smooth * smooth.X);
        var bitangent = Vector3.Normalize(-(Vector3.UnitZ - smooth * smooth.Z));

        return new Vector3(Vector3.Dot(world, tangent), Vector3.Dot(world, bitangent), Vector3.Dot(world, smooth));
    }

    /// <summary>
    /// Stores a normal's component as a byte, clamped above 0 so it never reads back as a
    /// zero-length normal.
    /// </summary>
    private static byte Encode(float component) => (byte)Math.Clamp((int)MathF.Round(128f + 127f * component), 1, 255);

    /// <summary>
    /// Colours one sub-sample at a block offset from the region origin. Through face it returns the
    /// up vector leaned towards any wall, and through smooth the normal of the bilinear height
    /// field. Ground, tint, wall and canopy are applied in that order, and a crown's leaves replace
    /// everything before them.
    /// </summary>
    private static FarRgb Sample(
        FarRegionColumns columns,
        FarBakeInputs inputs,
        Tints tints,
        int step,
        int originX, int originZ,
        float bx, float bz,
        out Vector3 face, out Vector3 smooth)
    {
        var grid = columns.GridSize;
        // Clamping just below grid keeps ix at most grid - 1, so the +1 neighbours read by Pick,
        // Bilerp and the tint lookup stay on the grid.
        var gx = Math.Clamp(bx / step, 0f, grid - 0.0001f);
        var gz = Math.Clamp(bz / step, 0f, grid - 0.0001f);
        var ix = (int)gx;
        var iz = (int)gz;
        var fx = gx - ix;
        var fz = gz - iz;

        // The block this sample falls in.
        var wx = (int)MathF.Floor(bx);
        var wz = (int)MathF.Floor(bz);
        var worldX = originX + wx;
        var worldZ = originZ + wz;

        // One of the four surrounding grid points, dithered per block.
        var (sx, sz) = Pick(ix, iz, fx, fz, FarTerrainGrid.Dither(worldX, worldZ, 4));

        var ground = columns.Ground[columns.At(sx, sz)];
        var look = inputs.Looks[ground];
        // Untinted looks are multiplied by white and keep their own colour.
        var tint = look.Tinted ? tints.At(ground, ix, iz, fx, fz) : new FarRgb(1f, 1f, 1f);
        var colour = Block(look, worldX, worldZ) * tint;

        // Heights are read at block centres, hence the 0.5 offsets; the readings at -0.5 and +1.5
        // give central differences across two blocks.
        var height = HeightAt(columns, step, wx + 0.5f, wz + 0.5f);

        // Whichever axis the surface falls along more steeply, facing the lower neighbour; ties go to x.
        var along = MathF.Abs(HeightAt(columns, step, wx + 1.5f, wz + 0.5f) - HeightAt(columns, step, wx - 0.5f, wz + 0.5f));
        var across = MathF.Abs(HeightAt(columns, step, wx + 0.5f, wz + 1.5f) - HeightAt(columns, step, wx + 0.5f, wz - 0.5f));
        (var dx, var dz) = along >= across ? (-Math.Sign(HeightAt(columns, step, wx + 1.5f, wz + 0.5f) - HeightAt(columns, step, wx - 0.5f, wz + 0.5f)), 0)
            : (0, -Math.Sign(HeightAt(columns, step, wx + 0.5f, wz + 1.5f) - HeightAt(columns, step, wx + 0.5f, wz - 0.5f)));

        // Counts whole block steps down to the neighbour being faced. Heights 70.6 here and 66.2
        // there give 70 - 66 = 4 steps.
        var stepsDown = MathF.Floor(height) - MathF.Floor(HeightAt(columns, step, wx + dx + 0.5f, wz + dz + 0.5f));

        // These are the same central differences again, now signed, for the smooth normal.
        // BlockVariation halves them, so du = -2 becomes an x component of 1 before normalising.
        var du = HeightAt(columns, step, wx + 1.5f, wz + 0.5f) - HeightAt(columns, step, wx - 0.5f, wz + 0.5f);
        var dv = HeightAt(columns, step, wx + 0.5f, wz + 1.5f) - HeightAt(columns, step, wx + 0.5f, wz - 0.5f);

        smooth = Vector3.Normalize(new Vector3(-du * BlockVariation, 1f, -dv * BlockVariation));
        face = Vector3.UnitY;

        // A drop to the lower neighbour: blend in the soil or rock face, shaded by which way it faces.
        var drop = inputs.Staircase ? stepsDown : 0f;
        // Flat blocks, blocks facing a rise, and bakes without terracing (drop forced to 0) keep
        // the plain colour and a straight-up face.
        if (drop > 0f)
        {
            // For soil looks the wall turns from soil to rock past SoilDepth: a drop of 2 is all
            // soil, and a drop of 8 is halfway, (8 - 4) / 8. Other looks use their own colour as
            // the wall.
            var rock = look.Soil ? FarRgb.Lerp(inputs.SoilFace, inputs.RockFace, Math.Max(0f, drop - SoilDepth) / drop) : colour;

            // Coverage grows with the drop but never reaches 1: one step gives 0.5 and three steps
            // give 0.75.
            var coverage = drop / (1f + drop);
            var shade = SideShade(inputs.Faces, dx, dz);
            colour = FarRgb.Lerp(colour, rock * shade, coverage);

            // The face normal leans from straight up towards the wall by the same coverage.
            face = Vector3.Normalize(Vector3.UnitY * (1f - coverage) + new Vector3(dx, 0f, dz) * coverage);
        }

        // The canopy: the ground darkens by its cover, and a crown's leaves replace it within the crown.
        var cover = Bilerp(columns.CanopyCover, columns, ix, iz, fx, fz) / 255f;
        // Canopy is read at the nearest grid point rather than by the dithered Pick used for
        // ground; a value of 0 there means no canopy.
        var canopy = columns.Canopy[columns.At((int)MathF.Round(gx), (int)MathF.Round(gz))];
        if (canopy == 0 || cover <= 0.001f)
        {
            return colour;
        }

        // Full cover leaves ground at 55 percent of its colour; cover 0.5 leaves it at 77.5
        // percent.
        colour *= 1f - UnderCanopy * cover;

        // `bx`/`bz` are blocks from the region origin; crown sites are world blocks.
        var crown = Crown(originX + bx, originZ + bz, cover);
        // Crown gives 0 outside every kept crown, so only points inside one go on to leaves.
        if (crown <= 0f)
        {
            return colour;
        }

        var tree = inputs.Looks[canopy];
        var leaves = CanopyColour(Block(tree, worldX, worldZ) * (tree.Tinted ? tints.At(canopy, ix, iz, fx, fz) : new FarRgb(1f, 1f, 1f)));

        face = Vector3.UnitY;

        // At a crown's centre (crown 1) the leaf colour is kept whole, fading to half brightness
        // at the rim; the darkened ground is not blended in.
        return leaves * (1f - 0.5f * (1f - crown));
    }

    /// <summary>
    /// Deepens a leaf colour per channel for the canopy seen from above.
    /// </summary>
    internal static FarRgb CanopyColour(FarRgb leaf)
    {
        return new FarRgb(DeepCanopy(leaf.R), DeepCanopy(leaf.G), DeepCanopy(leaf.B));
    }

    internal static float DeepCanopy(float scattered)
    {
        // The clamp keeps the square root's argument in 0..1. For 0.75: sqrt(0.25) = 0.5, and (1 -
        // 0.5) / (1 + 0.5) gives about 0.333. Inputs 0 and 1 map to themselves.
        var attenuated = MathF.Sqrt(1f - Math.Clamp(scattered, 0f, 1f));

        return (1f - attenuated) / (1f + attenuated);
    }

    /// <summary>
    /// What one block of this look is: its top colour, lerped halfway towards one of its samples
    /// picked by a per-block dither.
    /// </summary>
    private static FarRgb Block(FarLook look, int worldX, int worldZ)
    {
        // Looks without samples read as their flat top colour.
        var samples = look.Samples;
        if (samples == null || samples.Length == 0)
        {
            return look.Top;
        }

        var index = (int)(FarTerrainGrid.Dither(worldX, worldZ, 8) * samples.Length);

        // Min guards the case where the product reaches exactly samples.Length.
        var sample = samples[Math.Min(samples.Length - 1, index)];

        return FarRgb.Lerp(look.Top, sample, 0.5f);
    }

    /// <summary>
    /// The bilinear surface height at a block offset, reading as far as the columns' margin past
    /// the grid at both ends.
    /// </summary>
    internal static float HeightAt(FarRegionColumns columns, int step, float bx, float bz)
    {
        var lo = -columns.Margin;
        // The 0.0001 keeps the floor on the last point rather than one past it.
        var hi = columns.GridSize + columns.Margin - 0.0001f;

        var gx = Math.Clamp(bx / step, lo, hi);
        var gz = Math.Clamp(bz / step, lo, hi);
        var ix = (int)MathF.Floor(gx);
        var iz = (int)MathF.Floor(gz);
        var fx = gx - ix;
        var fz = gz - iz;
        // Where Has reports no +1 neighbour, the point is reused, so the height holds level there
        // instead of interpolating.
        var edgeX = columns.Has(ix + 1, iz) ? ix + 1 : ix;
        var edgeZ = columns.Has(ix, iz + 1) ? iz + 1 : iz;

        var a = columns.Heights[columns.At(ix, iz)] * (1 - fx) + columns.Heights[columns.At(edgeX, iz)] * fx;
        var b = columns.Heights[columns.At(ix, edgeZ)] * (1 - fx) + columns.Heights[columns.At(edgeX, edgeZ)] * fx;

        return a * (1 - fz) + b * fz;
    }

    /// <summary>
    /// The crown coverage at a point: round crowns on a jittered planting grid, with sites held back
    /// as the cover thins. Each crown fades from 1 at its centre to 0 at its rim.
    /// </summary>
    public static float Crown(float x, float z, float cover)
    {
        // Cover held by the sites: full once it reaches one crown's area per grid cell.
        var expected = 36f;
        // With a radius of 2.5, full is about 19.63. Cover 0.5 gives held = 0.5 * 36 / 19.63,
        // about 0.917; any cover from about 0.545 up gives held 1.
        var full = MathF.PI * CrownRadius * CrownRadius;
        var held = Math.Clamp(cover * expected / full, 0f, 1f);

        // Partial cover keeps the fixed radius; full cover grows the crowns with it.
        var unheld = held < 1f;
        // At that threshold sqrt(cover * 36 / pi) is also 2.5, so the radius grows smoothly from
        // there, reaching about 3.39 at cover 1.
        var radius = unheld ? CrownRadius : MathF.Sqrt(cover * expected / MathF.PI);

        var spanX = (int)MathF.Floor(x / TreeSpacing);
        var spanZ = (int)MathF.Floor(z / TreeSpacing);

        var best = 0f;

        // A centre lies inside its own 6-block cell and a radius never exceeds about 3.39, so only
        // the eight neighbouring cells and this one can reach the point.
        for (var dz = -1; dz <= 1; ++dz)
        {
            for (var dx = -1; dx <= 1; ++dx)
            {
                var sx = spanX + dx;
                var sz = spanZ + dz;

                // Each site keeps the same draw at every cover, so raising the cover only adds
                // sites and never removes one.
                if (FarTerrainGrid.Dither(sx, sz, 5) >= held)
                {
                    continue;
                }

                // These centre formulas must match CrownSites exactly, or listed trees would not
                // sit on the shaded crowns.
                var centreX = (sx + 0.15f + 0.7f * FarTerrainGrid.Dither(sx, sz, 6)) * TreeSpacing;
                var centreZ = (sz + 0.15f + 0.7f * FarTerrainGrid.Dither(sx, sz, 7)) * TreeSpacing;

                var distance = MathF.Sqrt(((x - centreX) * (x - centreX)) + ((z - centreZ) * (z - centreZ)));
                // Points past the radius give a negative value that the starting 0 outweighs.
                best = Math.Max(best, 1f - (distance / radius));
            }
        }

        return best;
    }

    /// <summary>
    /// The crown sites inside this region — the same planting grid, jitter and held cover
    /// <see cref="Crown"/> shades from.
    /// </summary>
    /// <remarks>
    /// <paramref name="coveredCells"/> flags grid cells that are already covered; a site over one is skipped.
    /// </remarks>
    public static List<FarCrown> CrownSites(
        FarRegionColumns columns, int regionX, int regionZ, int regionSize, ReadOnlySpan<bool> coveredCells)
    {
        ArgumentNullException.ThrowIfNull(columns);

        var grid = columns.GridSize;
        var step = FarTerrainGrid.Step(regionSize, grid);
        var worldX = regionX * regionSize;
        var worldZ = regionZ * regionSize;
        var list = new List<FarCrown>();

        // One span of margin each way, since a site's jitter can carry it across a span boundary.
        var firstSpanX = (int)MathF.Floor(worldX / TreeSpacing) - 1;
        var lastSpanX = (int)MathF.Floor((worldX + regionSize) / TreeSpacing) + 1;
        var firstSpanZ = (int)MathF.Floor(worldZ / TreeSpacing) - 1;
        var lastSpanZ = (int)MathF.Floor((worldZ + regionSize) / TreeSpacing) + 1;

        for (var sz = firstSpanZ; sz <= lastSpanZ; ++sz)
        {
            for (var sx = firstSpanX; sx <= lastSpanX; ++sx)
            {
                // This is Crown's centre formula, shifted to region-relative blocks.
                var x = (sx + 0.15f + 0.7f * FarTerrainGrid.Dither(sx, sz, 6)) * TreeSpacing - worldX;
                var z = (sz + 0.15f + 0.7f * FarTerrainGrid.Dither(sx, sz, 7)) * TreeSpacing - worldZ;

                // Every region uses the same world grid, so each site is listed only by the region
                // containing its centre.
                if (x < 0f || z < 0f || x >= regionSize || z >= regionSize)
                {
                    continue;
                }

                // Min keeps the cell on the grid, so Bilerp's +1 reads stay in range.
                var cellX = Math.Min((int)(x / step), grid - 1);
                var cellZ = Math.Min((int)(z / step), grid - 1);

                // coveredCells is read row-major as grid by grid with z outer; an empty span skips
                // nothing.
                if (!coveredCells.IsEmpty && coveredCells[(cellZ * grid) + cellX])
                {
                    continue;
                }

                var fx = (x / step) - cellX;
                var fz = (z / step) - cellZ;

                // The bake's cover field, bilinear like every land texel's.
                var cover = Bilerp(columns.CanopyCover, columns, cellX, cellZ, fx, fz) / 255f;

                // Trees stand only on canopy.
                if (columns.Canopy[columns.At((int)MathF.Round(x / step), (int)MathF.Round(z / step))] == 0 || cover <= 0.001f)
                {
                    continue;
                }

                // The held cover — the same formula `Crown` shades from.
                var expected = 36f;
                var full = MathF.PI * CrownRadius * CrownRadius;
                var held = Math.Clamp(cover * expected / full, 0f, 1f);

                // This is the same draw Crown tests, so the listed sites are exactly those it
                // shades.
                if (FarTerrainGrid.Dither(sx, sz, 5) >= held)
                {
                    continue;
                }

                var unheld = held < 1f;
                var radius = unheld ? CrownRadius : MathF.Sqrt(cover * expected / MathF.PI);

                list.Add(new FarCrown(
                    x, z,
                    HeightAt(columns, step, x, z),
                    radius,
                    // Height scatter: 5 to 9 blocks.
                    5f + (4f * FarTerrainGrid.Dither(sx, sz, 9))));
            }
        }

        return list;
    }

    /// <summary>
    /// Picks one of the four grid points around a sample, each with the probability of its bilinear
    /// weight, using <paramref name="u"/> as the draw.
    /// </summary>
    public static (int X, int Z) Pick(int ix, int iz, float fx, float fz, float u)
    {
        // These are cumulative bilinear weights. With fx 0.25 and fz 0.5, the weights are 0.375,
        // 0.125 and 0.375, leaving 0.125 for (ix+1, iz+1). A draw of 0.45 falls in the second band
        // and returns (ix+1, iz).
        var west = (1f - fx) * (1f - fz);
        var east = fx * (1f - fz);
        var south = (1f - fx) * fz;

        if (u < west)
        {
            return (ix, iz);
        }

        if (u < west + east)
        {
            return (ix + 1, iz);
        }

        // This checks the last band first, so the fall-through case is (ix, iz+1).
        if (u >= west + east + south)
        {
            return (ix + 1, iz + 1);
        }

        return (ix, iz + 1);
    }

    /// <summary>
    /// Reads ix+1 and iz+1, so callers keep ix and iz at most grid - 1. The result stays on the
    /// plane's 0..255 byte scale.
    /// </summary>
    private static float Bilerp(byte[] plane, FarRegionColumns columns, int ix, int iz, float fx, float fz)
    {
        var top = (plane[columns.At(ix, iz)] * (1 - fx)) + (plane[columns.At(ix + 1, iz)] * fx);
        var bottom = (plane[columns.At(ix, iz + 1)] * (1 - fx)) + (plane[columns.At(ix + 1, iz + 1)] * fx);

        return (top * (1 - fz)) + (bottom * fz);
    }

    /// <summary>
    /// Holds one tint grid per look, side by side entries, built by inputs.Tint and blended
    /// bilinearly at each sample.
    /// </summary>
    private sealed class Tints
    {
        private FarBakeInputs inputs;
        private int side;
        private readonly FarRgb[]?[] byLook;

        public Tints(FarBakeInputs inputs, int side)
        {
            this.inputs = inputs;
            this.side = side;
            byLook = new FarRgb[inputs.Looks.Count][];
        }

        public FarRgb At(int look, int ix, int iz, float fx, float fz)
        {
            // A look's grid is built on its first use and then reused for every later sample in
            // the bake.
            var colours = byLook[look] ?? (byLook[look] = Fill(look));
            // These are the same four corners and weights that Bilerp uses for cover.
            var top = FarRgb.Lerp(colours[(iz * side) + ix], colours[(iz * side) + ix + 1], fx);
            var bottom = FarRgb.Lerp(colours[((iz + 1) * side) + ix], colours[((iz + 1) * side) + ix + 1], fx);

            return FarRgb.Lerp(top, bottom, fz);
        }

        private FarRgb[] Fill(int look)
        {
            // Rented from FarMeshPool; only the first side * side entries are filled and read.
            var colours = FarMeshPool.Rent<FarRgb>(side * side);

            for (var i = 0; i < side * side; ++i)
            {
                // Tint gets the look and the flat index i = iz * side + ix, the layout that At
                // reads back.
                colours[i] = inputs.Tint(look, i);
            }

            return colours;
        }

        public void Return()
        {
            for (var i = 0; i < byLook.Length; ++i)
            {
                var colours = byLook[i];

                // Arrays go back to the pool only while it is enabled. Each entry is then nulled,
                // so a second Return does nothing.
                if (colours is not null && FarMeshPool.Enabled)
                {
                    FarMeshPool.Return(colours);
                }

                byLook[i] = null;
            }
        }
    }
}
