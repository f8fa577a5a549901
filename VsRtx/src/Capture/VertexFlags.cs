/*
 * Reads fields out of the packed 32-bit vertex flags word with shifts and masks, and packs a
 * normal back into it. Several ranges overlap: wind mode covers bits 25..28 and wind data 29..31,
 * while the liquid flags read bits 27 and 31 of the same word. Reflective vertices reuse the wind
 * data bits as their mode, so callers must know which kind of vertex they hold before reading
 * these fields.
 */
using System.Numerics;

namespace VsRtx.Capture;

/// <summary>
/// Decoding and encoding of the renderer's packed per-vertex flags.
/// </summary>
public static class VertexFlags
{
    /// <summary>Glow level, 0..255 (bits 0..7).</summary>
    public static int GlowLevel(int flags) => flags & 0xFF;

    /// <summary>Z offset 0..7 (bits 8..10).</summary>
    public static int ZOffset(int flags) => (flags >> 8) & 0x7;

    /// <summary>Reflective vertex (bit 11).</summary>
    public static bool IsReflective(int flags) => (flags & (1 << 11)) != 0;

    /// <summary>LOD0 flag (bit 12).</summary>
    public static bool IsLod0(int flags) => (flags & (1 << 12)) != 0;

    /// <summary>
    /// Surface normal, reconstructed from the sign+magnitude fields: axis X = bits 14..16 (sign bit 13), Y = bits 18..20
    /// (sign 17), Z = bits 22..24 (sign 21), value = magnitude/7, negated when the sign bit is set; normalized, or zero.
    /// </summary>
    public static Vector3 Normal(int flags)
    {
        // Axis values are in sevenths, so a decoded vector is only roughly unit length until
        // normalised; an all-zero field is returned as zero, avoiding the NaN that normalising a
        // zero vector produces.
        var n = new Vector3(Axis(flags, 13), Axis(flags, 17), Axis(flags, 21));
        return n == Vector3.Zero ? Vector3.Zero : Vector3.Normalize(n);
    }

    /// <summary>
    /// Wind mode, bits 25..28.
    /// </summary>
    public static int WindMode(int flags) => (flags >> 25) & 0xF;

    /// <summary>Wind data, bits 29..31; reflective vertices use these bits for their mode instead.</summary>
    public static int WindData(int flags) => (flags >> 29) & 0x7;

    /// <summary>
    /// The reflective mode (bits 29..31), or -1 for a non-reflective vertex, whose <see cref="WindData"/> is wind data instead.
    /// </summary>
    public static int ReflectiveMode(int flags) => IsReflective(flags) ? WindData(flags) : -1;

    /// <summary>Lava flag, bit 27.</summary>
    public static bool LiquidIsLava(int flags) => (flags & (1 << 27)) != 0;

    /// <summary>Sky-exposure flag, bit 31.</summary>
    public static bool LiquidExposedToSky(int flags) => (flags & (1 << 31)) != 0;

    /// <summary>The inverse of <see cref="Normal"/>: magnitude in sevenths, rounded, sign bit set where an axis is negative.</summary>
    public static int PackNormal(Vector3 normal) => PackAxis(normal.X, 13) | PackAxis(normal.Y, 17) | PackAxis(normal.Z, 21);

    private static float Axis(int flags, int signBit)
    {
        // The magnitude is the three bits just above the sign bit; a clear sign with magnitude 7
        // gives 1.0.
        int magnitude = (flags >> (signBit + 1)) & 0x7;
        return ((flags >> signBit & 1) != 0 ? -magnitude : magnitude) / 7f;
    }

    private static int PackAxis(float value, int signBit)
    {
        // Magnitudes are clamped to 0..1 and rounded to sevenths with MathF.Round's default even
        // rounding, so -0.5 gives 3.5, rounded to 4, with the sign set. A value that rounds to
        // zero never sets the sign bit, so -0.01 packs the same as 0.
        int magnitude = (int)MathF.Round(Math.Clamp(MathF.Abs(value), 0, 1) * 7);
        return (value < 0 && magnitude > 0 ? 1 : 0) << signBit | magnitude << (signBit + 1);
    }
}
