/*
 * Turns temperature, rainfall, height and position into a linear tint by reading colour maps
 * packed into ints. At reads the climate map at temperature and rainfall. When a season map is
 * given, it also reads that map at a noise-shifted column and a noise-driven row, then blends by a
 * weight from temperature and height. Pixel handles the padded lookup and sRGB decoding, and
 * ValueNoise supplies the smooth noise behind both season coordinates.
 */
using System;

namespace VsRtx.Scene;

/// <summary>
/// A colour map: its pixels, its outer size, and the padding ring around the usable area.
/// </summary>
public sealed record FarColourMap(int[] Pixels, int OuterWidth, int OuterHeight, int Padding);

/// <summary>
/// Climate and seasonal tints read from colour maps.
/// </summary>
public static class FarTint
{
    /// <summary>
    /// The tint at a point: the climate map's pixel for its temperature and rainfall, blended towards
    /// the season map's pixel by a temperature- and height-driven weight. The season map is read at
    /// <paramref name="seasonRel"/> shifted by noise, and at a noisy row; leaves use finer noise and
    /// may be offset per tree.
    /// </summary>
    public static FarRgb At(
        FarColourMap? climate, FarColourMap? season,
        bool leaves, int temperatureByte, int rainfallByte,
        float x, float y, float z, float seasonRel, float seaLevel,
        int treeOffset = 0)
    {
        // Clamping keeps u and v just inside the map, so byte 255 still reads the last usable
        // column.
        var u = Math.Clamp(temperatureByte / 255f, 0.001f, 0.999f);
        var v = Math.Clamp(rainfallByte / 255f, 0.001f, 0.999f);

        var tint = new FarRgb(1f, 1f, 1f);
        if (climate is not null)
        {
            tint = Pixel(climate, u, v);
        }

        if (season is null)
        {
            return tint;
        }

        // Two octaves, each in 0..1, so the sum lies in 0..2.
        var noise = ValueNoise(x, y, z) + ValueNoise(x / 2f, y / 2f, z / 2f);
        float climateStr;
        if (leaves)
        {
            if (treeOffset != 0)
            {
                // treeOffset 7 adds 1.25 and treeOffset 1 adds about -0.89; 0 adds nothing.
                noise += (treeOffset / 7f - 0.5f) * 2.5f;
            }

            // Leaves divide by 6 and 2 rather than 24 and 12, so their row changes over fewer
            // blocks.
            climateStr = (ValueNoise(x / 6f, y / 6f, z / 6f) + ValueNoise(x / 2f, y / 2f, z / 2f) - 0.55f) * 1.25f;
        }
        else
        {
            climateStr = (ValueNoise(x / 24f, y / 24f, z / 24f) + ValueNoise(x / 12f, y / 12f, z / 12f) - 0.55f) * 1.25f;
        }

        var mapHeight = season.OuterHeight - 2 * season.Padding;
        // The noise moves the season column by at most 0.05 either way: seasonRel 0.5 with noise 2
        // reads 0.55.
        var seasonColumn = Math.Clamp(seasonRel + noise / 40f, 0.01f, 0.99f);
        // Keeps the row between half a pixel and 15.5 pixels down the usable height.
        var seasonRow = Math.Clamp(climateStr, 0.5f / mapHeight, 15.5f / mapHeight);
        // Temperature on a 0..255 scale plus 1.5 per block above sea level: byte 100 at 20 blocks
        // up gives 130.
        var i = u * 255f + Math.Max(0f, (y - seaLevel) * 1.5f);

        // At i = 0, k is 0.5 - 1/2.3 + 0.25, about 0.32; near i = 130 it is about 0.93; at i = 255
        // the last term pushes it below 0 and it clamps to 0.
        var k = Math.Clamp(
            0.5f - (MathF.Cos(i / 42f) / 2.3f) + (Math.Max(0f, 128f - i) / 256f / 2f) - (Math.Max(0f, i - 130f) / 200f), 0f, 1f);
        // With no weight the season map adds nothing, and the climate tint is returned alone.
        if (k <= 0)
        {
            return tint;
        }

        return FarRgb.Lerp(tint, Pixel(season, seasonColumn, seasonRow), k);
    }

    /// <summary>The map's pixel at u along its width and v down its height, inside the padding.</summary>
    private static FarRgb Pixel(FarColourMap map, float u, float v)
    {
        var mapWidth = map.OuterWidth - 2 * map.Padding;
        var mapHeight = map.OuterHeight - 2 * map.Padding;
        // Coordinates are scaled over the inner area and then shifted past the padding ring.
        var x = Math.Clamp((int)(u * mapWidth), 0, mapWidth - 1) + map.Padding;
        var y = Math.Clamp((int)(v * mapHeight), 0, mapHeight - 1) + map.Padding;
        var pixel = map.Pixels[(y * map.OuterWidth) + x];
        // The lowest byte is red, the next green and the third blue; the top byte is ignored.
        var r = (byte)(pixel & 0xFF);
        var g = (byte)((pixel >> 8) & 0xFF);
        var b = (byte)((pixel >> 16) & 0xFF);

        return new FarRgb(FarRgb.FromSrgb(r), FarRgb.FromSrgb(g), FarRgb.FromSrgb(b));
    }

    /// <summary>A value noise in 0..1, after the shaders' noise.</summary>
    public static float ValueNoise(float px, float py, float pz)
    {
        // Smoothstep weights give the noise a zero slope at every lattice point.
        float SmoothSmooth(float t) => t * t * (3 - (2 * t));
        float Frac(float n) => n - MathF.Floor(n);
        float Perm(float v)
        {
            var p = ((v * 34) + 1) * v;
            return p - (MathF.Floor(p * (1f / 289f)) * 289f);
        }

        var cx = MathF.Floor(px);
        var cy = MathF.Floor(py);
        var cz = MathF.Floor(pz);
        var sx = SmoothSmooth(px - cx);
        var sy = SmoothSmooth(py - cy);
        var sz = SmoothSmooth(pz - cz);
        var x0 = cx;
        var x1 = cx + 1;
        var y0 = cy;
        var y1 = cy + 1;
        var a0 = Perm(x0);
        var b0 = Perm(x1);
        var a1 = Perm(a0 + y0);
        var b1 = Perm(b0 + y0);
        var a2 = Perm(a0 + y1);
        var b2 = Perm(b0 + y1);
        // Each of the eight cube corners gets a value from chained Perm hashes of its cell
        // coordinates, with Frac keeping it in 0..1.
        var na = Frac(Perm(a1 + cz) / 41);
        var nb = Frac(Perm(b1 + cz) / 41);
        var nc = Frac(Perm(a2 + cz) / 41);
        var nd = Frac(Perm(b2 + cz) / 41);
        var ne = Frac(Perm(a1 + cz + 1) / 41);
        var nf = Frac(Perm(b1 + cz + 1) / 41);
        var ng = Frac(Perm(a2 + cz + 1) / 41);
        var nh = Frac(Perm(b2 + cz + 1) / 41);
        // Blends along z, then x, then y; each step is a convex mix, so the result stays in 0..1.
        var n00 = ne * sz + na * (1 - sz);
        var n10 = nf * sz + nb * (1 - sz);
        var n01 = ng * sz + nc * (1 - sz);
        var n11 = nh * sz + nd * (1 - sz);
        return (n11 * sx + n01 * (1 - sx)) * sy + (n10 * sx + n00 * (1 - sx)) * (1 - sy);
    }
}
