/*
 * Builds a side-by-side diagnostic image from three inputs that share one size: the game's own
 * RGBA frame, the path-traced PNG and the path-traced RGBE file. It writes the result twice, as an
 * 8-bit sRGB PNG and as a gain-map JPEG. The left half comes from the game frame and the right
 * half from the trace. A drawn overlay with a divider and two labels is blended over both outputs
 * in linear light. The same split column and overlay serve both outputs, so the PNG and the JPEG
 * base image match pixel for pixel.
 */
using System;
using System.IO;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using SkiaSharp;

namespace VsRtx.Scene;

/// <summary>A diagnostic photo: the game as it is rendered on the left, ray-traced on the right.</summary>
/// <remarks>Ray-traced light is linear; the game's image is already encoded by its gamma curve, so the
/// game's half is decoded before it is joined and everything is encoded by the same curve once.</remarks>
internal static class ComparisonShot
{
    private static readonly SKColor NvidiaGreen = new(118, 185, 0);

    /// <summary>
    /// Reads basePath plus ".hdr" and ".png" and writes basePath plus "-compare.png" and
    /// "-compare.jpg". The vanilla array must be tightly packed RGBA at the size stored in the HDR
    /// file.
    /// </summary>
    public static void Write(string basePath, byte[] vanilla, int quality = 90)
    {
        var (width, height, rgbe) = GainMapJpeg.ReadRgbe(basePath + ".hdr");
        var rtx = GainMapJpeg.ReadRgba(basePath + ".png", width, height);
        if (vanilla.Length != width * height * 4)
        {
            throw new InvalidDataException("The vanilla shot is not the photo's size.");
        }

        var overlay = DrawOverlay(width, height);
        // Columns below split use the game frame. For example, a width of 1919 gives a split of
        // 959, so columns 0 to 958 are vanilla.
        int split = width / 2;
        var toLinear = GainMapJpeg.SrgbToLinear;
        var sdr = new byte[width * height * 4];
        // Each row writes only its own bytes of sdr, so rows can run in parallel without locking.
        Parallel.For(0, height, (y) =>
        {
            for (int x = 0; x < width; x++)
            {
                int at = (y * width + x) * 4;
                byte[] shot = x < split ? vanilla : rtx;
                float coverage = overlay[at + 3] / 255f;
                for (int c = 0; c < 3; c++)
                {
                    float scene = toLinear[shot[at + c]];
                    // The overlay is premultiplied, so dividing by coverage restores the straight
                    // colour. For example, 100 at coverage 0.5 becomes 200. Where coverage is 0
                    // the mark is weighted by 0 and has no effect.
                    float mark = coverage > 0 ? toLinear[Math.Min(255, (int)MathF.Round(overlay[at + c] / coverage))] : 0;
                    // The blend is done in linear light and then encoded once, which keeps the
                    // game half from being gamma-encoded twice.
                    sdr[at + c] = ToSrgb(scene + (mark - scene) * coverage);
                }

                sdr[at + 3] = 255;
            }
        });
        WritePng(sdr, width, height, basePath + "-compare.png");

        // The callback fills rgb with linear light for a row-major pixel index. The left half is
        // decoded from the vanilla bytes and the right half is taken from the RGBE data, so the
        // traced half keeps values above 1. The overlay is then blended the same way as in the
        // PNG.
        GainMapJpeg.Encode(sdr, width, height, (int pixel, Span<float> rgb) =>
        {
            int x = pixel % width;
            int at = pixel * 4;
            if (x < split)
            {
                rgb[0] = toLinear[vanilla[at]];
                rgb[1] = toLinear[vanilla[at + 1]];
                rgb[2] = toLinear[vanilla[at + 2]];
            }
            else
            {
                GainMapJpeg.HdrFromRgbe(rgbe, pixel, rgb);
            }

            float coverage = overlay[at + 3] / 255f;
            if (coverage > 0)
            {
                for (int c = 0; c < 3; c++)
                {
                    float mark = toLinear[Math.Min(255, (int)MathF.Round(overlay[at + c] / coverage))];
                    rgb[c] += (mark - rgb[c]) * coverage;
                }
            }
        }, basePath + "-compare.jpg", quality);
    }

