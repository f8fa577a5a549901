/*
 * Reads terrain columns from the separately installed sampler add-on through reflection, so no
 * compile-time reference is needed. TryCreate binds once to the add-on's static instance, its
 * column method and the result's properties, and later calls go through those cached members.
 * SampleRegion walks a region's grid plus a margin and may resolve ground and canopy palette
 * entries through FarSurfaceRules. It can average supersampled heights before storing each column
 * in FarRegionColumns. SampleInto fills bare heights for arbitrary points. All sampling stays on
 * the calling thread, and each call reuses one argument array for every invocation.
 */
using System;
using System.Reflection;
using System.Threading;
using Vintagestory.API.MathTools;

namespace VsRtx.Scene;

/// <summary>
/// The line to Algernon's Terrain Sampler: its public SampleColumn and
/// GetBlockColumnHeight methods. Reflection, so this project never references
/// its assembly -- and a mod update that changed those shapes becomes an Idle
/// reason instead of a crash.
/// </summary>
internal sealed class TerrainSamplerShim
{
    /// <summary>
    /// The full type name looked up across loaded assemblies; if the add-on renames it, TryCreate
    /// returns a player-facing reason instead of throwing.
    /// </summary>
    private const string TypeName = "AlgernonsTerrainSampler.TerrainSamplerMod";

    private readonly object instance;
    private readonly MethodInfo sampleColumn;
    /// <summary>
    /// Null when the add-on has no int-returning height-only method; SampleHeight then falls back
    /// to a full column sample.
    /// </summary>
    private readonly MethodInfo? columnHeight;
    /// <summary>
    /// Properties of the column-result type, read after every SampleColumn call to build a
    /// FarColumn.
    /// </summary>
    private readonly PropertyInfo height;
    private readonly PropertyInfo climateColour;
    private readonly PropertyInfo rainfall;
    private readonly PropertyInfo temperature;
    private readonly PropertyInfo forestDensity;
    private readonly PropertyInfo shrubDensity;

    /// <summary>
    /// Private so that a shim only ever comes from TryCreate, which has already checked every
    /// required member.
    /// </summary>
    private TerrainSamplerShim(object instance, MethodInfo sampleColumn, MethodInfo? columnHeight,
        PropertyInfo height, PropertyInfo climateColour, PropertyInfo rainfall,
        PropertyInfo temperature, PropertyInfo forestDensity, PropertyInfo shrubDensity)
    {
        this.instance = instance;
        this.sampleColumn = sampleColumn;
        this.columnHeight = columnHeight;
        this.height = height;
        this.climateColour = climateColour;
        this.rainfall = rainfall;
        this.temperature = temperature;
        this.forestDensity = forestDensity;
        this.shrubDensity = shrubDensity;
    }

    /// <summary>
    /// Finds the sampler. On failure the reason is the FIRST missing piece,
    /// phrased for the player, because it lands in the Idle banner.
    /// </summary>
    public static TerrainSamplerShim? TryCreate(out string reason)
    {
        Type? type = FindType();
        if (type is null)
        {
            reason = "Algernon's Terrain Sampler is not installed.";
            return null;
        }

        // A missing Instance property and a null value both count as "not started", because either
        // way there is nothing to invoke.
        object? instance = type.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
        if (instance is null)
        {
            reason = "Algernon's Terrain Sampler is installed but has not started.";
            return null;
        }

        // The signature must be exactly (int, int), and a void return is rejected because there
        // would be no result to read properties from.
        MethodInfo? sample = type.GetMethod("SampleColumn", BindingFlags.Public | BindingFlags.Instance, null,
            new[] { typeof(int), typeof(int) }, null);
        if (sample is null || sample.ReturnType == typeof(void))
        {
            reason = "Algernon's Terrain Sampler has no SampleColumn(int, int); it may be a version we do not know.";
            return null;
        }

        // The six properties are looked up on the declared return type of SampleColumn, and every
        // one of them must exist.
        Type result = sample.ReturnType;
        PropertyInfo? height = Property("Height", result);
        PropertyInfo? climate = Property("ClimateColor", result);
        PropertyInfo? rain = Property("Rainfall", result);
        PropertyInfo? temperature = Property("Temperature", result);
        PropertyInfo? forest = Property("ForestDensity", result);
        PropertyInfo? shrub = Property("ShrubDensity", result);
        if (height is null || climate is null || rain is null || temperature is null || forest is null || shrub is null)
        {
            reason = "Algernon's Terrain Sampler's column sample is not the shape we know.";
            return null;
        }

        // Unlike SampleColumn, this method is optional: if it is missing or does not return int,
        // column is set to null and creation still succeeds.
        MethodInfo? column = type.GetMethod("GetBlockColumnHeight", BindingFlags.Public | BindingFlags.Instance,
            null, new[] { typeof(int), typeof(int) }, null);
        if (column?.ReturnType != typeof(int))
        {
            column = null;
        }

        // An empty reason goes with a non-null shim on success.
        reason = "";
        return new TerrainSamplerShim(instance, sample, column, height, climate, rain, temperature, forest, shrub);
    }

