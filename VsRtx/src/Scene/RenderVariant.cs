/*
 * Pick chooses which alternate to draw. Key ORs that number, clamped to 0..127, into a plain key
 * at bit 33 and above: variant 5 adds 5 × 2^33 = 42,949,672,960, and variant 0 leaves the key
 * unchanged.
 */
using System;

namespace VsRtx.Scene;

/// <summary>
/// Which of a block's alternate renderings is drawn, and the key that tells them apart.
/// </summary>
internal static class RenderVariant
{
    public const string Attribute = "renderVariant";

    /// <summary>The highest variant that fits in the key.</summary>
    public const int MaxKeyed = 127;

    /// <summary>
    /// The temporary choice if there is one, else the stored one; 0 when it is not one of
    /// the alternates.
    /// </summary>
    public static int Pick(int? temporary, int stored, int alternates)
    {
        int variant = temporary ?? stored;
        // Valid variants run from 1 to the lower of the alternate count and 127: with 3
        // alternates, 2 is kept while 4 and 0 both give 0.
        if (variant < 1 || variant > Math.Min(alternates, MaxKeyed))
            return 0;

        return variant;
    }

    /// <summary>The plain key with the variant in the bits from 33 up.</summary>
    public static long Key(long plain, int variant)
        => plain | (long)Math.Clamp(variant, 0, MaxKeyed) << 33;
}