    /// <summary>The label tabs and dividing line, as premultiplied sRGB with opacity where they sit.</summary>
    private static byte[] DrawOverlay(int width, int height)
    {
        using var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul));
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.Transparent);
            // Sizes scale with the image height. For example, a height of 1080 gives a tab of 59,
            // an inset of 32 and a line weight of 2, since 1080/540 is 2 and the weight is never
            // below 2.
            float tab = MathF.Round(height * 0.055f);
            float inset = MathF.Round(height * 0.03f);
            float weight = MathF.Max(2, MathF.Round(height / 540f));

            using (var paint = new SKPaint { Color = SKColors.Black, IsAntialias = true })
            {
                // The divider is centred on width/2, which is the same column as split.
                canvas.DrawRect(width / 2 - weight / 2, 0, weight, height, paint);

                // The second family is used only when the first lookup returns null.
                using var face = SKTypeface.FromFamilyName("Bahnschrift", SKFontStyleWeight.Bold, SKFontStyleWidth.SemiCondensed, SKFontStyleSlant.Upright)
                    ?? SKTypeface.FromFamilyName("Arial", SKFontStyle.Bold);
                using var font = new SKFont(face!, tab * 0.6f) { Edging = SKFontEdging.Antialias, Subpixel = true };
                Label(canvas, font, "PATH TRACING ", "OFF", SKColors.White.WithAlpha(200), tab, inset, inset, alignRight: false);
                Label(canvas, font, "PATH TRACING ", "ON", NvidiaGreen, tab, width - inset, inset, alignRight: true);
            }
        }

        var pixels = new byte[width * height * 4];
        // The bitmap's rows are packed at width*4 bytes, so one block copy yields the
        // premultiplied RGBA layout that Write indexes with (y*width+x)*4.
        Marshal.Copy(bitmap.GetPixels(), pixels, 0, pixels.Length);
        return pixels;
    }

    private static void Label(SKCanvas canvas, SKFont font, string first, string second, SKColor secondColour, float tab, float x, float y, bool alignRight)
    {
        float padding = tab * 0.42f;
        float firstWidth = font.MeasureText(first);
        float secondWidth = font.MeasureText(second);
        // The tab holds both words back to back with equal padding at each end. When alignRight is
        // set, x is the tab's right edge.
        float width = padding * 2 + firstWidth + secondWidth;
        float left = alignRight ? x - width : x;

        using var paint = new SKPaint { Color = SKColors.Black.WithAlpha(165), IsAntialias = true };
        canvas.DrawRoundRect(new SKRect(left, y, left + width, y + tab), tab * 0.12f, tab * 0.12f, paint);

        // Adding half the cap height to the tab's middle centres capital letters vertically in the
        // tab.
        float baseline = y + tab / 2f + font.Metrics.CapHeight / 2f;
        using var textPaint = new SKPaint { Color = SKColors.White, IsAntialias = true };
        using var secondPaint = new SKPaint { Color = secondColour, IsAntialias = true };
        canvas.DrawText(first, left + padding, baseline, SKTextAlign.Left, font, textPaint);
        canvas.DrawText(second, left + padding + firstWidth, baseline, SKTextAlign.Left, font, secondPaint);
    }

    private static byte ToSrgb(float linear)
    {
        float clamped = Math.Clamp(linear, 0, 1);
        // This is the standard piecewise sRGB encoding: linear below the small threshold and a
        // 1/2.4 power curve above it. Values outside 0 to 1 are clamped first.
        float encoded = clamped <= 0.0031308f ? clamped * 12.92f : 1.055f * MathF.Pow(clamped, 1f / 2.4f) - 0.055f;
        return (byte)Math.Clamp((int)MathF.Round(encoded * 255), 0, 255);
    }

    private static void WritePng(byte[] rgba, int width, int height, string path)
    {
        var info = new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Opaque, SKColorSpace.CreateSrgb());
        // The array is pinned so that its address stays fixed while Skia reads it through the
        // pixmap. The handle is always freed in finally.
        var pin = GCHandle.Alloc(rgba, GCHandleType.Pinned);
        try
        {
            using var pixmap = new SKPixmap(info, pin.AddrOfPinnedObject(), width * 4);
            using var encoded = pixmap.Encode(SKEncodedImageFormat.Png, 100) ?? throw new InvalidDataException("Skia could not encode a PNG.");
            File.WriteAllBytes(path, encoded.ToArray());
        }
        finally
        {
            pin.Free();
        }
    }
}