    private static Type? FindType()
    {
        // Scan the assemblies actually loaded rather than depending on the
        // sampler's assembly by name.
        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            Type? found;
            try
            {
                // An assembly whose types cannot be inspected is skipped, so one bad assembly does
                // not end the scan; the first assembly that defines the type wins.
                found = assembly.GetType(TypeName, throwOnError: false);
            }
            catch (Exception ex) when (ex is System.IO.IOException or TypeLoadException or System.NotSupportedException)
            {
                continue;
            }

            if (found is not null)
            {
                return found;
            }
        }

        return null;
    }

    public FarColumn Sample(int worldX, int worldZ)
    {
        // The public overload gives each call its own argument array; bulk paths pass in a shared
        // one instead.
        return Sample(worldX, worldZ, new object[2]);
    }

    private FarColumn Sample(int worldX, int worldZ, object[] args)
    {
        args[0] = worldX;
        args[1] = worldZ;
        // The cached args array is filled and passed straight to Invoke, and each property value
        // is then unboxed to the type that FarColumn takes.
        object? result = sampleColumn.Invoke(instance, args);
        return new FarColumn((int)height.GetValue(result)!, (int)climateColour.GetValue(result)!,
            (float)rainfall.GetValue(result)!, (float)temperature.GetValue(result)!,
            (float)forestDensity.GetValue(result)!, (float)shrubDensity.GetValue(result)!);
    }

    /// <summary>
    /// One region's columns, margin included. The sampler is called here,
    /// synchronously, on one thread: it is NOT thread-safe. A bake is
    /// single-threaded by construction.
    /// </summary>
    /// <param name="rules">Optional: when present, each column's ground and
    /// canopy are resolved here and stored as palette indices.</param>
    public FarRegionColumns SampleRegion(int regionX, int regionZ, int regionSize, int gridSize,
        int margin, int supersample, FarSurfaceRules? rules, int rockId, CancellationToken token)
    {
        // The grid is built with room for the margin, so columns outside the region's own span
        // have slots too.
        var grid = new FarRegionColumns(gridSize, margin);
        // Seeded per region so a region's surface is deterministic.
        var random = new LCGRandom(regionX * 73856093L ^ regionZ * 19349663L);
        // The world distance between neighbouring grid samples, as FarTerrainGrid defines it; the
        // supersample offsets below are scaled by it.
        int step = FarTerrainGrid.Step(regionSize, gridSize);
        // A supersample of zero or less is treated as 1, which means one sample per column.
        int ss = Math.Max(supersample, 1);
        // Reused across the whole region for every sampler call.
        object[] args = new object[2];

        // The sub-column offsets are the same for every column, so resolve them
        // once here rather than inside the per-column loop.
        var sampleOffsets = new int[ss];
        for (int i = 0; i < ss; i++)
        {
            // Offsets are spread evenly from -step/2 to +step/2. With ss = 3 and step = 8 they
            // come out as -4, 0 and 4. With an even ss none of them is zero, so every averaged
            // height comes from an extra sample.
            sampleOffsets[i] = ss == 1 ? 0 : (int)Math.Round((i / (double)(ss - 1) - 0.5) * step);
        }

        // The bounds are inclusive and run past both edges by the margin, giving gridSize + 1 +
        // 2·margin samples per axis; for example, gridSize 32 and margin 1 give 35.
        for (int gz = -margin; gz <= gridSize + margin; gz++)
        {
            // Cancellation is checked once per row, so a cancel takes effect after the current row
            // at most.
            token.ThrowIfCancellationRequested();
            int worldZ = FarTerrainGrid.SampleWorld(regionZ, regionSize, gridSize, gz);
            for (int gx = -margin; gx <= gridSize + margin; gx++)
            {
                int worldX = FarTerrainGrid.SampleWorld(regionX, regionSize, gridSize, gx);

                FarColumn raw = Sample(worldX, worldZ, args);

                int index = grid.At(gx, gz);
                if (rules is not null)
                {
                    // The rules draw from the per-region random generator in a fixed column order,
                    // so the same region always gets the same ground and canopy.
                    rules.Evaluate(worldX, worldZ, raw, rockId, random,
                        out string ground, out string trees, out float cover);
                    grid.Ground[index] = grid.PaletteIndex(ground);
                    // An empty tree name is stored as canopy index 0 without going through the
                    // palette.
                    grid.Canopy[index] = trees.Length == 0 ? (byte)0 : grid.PaletteIndex(trees);
                    grid.CanopyCover[index] = FarTerrainGrid.Quantise(cover);
                }

                FarColumn column = raw;
                if (ss > 1)
                {
                    // Average the main sample's height with the extra column
                    // samples; the materials above come from the main sample alone.
                    long sum = 0;
                    foreach (int dz in sampleOffsets)
                    {
                        foreach (int dx in sampleOffsets)
                        {
                            // The centre offset reuses the main sample's height instead of calling
                            // the sampler again.
                            sum += dx == 0 && dz == 0
                                ? raw.Height
                                : SampleHeight(worldX + dx, worldZ + dz, args);
                        }
                    }

                    // The sum is kept as a long and divided by ss², then rounded: with ss = 3,
                    // nine heights summing to 900 give 100.
                    column.Height = (int)Math.Round(sum / (double)(ss * ss));
                }

                // The supersampled height is written, while the ground and canopy set above still
                // come from the unshifted main sample.
                grid.Set(index, in column);
            }
        }

        // Bounds are computed only after every column in the grid has been set.
        grid.ComputeBounds();
        return grid;
    }

    private int SampleHeight(int worldX, int worldZ, object[] args)
    {
        // Without the height-only method, a full column is sampled and only its height is kept.
        if (columnHeight is null)
        {
            return Sample(worldX, worldZ, args).Height;
        }

        args[0] = worldX;
        args[1] = worldZ;
        // The cast can rely on TryCreate having accepted this method only with an int return type.
        return (int)columnHeight.Invoke(instance, args)!;
    }

    /// <summary>
    /// Same-thread only, as with SampleRegion. Fills the surface height of each
    /// (x, z), one sampler call each.
    /// </summary>
    public void SampleInto(ReadOnlySpan<int> worldX, ReadOnlySpan<int> worldZ, Span<int> heights, CancellationToken token)
    {
        object[] args = new object[2];
        // The loop runs for heights.Length items, so worldX and worldZ must hold at least that
        // many entries.
        for (int i = 0; i < heights.Length; i++)
        {
            token.ThrowIfCancellationRequested();
            heights[i] = Sample(worldX[i], worldZ[i], args).Height;
        }
    }

    /// <summary>
    /// Returns null when the type has no public instance property of that name, which TryCreate
    /// reports as a shape it does not know.
    /// </summary>
    private static PropertyInfo? Property(string name, Type type) =>
        type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
}
