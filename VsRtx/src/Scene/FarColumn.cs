/*
 * Holds a far region's sampled columns as parallel flat arrays, with one element per grid point
 * and a margin ring around the region. FarColumn is the unquantised view of one point: Set
 * quantises it into the planes and Get reads it back at byte precision. Surface codes are interned
 * into a per-region palette of at most 256 entries, and the Ground and Canopy bytes index into it.
 * MinHeight and MaxHeight stay 0 until ComputeBounds or SetBounds fills them, and
 * FarTerrainCache.Encode writes whatever they hold, so the bounds have to be computed before
 * encoding.
 */
namespace VsRtx.Scene;

/// <summary>
/// The values sampled at one point of the far terrain's grid.
/// </summary>
/// <remarks>
/// Height is stored as 16 bits; rainfall, temperature and the densities are stored as bytes
/// through <see cref="FarTerrainGrid.Quantise"/>.
/// </remarks>
public record struct FarColumn(
    int Height,
    int ClimateColour,
    float Rainfall,
    float Temperature,
    float ForestDensity,
    float ShrubDensity);

/// <summary>
/// One region's worth of far terrain columns, stored as flat planes.
/// </summary>
/// <remarks>
/// <see cref="FarTerrainCache.Encode"/> is given a page and <see cref="FarTerrainCache.Decode"/> builds one.
/// </remarks>
public sealed class FarRegionColumns
{
    /// <param name="gridSize">Cells per side of the region's grid — <see cref="FarTerrainGrid.DefaultGridSize"/>.</param>
    /// <param name="margin">
    /// How far each side of the grid reaches past its own edges, in points at the grid's spacing —
    /// <see cref="FarTerrainGrid.DefaultMargin"/>.
    /// </param>
    public FarRegionColumns(int gridSize, int margin = FarTerrainGrid.DefaultMargin)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(gridSize, 1);
        // A margin of 0 is allowed and makes Stride equal to gridSize + 1.
        ArgumentOutOfRangeException.ThrowIfNegative(margin);
        GridSize = gridSize;
        Margin = margin;
        // With gridSize 128 and margin 1 the stride is 128 + 1 + 2 = 131 points, so every plane
        // holds 131 × 131 = 17,161 entries, and At(-1, -1) is 0 while At(0, 0) is 132.
        Stride = gridSize + 1 + 2 * margin;
        int n = Stride * Stride;
        Heights = new ushort[n];
        ClimateColours = new int[n];
        Rainfall = new byte[n];
        Temperature = new byte[n];
        ForestDensity = new byte[n];
        ShrubDensity = new byte[n];
        // What stands on the ground.
        Ground = new byte[n];
        Canopy = new byte[n];
        CanopyCover = new byte[n];
    }

    /// <summary>Cells per side of the region's grid.</summary>
    public int GridSize { get; }

    /// <summary>How far each side of the grid reaches past its own edges, in points at the grid's spacing.</summary>
    public int Margin { get; }

    /// <summary>Points per side of the grid, margin included.</summary>
    public int Stride { get; }

    /// <summary>The index of (<paramref name="ix"/>, <paramref name="iz"/>) in the grid's own frame — the region's points run 0..<see cref="GridSize"/>, the margin's outside them.</summary>
    public int At(int ix, int iz) => (iz + Margin) * Stride + ix + Margin;

    /// <summary>Whether the point the index space names is within the grid at all.</summary>
    public bool Has(int ix, int iz) => ix >= -Margin && iz >= -Margin && ix <= GridSize + Margin && iz <= GridSize + Margin;

    /// <summary>Height of each column.</summary>
    public ushort[] Heights { get; }

    /// <summary>Packed climate colour of each column.</summary>
    public int[] ClimateColours { get; }

    /// <summary>Quantised rainfall 0..255.</summary>
    public byte[] Rainfall { get; }

    /// <summary>Quantised temperature 0..255.</summary>
    public byte[] Temperature { get; }

    /// <summary>Quantised forest density 0..255.</summary>
    public byte[] ForestDensity { get; }

    /// <summary>Quantised shrub density 0..255.</summary>
    public byte[] ShrubDensity { get; }

    // what stands on the ground --------------------------------------------

    /// <summary>The codes the surface planes point into; entry 0 stands for none.</summary>
    public List<string> Palette { get; } = new();

    /// <summary>What stands on the column's own surface, or 0 for none — an index into <see cref="Palette"/>.</summary>
    public byte[] Ground { get; }

    /// <summary>What stands above the column's own surface, or 0 for none — an index into <see cref="Palette"/>.</summary>
    public byte[] Canopy { get; }

    /// <summary>How much of the column's area the canopy covers, 0..255.</summary>
    public byte[] CanopyCover { get; }

    /// <summary>Whether any surface was recorded at all.</summary>
    public bool HasSurfaces => Palette.Count > 1;

    /// <summary>The index of a code in the palette, appending it if new — entry 0 is reserved for none.</summary>
    public byte PaletteIndex(string code)
    {
        ArgumentNullException.ThrowIfNull(code);
        // Entry 0 is created only on first use, so a page that never records a surface keeps an
        // empty palette and HasSurfaces stays false.
        if (Palette.Count == 0) Palette.Add("");
        // IndexOf searches linearly, so a repeated code returns the index it got the first time.
        int existing = Palette.IndexOf(code);
        if (existing >= 0) return (byte)existing;
        // At 256 entries every index 0..255 is taken, and a 257th code would not fit in a byte
        // plane.
        if (Palette.Count > 255) throw new InvalidOperationException("A region has more than 255 kinds of surface.");
        Palette.Add(code);
        return (byte)(Palette.Count - 1);
    }

    /// <summary>Lowest height over the region's own points.</summary>
    public int MinHeight { get; private set; }

    /// <summary>Highest height over the region's own points.</summary>
    public int MaxHeight { get; private set; }

    /// <summary>Store all the fields for a column in one call instead of parallel array index writes.</summary>
    public void Set(int index, in FarColumn column)
    {
        // Heights outside 0..65,535 are clamped, not wrapped, so 70,000 is stored as 65,535 and -5
        // as 0.
        Heights[index] = (ushort)Math.Clamp(column.Height, 0, 65_535);
        // The climate colour is kept as the full int, so Get returns it unchanged.
        ClimateColours[index] = column.ClimateColour;
        // Each fraction is rounded to the nearest 1/255, so Get returns 0.25 as 64/255 ≈ 0.251
        // rather than 0.25 exactly.
        Rainfall[index] = FarTerrainGrid.Quantise(column.Rainfall);
        Temperature[index] = FarTerrainGrid.Quantise(column.Temperature);
        ForestDensity[index] = FarTerrainGrid.Quantise(column.ForestDensity);
        ShrubDensity[index] = FarTerrainGrid.Quantise(column.ShrubDensity);
    }

    /// <summary>Reconstruct the column stored at <paramref name="index"/> — inverse of <see cref="Set"/>.</summary>
    public FarColumn Get(int index) => new(
        Heights[index], ClimateColours[index],
        FarTerrainGrid.Unquantise(Rainfall[index]),
        FarTerrainGrid.Unquantise(Temperature[index]),
        FarTerrainGrid.Unquantise(ForestDensity[index]),
        FarTerrainGrid.Unquantise(ShrubDensity[index]));

    /// <summary>Recompute <see cref="MinHeight"/>/<see cref="MaxHeight"/> over the grid proper.</summary>
    public void ComputeBounds()
    {
        // Starting from the extreme ints lets the first height replace both; since GridSize is at
        // least 1, at least four points are visited, so the bounds end inside 0..65,535.
        int min = int.MaxValue, max = int.MinValue;
        // The loops cover only 0..GridSize on both axes, so the margin points never widen this
        // region's bounds.
        for (int iz = 0; iz <= GridSize; iz++)
            for (int ix = 0; ix <= GridSize; ix++)
            {
                ushort h = Heights[At(ix, iz)];
                if (h < min) min = h;
                if (h > max) max = h;
            }
        MinHeight = min;
        MaxHeight = max;
    }

    /// <summary>Set the bounds read back with a cached body.</summary>
    internal void SetBounds(int min, int max) { MinHeight = min; MaxHeight = max; }
}
