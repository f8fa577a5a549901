/*
 * Combines a composite texture's parts into one normal map, one surface map and, when it can, one
 * colour image. Build first checks every map against the unrotated source size. It then fills
 * default pixels and copies the base's own maps over them. Next it walks the overlays in name
 * order: normal-blend colours are alpha-blended into a running image, and replacing overlays
 * overwrite normal and surface pixels where their colour is at least half opaque. Only after all
 * blending does Rotate turn the three results by the name's rotation, so every overlay is laid in
 * source orientation.
 */
using System;
using System.Collections.Generic;

namespace VsRtx.Capture;

/// <summary>
/// Builds normal, surface and colour maps for a texture composed of several parts.
/// Overlays are laid over the base in the order they are named. Normal and cutout
/// overlays replace the base's normal and surface maps where they are mostly opaque.
/// </summary>
public static class CompositeBaker
{
    /// <summary>
    /// Blend mode codes as written in the name: only these two replace normal and surface pixels,
    /// and only BlendNormal is blended into the colour image.
    /// </summary>
    private const int BlendNormal = 0, BlendOverlayCutout = 8;
    private const byte FallbackRoughness = 217;                    // sRGB 217 = linear 0.725
    private const byte FallbackMetalRoughness = 140;
    /// <summary>Returns null when the part count doesn't match the name or a map doesn't have the
    /// source size. <paramref name="parts"/> aligns with <see cref="CompositeName.Parts"/>, base first.</summary>
    public static CompositeMaps Build(CompositeName name, IReadOnlyList<CompositePartMaps> parts,
        int width, int height, bool alwaysColour = false)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(parts);
        if (parts.Count != name.Parts.Count || parts.Count == 0) return null;

        // A quarter turn swaps the source's width and height.
        bool turned = name.Rotation == 90 || name.Rotation == 270;
        // Maps are checked and blended in the unrotated orientation, so a 32 by 16 request with
        // rotation 90 expects 16 by 32 source maps.
        int sourceWidth = turned ? height : width, sourceHeight = turned ? width : height;
        int pixels = sourceWidth * sourceHeight;
        // A null map passes Compatible, so only a present map of the wrong size rejects the whole
        // build.
        foreach (var part in parts)
            if (!Compatible(part.Normal, sourceWidth, sourceHeight)
                || !Compatible(part.Surface, sourceWidth, sourceHeight)) return null;

        byte[] normals = new byte[pixels * 4], surfaces = new byte[pixels * 4];
        bool authored = false;
        int imagesMissing = 0;
        // The base's maps are the starting point.
        CompositePartMaps baseMaps = parts[0];
        for (int i = 0; i < pixels; i++)
        {
            // Default pixel before any authored map: a flat tangent-space normal, and the first
            // two surface channels picked by the base's fallback flag.
            normals[i * 4] = 128; normals[i * 4 + 1] = 128; normals[i * 4 + 2] = 255; normals[i * 4 + 3] = 128;
            surfaces[i * 4] = baseMaps.MetalFallback ? FallbackMetalRoughness : FallbackRoughness;
            surfaces[i * 4 + 1] = baseMaps.MetalFallback ? (byte)255 : (byte)0;
            surfaces[i * 4 + 3] = 255;
        }
        // An authored base map overwrites every default pixel and marks the result as authored.
        if (baseMaps.Normal != null) { baseMaps.Normal.Pixels.AsSpan(0, pixels * 4).CopyTo(normals); authored = true; }
        if (baseMaps.Surface != null) { baseMaps.Surface.Pixels.AsSpan(0, pixels * 4).CopyTo(surfaces); authored = true; }
        // A colour image is only built on an opaque base colour of the source size.
        bool imageComplete = name.Alpha == 255 && baseMaps.Colour != null
            && Compatible(baseMaps.Colour, sourceWidth, sourceHeight);
        bool mightOverride = baseMaps.ColourIsOverride;
        // A copy, so blending overlays never writes into the base's own pixel array.
        byte[] composite = imageComplete ? baseMaps.Colour.Pixels.AsSpan(0, pixels * 4).ToArray() : null;
        for (int i = 1; i < parts.Count; i++)
        {
            var part = parts[i];
            int blend = name.Parts[i].BlendMode;
            bool replaces = blend == BlendNormal || blend == BlendOverlayCutout;
            mightOverride |= part.ColourIsOverride;
            // An overlay whose colour is missing or the wrong size also skips its normal and
            // surface replacement, because that colour's alpha is the replacement mask. Only the
            // missing ones are counted.
            if (part.Colour == null || !Compatible(part.Colour, sourceWidth, sourceHeight))
            {
                imagesMissing += part.Colour == null ? 1 : 0;
                // Without this overlay's colour the composite image can't be built.
                composite = null;
                continue;
            }
            // Only normal-blend overlays are composited into the colour image.
            if (composite != null && blend != BlendNormal) composite = null;
            byte[] colour = part.Colour.Pixels;
            for (int px = 0; px < pixels; px++)
            {
                int o = px * 4, alpha = colour[o + 3];
                if (composite != null && alpha > 0) Over(composite, o, colour, o);
                // Half opacity is the cut: alpha 128 replaces the pixel wholesale, while 127 keeps
                // what earlier parts left.
                if (replaces && alpha >= 128)
                {
                    if (part.Normal != null) part.Normal.Pixels.AsSpan(o, 4).CopyTo(normals.AsSpan(o));
                    if (part.Surface != null) part.Surface.Pixels.AsSpan(o, 4).CopyTo(surfaces.AsSpan(o));
                }
            }
            authored |= replaces && (part.Normal != null || part.Surface != null);
        }

