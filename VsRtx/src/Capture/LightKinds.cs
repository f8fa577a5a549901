/*
 * Maps a block texture's domain and path to a drawn-in light kind, lists glowing rectangles on a
 * 32-texel grid for a few textures, and scales such a rectangle into an entry's pixel rect via
 * InEntry.
 */
using System;
using System.Collections.Generic;

namespace VsRtx.Capture;

/// <summary>
/// Drawn-in light sources within a scene material's image.
/// </summary>
public static class LightKinds
{
    /// <summary>
    /// Shift and mask for a three-bit field at bit 24.
    /// </summary>
    public const int FlagShift = 24;
    public const uint FlagMask = 0x7;

    /// <summary>
    /// Grid size that region coordinates use; InEntry divides by it.
    /// </summary>
    public const int SheetTexels = 32;

    /// <summary>
    /// Regions returns these same array instances on every call.
    /// </summary>
    private static readonly LightKindRegion[] CandleRegions =
        [ new(LightKind.Candle, 1, 1, 1, 1) ];

    private static readonly LightKindRegion[] FireRegions =
        [ new(LightKind.Fire, 28, 28, 4, 4) ];

    public static LightKind Of(string domain, string path)
    {
        ArgumentNullException.ThrowIfNull(domain);
        ArgumentNullException.ThrowIfNull(path);

        // Domain matches ignoring case; the paths below compare ordinally and case-sensitively.
        if (!string.Equals(domain, "game", StringComparison.OrdinalIgnoreCase))
        {
            return LightKind.None;
        }

        // Exact paths are tried before prefixes; block/wood/torch/oak becomes Torch, but
        // block/wood/torch without the trailing slash gives None.
        return path switch
        {
            "block/candle" =>
                LightKind.Candle,
            "block/fire" or "block/wood/firepit/fire" =>
                LightKind.Fire,
            "block/metal/paperlantern_on" =>
                LightKind.Lantern,
            _ when path.StartsWith(
                "block/wood/torch/",
                StringComparison.Ordinal) =>
                LightKind.Torch,
            _ when path.StartsWith(
                "block/metal/lantern/",
                StringComparison.Ordinal) =>
                LightKind.Lantern,
            _ => LightKind.None,
        };
    }

    /// <summary>
    /// The lit regions within an entry's own image.
    /// </summary>
    public static IReadOnlyList<LightKindRegion> Regions(
        string domain,
        string path)
    {
        ArgumentNullException.ThrowIfNull(domain);
        ArgumentNullException.ThrowIfNull(path);

        if (!string.Equals(domain, "game", StringComparison.OrdinalIgnoreCase))
        {
            return System.Array.Empty<LightKindRegion>();
        }

        // Only these two exact paths have regions; every other path, even one that Of classes as a
        // light, gets an empty list.
        return path switch
        {
            "block/candle" => CandleRegions,
            "block/fire" => FireRegions,
            _ => System.Array.Empty<LightKindRegion>(),
        };
    }

    /// <summary>
    /// Where a region's glow falls in an entry rect.
    /// </summary>
    public static (int X, int Y, int Width, int Height) InEntry(
        LightKindRegion region,
        int x0,
        int y0,
        int width,
        int height)
    {
        // Integer division truncates: region (28,28,4,4) in a 64-wide entry at x0 100 gives left
        // 156, right 164, width 8.
        int left =
            x0 + (region.X * width) / SheetTexels;

        int top =
            y0 + (region.Y * height) / SheetTexels;

        int right =
            x0 +
            ((region.X + region.Width) * width) / SheetTexels;

        int bottom =
            y0 +
            ((region.Y + region.Height) * height) / SheetTexels;

        // A zero span is widened to one pixel, then capped at the entry's right edge; region
        // (1,1,1,1) in a 3-wide entry gives left x0 and width 1.
        int w =
            System.Math.Clamp(
                System.Math.Max(right - left, 1),
                0,
                (x0 + width) - left);

        int h =
            System.Math.Clamp(
                System.Math.Max(bottom - top, 1),
                0,
                (y0 + height) - top);

        return (left, top, w, h);
    }
}

/// <summary>
/// A rectangle within one material sheet, in 32x32 terms.
/// </summary>
public readonly record struct LightKindRegion(
    LightKind Kind,
    int X,
    int Y,
    int Width,
    int Height);
