/*
 * Defines the small value records that far terrain is described with: a linear RGB colour with
 * component-wise arithmetic and sRGB conversion, a crown given as an ellipsoid standing on its
 * column's ground, and the look of one column, meaning its unshaded top colour, tint and soil
 * flags, and optional overview samples.
 */
using System;
using System.Collections.Concurrent;
using System.Numerics;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace VsRtx.Scene;

/// <summary>
/// The colour an integer cell hash settles on, the same stone on every pass
/// of the colour and the normals.
/// </summary>
public readonly record struct FarRgb(float R, float G, float B)
{
    /// <summary>
    /// The component-wise product applies one colour as a tint or filter over another.
    /// </summary>
    public static FarRgb operator *(FarRgb a, FarRgb b) => new(a.R * b.R, a.G * b.G, a.B * b.B);
    public static FarRgb operator *(FarRgb a, float s) => new(a.R * s, a.G * s, a.B * s);
    public static FarRgb operator +(FarRgb a, FarRgb b) => new(a.R + b.R, a.G + b.G, a.B + b.B);

    /// <summary>
    /// A t of 0 gives a and 1 gives b; t is not clamped, so values outside 0 to 1 extrapolate.
    /// </summary>
    public static FarRgb Lerp(FarRgb a, FarRgb b, float t) => a * (1f - t) + b * t;

    public static float FromSrgb(byte value)
    {
        var c = value / 255f;
        // This is the standard sRGB decode: byte 128 gives 0.502 and then about 0.216 linear.
        return c <= 0.04045f ? c / 12.92f : MathF.Pow((c + 0.055f) / 1.055f, 2.4f);
    }

    public static byte ToSrgb(float linear)
    {
        // Input is clamped to 0 to 1 before encoding, so overbright or negative values saturate,
        // and the result is rounded to the nearest byte.
        var c = Math.Clamp(linear, 0f, 1f);
        var s = c <= 0.0031308f ? c * 12.92f : 1.055f * MathF.Pow(c, 1f / 2.4f) - 0.055f;
        return (byte)Math.Clamp((int)MathF.Round(s * 255f), 0, 255);
    }
}

/// <summary>
/// One far column's crown as far shade sees it: an ellipsoid hanging off the
/// top of its own column, reported even when it leans over the one in front,
/// which must not acquire a shadow the chunk beside it never had.
/// </summary>
public readonly record struct FarCrown(
    float X,
    float Z,
    float Ground,
    float Radius,
    float Height);

/// <summary>
/// How one far column shows itself: the top read without shade, the wetness
/// that darkens and saturates it, and whether the cell wears soil as its side.
/// </summary>
public readonly record struct FarLook(
    FarRgb Top,
    bool Tinted,
    bool Soil,
    /// <summary>
    /// The overview's values at this cell's row and the four columns beside
    /// it, sampled where they were captured: dead ground must not become the
    /// one part of this grid that ignores them. Null when there is no
    /// overview to read (tests, and grids built without one).
    /// </summary>
    FarRgb[] Samples = null);
