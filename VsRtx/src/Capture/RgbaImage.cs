/*
 * Holds a decoded image as four bytes per texel, red, green, blue and alpha, and refuses pixel
 * data whose length does not match its size.
 */
using System;

namespace VsRtx.Capture;

/// <summary>A decoded RGBA image.</summary>
public sealed class RgbaImage
{
    /// <summary>
    /// Initializes a new instance of the <see cref="RgbaImage"/> class.
    /// </summary>
    /// <param name="width">The image width in texels.</param>
    /// <param name="height">The image height in texels.</param>
    /// <param name="pixels">The RGBA pixel data.</param>
    public RgbaImage(int width, int height, byte[] pixels)
    {
        ArgumentNullException.ThrowIfNull(pixels);
        // The array must hold exactly four bytes per texel, so a 2 by 3 image needs 24.
        if (pixels.Length != width * height * 4)
            throw new ArgumentException("The pixel data does not match the size.", nameof(pixels));

        Width = width;
        Height = height;
        // The array is kept by reference, so later writes to it show through Pixels.
        Pixels = pixels;
    }

    /// <summary>Gets the image width in texels.</summary>
    public int Width { get; }

    /// <summary>Gets the image height in texels.</summary>
    public int Height { get; }

    /// <summary>Gets the RGBA byte data.</summary>
    public byte[] Pixels { get; }
}