        return new CompositeMaps
        {
            Normal = Rotate(normals, sourceWidth, sourceHeight, name.Rotation, tangentVectors: true),
            Surface = Rotate(surfaces, sourceWidth, sourceHeight, name.Rotation, tangentVectors: false),
            // The colour image is returned when a part overrides colour or one is asked for.
            Colour = composite != null && (mightOverride || alwaysColour)
                ? Rotate(composite, sourceWidth, sourceHeight, name.Rotation, tangentVectors: false) : null,
            Authored = authored,
            OverlaysWithoutImage = imagesMissing,
        };
    }

    /// <summary>Rotates an RGBA image by a multiple of 90 degrees. With <paramref name="tangentVectors"/>
    /// the first two channels are turned as a vector as well.</summary>
    public static byte[] Rotate(byte[] pixels, int width, int height, int rotation, bool tangentVectors)
    {
        ArgumentNullException.ThrowIfNull(pixels);
        // Rotation 0 returns the input array itself rather than a copy.
        if (rotation == 0) return pixels;
        bool swap = rotation == 90 || rotation == 270;
        int outWidth = swap ? height : width, outHeight = swap ? width : height;
        byte[] result = new byte[pixels.Length];
        for (int y = 0; y < outHeight; y++)
            for (int x = 0; x < outWidth; x++)
            {
                // Each output pixel looks up its source pixel, and any rotation other than 90 or
                // 180 takes the last arm as 270. For a 2 by 1 source at 90 degrees, output (0,0)
                // reads source (1,0) and output (0,1) reads source (0,0).
                var (sx, sy) = rotation switch
                {
                    90 => (width - 1 - y, x),
                    180 => (width - 1 - x, height - 1 - y),
                    _ => (y, height - 1 - x),
                };
                int source = (sy * width + sx) * 4, target = (y * outWidth + x) * 4;
                pixels.AsSpan(source, 4).CopyTo(result.AsSpan(target));
                // The first two channels are taken as a vector centred on 128 and turned with the
                // image: at 90 degrees, u 200 and v 128 become 128 and 200.
                if (tangentVectors)
                {
                    byte u = pixels[source], v = pixels[source + 1];
                    (result[target], result[target + 1]) = rotation switch
                    {
                        90 => (Negate(v), u),
                        180 => (Negate(u), Negate(v)),
                        _ => (v, Negate(u)),
                    };
                }
            }
        return result;
    }

    // 128 maps to itself, so a flat normal stays flat.
    private static byte Negate(byte value) => (byte)Math.Clamp(256 - value, 1, 255);

    /// <summary>Blends an overlay pixel onto the running image with the overlay's alpha.</summary>
    private static void Over(byte[] under, int u, byte[] over, int o)
    {
        // Straight-alpha over: an overlay of alpha 128 on an opaque pixel gives alpha 128 + 127 =
        // 255, and a channel of 200 over 100 becomes (25600 + 12700) / 255 = 150.
        int alpha = over[o + 3], baseAlpha = under[u + 3];
        int blended = alpha + baseAlpha * (255 - alpha) / 255;
        // Both pixels are fully transparent, so the under pixel stays as it is and no division by
        // zero occurs.
        if (blended == 0) return;
        for (int channel = 0; channel < 3; channel++)
        {
            int value = (over[o + channel] * alpha + under[u + channel] * baseAlpha * (255 - alpha) / 255) / blended;
            under[u + channel] = (byte)Math.Clamp(value, 0, 255);
        }
        under[u + 3] = (byte)blended;
    }

    /// <summary>
    /// Null counts as compatible, and &amp;&amp; binds tighter than ||, so a present image must
    /// match both dimensions.
    /// </summary>
    private static bool Compatible(RgbaImage image, int sourceWidth, int sourceHeight)
        => image == null || image.Width == sourceWidth && image.Height == sourceHeight;
}
