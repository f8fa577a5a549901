/*
 * Chooses one fully opaque texel of an RGBA image by its brightness rank and converts texel
 * positions into texture coordinates inside a given UV rectangle.
 */
using VsRtx.Capture;

namespace VsRtx.Scene;

/// <summary>
/// Picks a representative texel from an image and maps it to a texture coordinate.
/// </summary>
public static class FarTexel
{
    /// <summary>
    /// The opaque texel whose luma sits at <paramref name="percentile"/> among all opaque texels,
    /// ties broken by position; <c>null</c> when the image has no opaque texel.
    /// </summary>
    public static (int X, int Y)? Pick(RgbaImage image, float percentile)
    {
        ArgumentNullException.ThrowIfNull(image);
        var texels = new List<(float Luma, int Index)>();
        var pixels = image.Pixels;
        for (int index = 0; index < image.Width * image.Height; index++)
        {
            int o = index * 4;
            // Only texels with alpha exactly 255 count; partly transparent ones are skipped.
            if (pixels[o + 3] != 0xff) continue;
            // Luma uses the Rec. 709 weights on the raw 0..255 channels, so it also runs 0..255.
            texels.Add((0.2126f * pixels[o] + 0.7152f * pixels[o + 1] + 0.0722f * pixels[o + 2], index));
        }
        if (texels.Count == 0) return null;
        // Breaking ties by index makes the pick repeatable even when many texels share a luma.
        texels.Sort((a, b) => a.Luma != b.Luma ? a.Luma.CompareTo(b.Luma) : a.Index.CompareTo(b.Index));
        // With 5 opaque texels and percentile 0.5 the rank is round(0.5 × 4) = 2, the median;
        // percentiles outside 0..1 are clamped first.
        int at = texels[(int)MathF.Round(Math.Clamp(percentile, 0f, 1f) * (texels.Count - 1))].Index;
        // Pixels are row-major, so index 37 in a 16-wide image gives x 5, y 2.
        return (at % image.Width, at / image.Width);
    }

    /// <summary>
    /// The texture coordinate of a texel's centre within the rectangle (<paramref name="u1"/>, <paramref name="v1"/>)..(<paramref name="u2"/>, <paramref name="v2"/>).
    /// </summary>
    public static (float U, float V) Uv(float u1, float v1, float u2, float v2, int width, int height, int x, int y) =>
        (u1 + (x + 0.5f) / width * (u2 - u1), v1 + (y + 0.5f) / height * (v2 - v1));
}
