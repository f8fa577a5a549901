/*
 * Builds, on a worker thread, a grid of per-tile cloud and weather floats for a square footprint
 * of cloud tiles centred on a requested point, and publishes it whole as a Ring for readers on
 * other threads. Request decides whether the last Ring is stale, captures the world values into a
 * Job on the calling thread, then runs Make and, at most every five minutes, Check on the worker.
 * Make reads each region sim in a neighbourhood one region wider than the footprint, fills regions
 * that are not held with weighted blends of held ones, then blends the four nearest regions per
 * tile. Only one job runs at a time, and any of the listed exceptions sets a flag that stops all
 * later requests.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using OpenTK.Mathematics;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace VsRtx.Scene;

/// <summary>
/// The cloud field for the sky past the game's grid.
///
/// The game evaluates its weather patterns' cloud noise only for the tiles it streams
/// around the player. This class evaluates the same inputs over a wider footprint. It
/// reads the region sims the client holds and blends them over the four nearest regions,
/// the way the game blends them. A region the client does not hold stands in as a
/// weighted blend of the held ones. It runs off thread and is republished whole for the
/// render thread to read. The weather configs are the game's and not guaranteed, so a
/// failure is caught and the field is given up rather than crashing.
/// </summary>
internal sealed class FarClouds
{
    /// <summary>Floats a tile needs: thickness, opaqueness, the two cloud modes, brightness, then the weather values.</summary>
    public const int Stride = 9;

    /// <summary>Where a tile's weather values begin within its stride.</summary>
    public const int Weather = 5;

    /// <summary>How many weather values a tile carries: rainfall, the rain overlay, towering and high.</summary>
    public const int WeatherValues = 4;

    private readonly ICoreClientAPI api;
    private readonly WeatherSystemBase weather;
    /// <summary>
    /// The running job; Request starts no new one while it is unfinished.
    /// </summary>
    private Task? work;
    /// <summary>
    /// Written by the worker with Volatile.Write and read through Ready, so a reader sees either
    /// the old whole Ring or the new one, never a half-filled one.
    /// </summary>
    private Ring? ready;
    /// <summary>
    /// Tick count at which the current job started; with RefreshMilliseconds it bounds how long a
    /// matching Ring is reused.
    /// </summary>
    private long startedAt;
    /// <summary>
    /// The Across of the last Ring whose build was logged, so the timing notice appears once per
    /// footprint size rather than on every refresh.
    /// </summary>
    private int loggedAcross;
    /// <summary>
    /// Set on a caught exception and never cleared; from then on Request returns at once.
    /// </summary>
    private bool failed;

    public FarClouds(ICoreClientAPI api, WeatherSystemBase weather)
    {
        this.api = api;
        this.weather = weather;
    }

    /// <summary>The last finished field, tile x then tile z, null until one has been made; its corner and wind record what it was made from, so a caller can check whether its copy is still the one to show.</summary>
    public Ring? Ready => Volatile.Read(ref ready);

    /// <summary>
    /// Point the field at a centre and wind, and make a new one off thread when the last
    /// one has gone stale: when the size or the wind changed, the centre moved more than
    /// a few tiles, or the refresh interval has passed.
    /// </summary>
    public void Request(int centreX, int centreZ, int windX, int windZ, int tileSize, int across)
    {
        // A request arriving while a worker still runs is dropped, not queued.
        if (failed || work is { IsCompleted: false })
        {
            return;
        }
        var current = Ready;
        long now = Environment.TickCount64;
        // Reuse test. The Ring's centre is its corner plus half of Across; example: corner 100 and
        // Across 64 give centre 132, so a new centre of 136 reuses it and 137 does not. Wind is
        // compared exactly, so any wind change rebuilds.
        if (current != null
            && current.Across == across
            && current.WindX == windX
            && current.WindZ == windZ
            && Math.Abs(current.CornerX + current.Across / 2 - centreX) <= 4
            && Math.Abs(current.CornerZ + current.Across / 2 - centreZ) <= 4
            && now - startedAt < RefreshMilliseconds)
        {
            return;
        }
        // Stamped before the job starts, so the refresh interval counts from the start of a build,
        // not its end.
        startedAt = now;
        // Every world and calendar value is read here on the calling thread. The corner is the
        // centre minus half of Across, so with an even Across the centre is the tile just past the
        // middle.
        var job = new Job(
            centreX - across / 2,
            centreZ - across / 2,
            across,
            windX,
            windZ,
            tileSize,
            api.World.BlockAccessor.RegionSize,
            api.World.SeaLevel,
            api.World.Calendar.TotalDays);
        // The task is stored so the next Request can see whether it has finished.
        work = Task.Run(() =>
        {
            try
            {
                var stopwatch = Stopwatch.StartNew();
                var made = Make(job);
                if (made != null)
                {
                    // Only a non-null Ring replaces the last one, so a Make that gives nothing
                    // leaves the previous field readable.
                    Volatile.Write(ref ready, made);
                }
                if (made != null && made.Across != loggedAcross)
                {
                    loggedAcross = made.Across;
                    int held = 0;
                    // Counts the tiles whose four nearest regions are all held.
                    foreach (var replaced in made.Replaces)
                    {
                        held += replaced ? 0 : 1;
                    }
                    api.Logger.Notification(string.Create(
                        System.Globalization.CultureInfo.InvariantCulture,
                        $"{LogPrefix}Clouds: the field past the game's grid, {job.Across} tiles across, took {stopwatch.Elapsed.TotalMilliseconds:F0} ms"
                        + $" on a worker; {held} of its tiles are in regions the client holds."));
                }
                // The first Ring, and afterwards one every Every300s milliseconds at most, is
                // checked against the game's reader. The check runs inside the same task, so it
                // lengthens the job and holds off the next request until it ends.
                if (made != null && (!checkedOnce || Environment.TickCount64 - checkedAt >= Every300s))
                {
                    checkedOnce = true;
                    checkedAt = Environment.TickCount64;
                    Check(job, made);
                }
            }
            catch (Exception exception) when (exception is NullReferenceException
                or InvalidOperationException or IndexOutOfRangeException
                or MissingMemberException or InvalidCastException
                or ArgumentException or KeyNotFoundException)
            {
                // The game's cloud machinery is its own and not guaranteed to stay this
                // shape; without the field the sky past the grid is simply bare, as it
                // always was, so the field stops asking rather than failing every call.
                failed = true;
                api.Logger.Warning(LogPrefix + "Clouds: no field past the game's grid: " + exception.GetType().Name + ": " + exception.Message);
            }
        });
    }

    /// <summary>The values for the footprint, or null when the weather config is unreadable or when no region around the footprint is held.</summary>
    private Ring? Make(Job job)
    {
        var configs = weather.WeatherConfigs;
        // Without weather configs or a rain overlay state there is nothing to sample or to pull
        // towards, so no field is made.
        if (configs == null || configs.Length == 0 || weather.rainOverlayPattern?.State == null)
        {
            return null;
        }
        int tileSize = job.TileSize, regionSize = job.RegionSize;
        // The region range covers the footprint in blocks plus one region on each side, since a
        // tile's four-nearest blend can reach the region before or after the one it lies in.
        // Example: corner 10, tile size 32, region size 512: block 320 floors to region 0, so the
        // first region is -1.
        int firstRegionX = FloorDiv(job.CornerX * tileSize, regionSize) - 1;
        int firstRegionZ = FloorDiv(job.CornerZ * tileSize, regionSize) - 1;
        int lastRegionX = FloorDiv((job.CornerX + job.Across) * tileSize, regionSize) + 1;
        int lastRegionZ = FloorDiv((job.CornerZ + job.Across) * tileSize, regionSize) + 1;
        // Cells are stored row by row, at index row * colsR + column.
        int colsR = lastRegionX - firstRegionX + 1, rowsR = lastRegionZ - firstRegionZ + 1;

        // The neighbourhood's sims: those the client holds are read from, the rest
        // stand in as a blend of the held ones.
        var cells = new RegionCell[colsR * rowsR];
        var held = new List<int>();
        for (int ri = 0; ri < rowsR; ri++)
        {
            for (int ci = 0; ci < colsR; ci++)
            {
                var sim = weather.getOrCreateWeatherSimForRegion(firstRegionX + ci, firstRegionZ + ri);
                // A null or dummy sim counts as not held and gets a blend of held sims later.
                if (sim != null && !sim.IsDummy)
                {
                    cells[ri * colsR + ci].Held = sim;
                    held.Add(ri * colsR + ci);
                }
            }
        }
        // With nothing held there is nothing to blend from, so the last Ring stays.
        if (held.Count == 0)
        {
            return null;
        }

        // What each held sim carries, once: its blended opaqueness, brightness and
        // cloud modes, the traits of its two patterns by its weight, and the thunder.
        foreach (int index in held)
        {
            // Taken by reference so the writes land in the array element and not in a copy of the
            // struct.
            ref var cell = ref cells[index];
            var sim = cell.Held!;
            cell.Opaqueness = sim.GetBlendedCloudOpaqueness();
            cell.Brightness = sim.GetBlendedCloudBrightness(1f);
            cell.Thin = sim.GetBlendedThinCloudModeness();
            cell.Undulating = sim.GetBlendedUndulatingCloudModeness();
            var now = TraitsOf(sim.NewWePattern);
            var before = TraitsOf(sim.OldWePattern);
            // Weight runs from the old pattern at zero to the new one at one; example: towering 1
            // now and 0 before, at weight 0.25, gives 0.25.
            cell.Towering = now.Towering * sim.Weight + before.Towering * (1f - sim.Weight);
            cell.High = now.High * sim.Weight + before.High * (1f - sim.Weight);
            // A region with no weather event carries zero thunder and a zero lowest temperature.
            cell.Thunder = CloudWeather.Thunder(sim.CurWeatherEvent?.State?.LightningRate ?? 0f);
            cell.ThunderLowestTemperature = sim.CurWeatherEvent?.State?.LightningMinTemp ?? 0f;

            // Its climate map: the value at the map's middle stands in for the whole of
            // it, and a region with no map leaves it at zero.
            var climate = sim.MapRegion?.ClimateMap;
            cell.Climate = climate == null || climate.InnerSize <= 0
                ? 0
                : climate.GetUnpaddedColorLerped(0.5f * climate.InnerSize, 0.5f * climate.InnerSize);
        }

        // Each sim the client does not hold borrows from the held sims by its stand-in
        // weights and stands in as their blend.
        var heldColumns = new double[held.Count];
        var heldRows = new double[held.Count];
        var heldClimates = new int[held.Count];
        // Each held cell's column and row, taken from its index; example: with colsR 5, index 12
        // is column 2, row 2.
        for (int i = 0; i < held.Count; i++)
        {
            heldColumns[i] = held[i] % colsR;
            heldRows[i] = held[i] / colsR;
            heldClimates[i] = cells[held[i]].Climate;
        }
        bool anyClimate = Array.Exists(heldClimates, climate => climate != 0);
        for (int index = 0; index < cells.Length; index++)
        {
            ref var cell = ref cells[index];
            if (cell.Held != null)
            {
                continue;
            }
            var weights = new double[held.Count];
            CloudWeather.StandInWeights(heldColumns, heldRows, index % colsR, index / colsR, weights);
            cell.StandIns = held.ToArray();
            cell.StandInWeights = weights;
            for (int i = 0; i < held.Count; i++)
            {
                ref var source = ref cells[held[i]];
                double weight = weights[i];
                cell.Opaqueness += source.Opaqueness * weight;
                cell.Brightness += source.Brightness * weight;
                cell.Thin += source.Thin * weight;
                cell.Undulating += source.Undulating * weight;
                cell.Towering += source.Towering * weight;
                cell.High += source.High * weight;
                cell.Thunder += source.Thunder * weight;
                cell.ThunderLowestTemperature += source.ThunderLowestTemperature * weight;
            }
            cell.Climate = anyClimate ? CloudWeather.BlendClimate(heldClimates, weights) : 0;
        }

        // The noise is sampled on a grid that reaches past the footprint by a margin, so
        // a held sim's own tile range, clamped to its region, still lands inside it.
        int margin = WeatherPattern.NoisePadding + regionSize / tileSize + 2;
        int noiseAcross = job.Across + 2 * margin;

        // The noise per weather pattern is made once, when a pattern is first read, and
        // shared by every sim that runs that pattern.
        int tilesPerRegion = (int)Math.Ceiling((float)regionSize / tileSize) + 2 * WeatherPattern.NoisePadding;
        // One slot per weather config, filled lazily by NoiseField and indexed by the pattern's
        // state index.
        var noise = new double[weather.WeatherConfigs.Length][];
        // The noise's time input is the calendar's total days divided by ten, fixed for the whole
        // job.
        double time = job.TotalDays / 10.0;
        var nowPattern = weather.rainOverlayPattern.State!;

        // Per tile, Stride floats: thickness and opaqueness, each pulled towards the
        // rain overlay pattern by the rain; the two cloud modes; the brightness with a
        // little per-tile variation; then the rainfall, the rain overlay, the towering
        // with the storm folded in, and the high clouds.
        float[] values = new float[job.Across * job.Across * Stride];

        // Whether a tile borrows from a region the client does not hold.
        bool[] replaces = new bool[job.Across * job.Across];
        // One BlockPos reused for every climate lookup, Y at sea level; only X and Z change per
        // tile.
        var climatePosition = new BlockPos(0, job.SeaLevel, 0);
        // Stack buffers for the four-region climate blend, reused for every tile.
        Span<int> climates = stackalloc int[4];
        Span<double> climateWeights = stackalloc double[4];
        for (int lz = 0; lz < job.Across; lz++)
        {
            int tileZ = job.CornerZ + lz;
            double posZ = (double)tileZ * tileSize;
            // Row of the nearer lower region, relative to the neighbourhood: rounding finds the
            // nearest region boundary and one region back. Example: posZ 700, region 512: 1.37
            // rounds to 1, minus 1 gives region 0, so regions 0 and 1 are blended, and 1.37 - 1 +
            // 0.5 = 0.87 goes through Smootherstep as the weight towards region 1.
            int ry = (int)Math.Round(posZ / regionSize) - 1 - firstRegionZ;
            double lerpLeftRight = GameMath.Smootherstep(posZ / regionSize - Math.Round(posZ / regionSize) + 0.5);
            for (int lx = 0; lx < job.Across; lx++)
            {
                int tileX = job.CornerX + lx;
                double posX = (double)tileX * tileSize;
                // The same choice along x, giving the column and its weight.
                int cx = (int)Math.Round(posX / regionSize) - 1 - firstRegionX;
                double lerpTopBot = GameMath.Smootherstep(posX / regionSize - Math.Round(posX / regionSize) + 0.5);
                // The climate blend below weights the same four cells with the same two factors,
                // r01 by lerpLeftRight and r10 by lerpTopBot, matching this order.
                double Blend(double v0, double v1, double v2, double v3) => GameMath.BiLerp(v0, v1, v2, v3, lerpLeftRight, lerpTopBot);

                // The four nearest regions. Where all four are held, the climate is read
                // from the map of the region the tile lies in; otherwise it is the blend
                // of the four regions' climate values.
                ref var r00 = ref cells[ry * colsR + cx];
                ref var r01 = ref cells[(ry + 1) * colsR + cx];
                ref var r10 = ref cells[ry * colsR + cx + 1];
                ref var r11 = ref cells[(ry + 1) * colsR + cx + 1];
                int gi = lz * job.Across + lx;
                // A tile counts as replacing when any of its four blend regions is not held, even
                // if the region it lies in is held.
                replaces[gi] = r00.Held == null || r01.Held == null || r10.Held == null || r11.Held == null;
                ClimateCondition? local;
                if (!replaces[gi])
                {
                    // The region that contains the tile, by floor division; it can differ from
                    // r00, which comes from rounding.
                    int sx = FloorDiv(tileX * tileSize, regionSize) - firstRegionX;
                    int sz = FloorDiv(tileZ * tileSize, regionSize) - firstRegionZ;
                    local = ClimateAt(cells[sz * colsR + sx].Held!, posX, posZ, regionSize, climatePosition);
                }
                else
                {
                    climateWeights[0] = (1.0 - lerpTopBot) * (1.0 - lerpLeftRight);
                    climateWeights[1] = (1.0 - lerpTopBot) * lerpLeftRight;
                    climateWeights[2] = lerpTopBot * (1.0 - lerpLeftRight);
                    climateWeights[3] = lerpTopBot * lerpLeftRight;
                    climates[0] = r00.Climate;
                    climates[1] = r01.Climate;
                    climates[2] = r10.Climate;
                    climates[3] = r11.Climate;
                    int climate = CloudWeather.BlendClimate(climates, climateWeights);
                    climatePosition.X = (int)posX;
                    climatePosition.Z = (int)posZ;
                    // A blended climate of zero gives no condition, and rain, rainfall and
                    // temperature below then read as zero.
                    local = climate == 0 ? null : api.World.BlockAccessor.GetClimateAt(climatePosition, climate);
                }
                // The rain overlay amount of the local climate, clamped to 0 to 1, drives every
                // pull towards the overlay pattern below.
                double rain = GameMath.Clamp(local?.RainCloudOverlay ?? 0, 0, 1);

                int tile = gi * Stride;
                // Thickness is the only value sampled per tile from pattern noise; the other cell
                // values are constant per region and only blended.
                double thickness = Blend(BlendedTile(in r00, tileX, tileZ), BlendedTile(in r01, tileX, tileZ), BlendedTile(in r10, tileX, tileZ), BlendedTile(in r11, tileX, tileZ));
                // Rain 0 keeps the blended thickness and rain 1 gives the overlay's base; example:
                // 0.4 and 0.8 at rain 0.5 give 0.6.
                values[tile] = (float)GameMath.Clamp(GameMath.Lerp(thickness, nowPattern.nowbaseThickness, rain), 0, 1);
                values[tile + 1] = (float)GameMath.Clamp(GameMath.Lerp(Blend(r00.Opaqueness, r01.Opaqueness, r10.Opaqueness, r11.Opaqueness), nowPattern.nowbaseOpaqueness, rain), 0, 1);
                values[tile + 2] = (float)GameMath.Clamp(Blend(r00.Thin, r01.Thin, r10.Thin, r11.Thin), 0, 1);
                values[tile + 3] = (float)GameMath.Clamp(Blend(r00.Undulating, r01.Undulating, r10.Undulating, r11.Undulating), 0, 1);
                double kept = GameMath.Lerp(Blend(r00.Brightness, r01.Brightness, r10.Brightness, r11.Brightness), nowPattern.nowCloudBrightness, rain);
                // TileRandom lies in 0 to 1, so brightness ranges from 85 to 100 percent of the
                // blended value. The tile is shifted back by the wind, the same shift the noise
                // uses.
                values[tile + 4] = (float)GameMath.Clamp(kept * (0.85 + 0.15 * TileRandom(tileX - job.WindX, tileZ - job.WindZ)), 0, 1);
                // The storm value feeds only the towering value below.
                float storm = CloudWeather.Storm(
                    (float)Blend(r00.Thunder, r01.Thunder, r10.Thunder, r11.Thunder),
                    (float)rain,
                    local?.Temperature ?? 0,
                    (float)Blend(r00.ThunderLowestTemperature, r01.ThunderLowestTemperature, r10.ThunderLowestTemperature, r11.ThunderLowestTemperature));
                // The four weather values begin at offset Weather within the tile's stride.
                values[tile + Weather] = GameMath.Clamp(local?.Rainfall ?? 0, 0, 1);
                values[tile + Weather + 1] = (float)rain;
                values[tile + Weather + 2] = CloudWeather.Towering((float)Blend(r00.Towering, r01.Towering, r10.Towering, r11.Towering), storm);
                values[tile + Weather + 3] = (float)GameMath.Clamp(Blend(r00.High, r01.High, r10.High, r11.High), 0, 1);
            }
        }

        // The local functions below capture cells, noise, margin and job from this method.
        return new Ring(job.CornerX, job.CornerZ, job.Across, job.WindX, job.WindZ, values, replaces);

        // One pattern's noise over the footprint and its margin, made the first time the
        // pattern is read; a pattern without a generator reads as zero.
        double[] NoiseField(WeatherPattern pattern)
        {
            // The state index is clamped into the array, so an out-of-range index shares the first
            // or last slot.
            int index = Math.Clamp(pattern.State.Index, 0, noise.Length - 1);
            var field = noise[index];
            if (field != null)
            {
                return field;
            }
            // Only the first call per pattern fills the grid; a pattern with no generator keeps
            // this all-zero array.
            field = new double[noiseAcross * noiseAcross];
            var generator = pattern.LocationalCloudThicknessGen;
            if (generator != null)
            {
                for (int row = 0; row < noiseAcross; row++)
                {
                    // The row covers tile z CornerZ - margin + row. Noise coordinates are that
                    // tile shifted back by the wind and by half a sim's tile range, then divided
                    // by 20.
                    double noiseZ = (job.CornerZ - margin + row - job.WindZ - tilesPerRegion / 2) / 20.0;
                    for (int column = 0; column < noiseAcross; column++)
                    {
                        double noiseX = (job.CornerX - margin + column - job.WindX - tilesPerRegion / 2) / 20.0;
                        field[row * noiseAcross + column] = GameMath.Clamp(generator.Noise(noiseX, noiseZ, time), 0, 1);
                    }
                }
            }
            noise[index] = field;
            return field;
        }

        // One pattern's cloud thickness at a tile; a held sim reads it clamped to its own
        // tile range, as the game does.
        double CloudApproximation(WeatherPattern pattern, WeatherSimulationRegion sim, bool isHeld, int x, int z)
        {
            if (isHeld)
            {
                x = Math.Clamp(x, sim.cloudTilebasePosX - WeatherPattern.NoisePadding, sim.cloudTilebasePosX + tilesPerRegion - 1 - WeatherPattern.NoisePadding);
                z = Math.Clamp(z, sim.cloudTilebasePosZ - WeatherPattern.NoisePadding, sim.cloudTilebasePosZ + tilesPerRegion - 1 - WeatherPattern.NoisePadding);
            }
            // The tile maps into the grid by the same margin offset NoiseField used.
            double value = NoiseField(pattern)[(z - job.CornerZ + margin) * noiseAcross + (x - job.CornerX + margin)];
            // The multiplier is applied after the clamp to 0 to 1.
            return GameMath.Clamp(pattern.State.nowbaseThickness + value, 0, 1) * pattern.State.nowThicknessMul;
        }

        // One sim's blend between its two patterns' cloud thickness at a tile.
        double BlendedCloudApproximation(WeatherSimulationRegion sim, bool isHeld, int x, int z) =>
            CloudApproximation(sim.NewWePattern, sim, isHeld, x, z) * sim.Weight
            + CloudApproximation(sim.OldWePattern, sim, isHeld, x, z) * (1 - sim.Weight);

        // One cell's cloud thickness at a tile: its own sim's where it is held, the
        // weighted blend of the held sims it stands in for otherwise.
        double BlendedTile(in RegionCell cell, int x, int z)
        {
            if (cell.Held != null)
            {
                return BlendedCloudApproximation(cell.Held, true, x, z);
            }
            double sum = 0;
            // Every cell that is not held had StandIns and StandInWeights set in Make, so both are
            // present here.
            for (int i = 0; i < cell.StandIns!.Length; i++)
            {
                sum += cell.StandInWeights![i] * BlendedCloudApproximation(cells[cell.StandIns[i]].Held!, false, x, z);
            }
            return sum;
        }
    }

    private const string LogPrefix = "[vspt] ";
    /// <summary>
    /// A Ring that still matches is rebuilt anyway after this many milliseconds.
    /// </summary>
    private const long RefreshMilliseconds = 4000;
    /// <summary>
    /// Minimum gap in milliseconds between checks against the game's reader.
    /// </summary>
    private const int Every300s = 300_000;
    /// <summary>
    /// Written only from the worker task; since Request starts no job while one runs, one task at a
    /// time touches these.
    /// </summary>
    private bool checkedOnce;
    private long checkedAt;

    /// <summary>One pattern's traits by its code, thin cloud mode and height multiple; nothing for no pattern.</summary>
    private static CloudWeather.Traits TraitsOf(WeatherPattern pattern) => pattern == null
        ? default
        : CloudWeather.PatternTraits(
            pattern.config?.Code,
            pattern.State?.nowThinCloudModeness ?? 0f,
            pattern.State?.nowHeightMul ?? 1f);

    /// <summary>The climate a sim's own climate map gives at a position, by the game's own GetClimateAt.</summary>
    private ClimateCondition? ClimateAt(WeatherSimulationRegion region, double posX, double posZ, int regionSize, BlockPos at)
    {
        var map = region.MapRegion?.ClimateMap;
        if (map == null || map.InnerSize <= 0)
        {
            return null;
        }
        double minX = region.regionX * (double)regionSize, minZ = region.regionZ * (double)regionSize;
        // Position within the region as a fraction, clamped below 1 to stay inside the map, then
        // scaled to map pixels; example: region 512, inner size 16, 256 blocks in gives 8.
        float localX = (float)(Math.Clamp((posX - minX) / regionSize, 0, 0.999) * map.InnerSize);
        float localZ = (float)(Math.Clamp((posZ - minZ) / regionSize, 0, 0.999) * map.InnerSize);
        int climate = map.GetUnpaddedColorLerped(localX, localZ);
        // Writes into the caller's BlockPos, the one Make reuses for every tile.
        at.X = (int)posX;
        at.Z = (int)posZ;
        return api.World.BlockAccessor.GetClimateAt(at, climate);
    }

    /// <summary>
    /// Floors rather than truncates, so a negative coordinate goes to the lower region: -1 over 512
    /// gives -1, where integer division gives 0.
    /// </summary>
    private static int FloorDiv(int a, int b) => (int)Math.Floor((double)a / b);

    private static double TileRandom(int x, int z)
    {
        // A fixed integer hash of the tile, cut to its low 16 bits and scaled into 0 to 1; the
        // same tile always gives the same value.
        uint h = (uint)(x * 374761393 + z * 668265263);
        h = (h ^ (h >> 13)) * 1274126177u;
        return ((h ^ (h >> 16)) & 0xffff) / (double)0xffff;
    }

    /// <summary>Compares a sample of the held tiles against the game's own weather reader and logs the average and the worst differences.</summary>
    private void Check(Job job, Ring ring)
    {
        var reader = new WeatherDataReaderPreLoad(api, weather);
        // The reader's tile cache is shifted back by the wind, as the field's noise was.
        var tileOffset = new Vec3i(-job.WindX, 0, -job.WindZ);
        int holds = 0;
        foreach (bool replaced in ring.Replaces)
        {
            holds += replaced ? 0 : 1;
        }
        // Every step-th held tile is measured; example: 1000 held tiles give step 2, so 500 are
        // measured, and under 400 held tiles all are.
        int step = Math.Max(1, holds / 400), sampled = 0;
        // Running sums, divided by the sample count for the averages in the log.
        double thicknessSum = 0, opaquenessSum = 0, reducersSum = 0;
        string worstPlace = "";
        double worstResult = -1;
        void Measure(int p)
        {
            if (ring.Replaces[p])
            {
                return;
            }
            int tileX = ring.CornerX + p % ring.Across, tileZ = ring.CornerZ + p / ring.Across;
            var pos = new Vec3d((double)tileX * job.TileSize, job.SeaLevel, (double)tileZ * job.TileSize);
            // The reader is prepared per position in turn: its neighbouring sims, its cloud tile
            // cache at the wind offset, then its blend at that position.
            reader.LoadAdjacentSims(pos);
            reader.EnsureCloudTileCacheIsFresh(tileOffset);
            reader.LoadLerp(pos);
            double thickness = GameMath.Clamp(reader.GetBlendedCloudThicknessAt(tileX, tileZ), 0, 1);
            double opaqueness = GameMath.Clamp(reader.GetBlendedCloudOpaqueness(), 0, 1);
            double thin = GameMath.Clamp(reader.GetBlendedThinCloudModeness(), 0, 1), undulating = GameMath.Clamp(reader.GetBlendedUndulatingCloudModeness(), 0, 1);
            int tile = p * Stride;
            double deltaThickness = Math.Abs(ring.Values[tile] - thickness), deltaOpaqueness = Math.Abs(ring.Values[tile + 1] - opaqueness);
            thicknessSum += deltaThickness;
            opaquenessSum += deltaOpaqueness;
            reducersSum += Math.Abs(ring.Values[tile + 2] - thin) + Math.Abs(ring.Values[tile + 3] - undulating);
            sampled++;
            // The worst tile is the one whose larger difference, in thickness or opaqueness, is
            // greatest.
            double mismatch = Math.Max(deltaThickness, deltaOpaqueness);
            if (mismatch > worstResult)
            {
                worstResult = mismatch;
                worstPlace = string.Create(
                    System.Globalization.CultureInfo.InvariantCulture,
                    $"tile ({tileX}, {tileZ}): thickness {ring.Values[tile]:F3} against {thickness:F3}, opaqueness {ring.Values[tile + 1]:F3} against {opaqueness:F3}, rain {reader.lerpRainCloudOverlay:F2}");
            }
        }
        int seen = 0;
        for (int p = 0; p < ring.Replaces.Length; p++)
        {
            // seen counts only held tiles, so the step runs over held tiles, not all tiles.
            if (!ring.Replaces[p] && seen++ % step == 0)
            {
                Measure(p);
            }
        }
        // With no held tile measured nothing is logged, which also avoids dividing by zero.
        if (sampled > 0)
            {
                api.Logger.Notification(LogPrefix + "Clouds: the far tiles' formula against the game's weather reader, on " + sampled + " held tiles: thickness off by " + (thicknessSum / sampled).ToString("F4", System.Globalization.CultureInfo.InvariantCulture) + " on average, opaqueness by " + (opaquenessSum / sampled).ToString("F4", System.Globalization.CultureInfo.InvariantCulture) + ", the two modes by " + (reducersSum / sampled).ToString("F4", System.Globalization.CultureInfo.InvariantCulture) + "; the worst, " + worstPlace + ".");
            }
    }

    /// <summary>A finished field: its corner, size and wind, Stride floats per tile, and whether each tile borrows from a region the client does not hold.</summary>
    public sealed record Ring(int CornerX, int CornerZ, int Across, int WindX, int WindZ, float[] Values, bool[] Replaces);

    /// <summary>What a field is made from, taken on the calling thread.</summary>
    private sealed record Job(int CornerX, int CornerZ, int Across, int WindX, int WindZ, int TileSize, int RegionSize, int SeaLevel, double TotalDays);

    /// <summary>One region around the footprint: its sim where the client holds it, the held sims it stands in for otherwise, and the values read or blended for it.</summary>
    private struct RegionCell
    {
        public WeatherSimulationRegion? Held;
        /// <summary>
        /// Indices into the cell array of the held cells blended, parallel to StandInWeights.
        /// </summary>
        public int[]? StandIns;
        public double[]? StandInWeights;
        /// <summary>
        /// The climate value from the region's map, or a blend of held ones; zero means none.
        /// </summary>
        public int Climate;
        public double Opaqueness;
        public double Brightness;
        public double Thin;
        public double Undulating;
        public double Towering;
        public double High;
        public double Thunder;
        public double ThunderLowestTemperature;
    }
}
