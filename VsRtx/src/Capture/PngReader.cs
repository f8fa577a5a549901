/*
 * Decodes PNG data into an RgbaImage, with Read opening a file and passing the open stream to the
 * Read overload that takes a stream. The helpers follow the PNG format's decoding steps. PassSize
 * gives the pixel size of each Adam7 pass and RowBytes the byte length of a scanline. Unfilter
 * undoes each scanline's filter in place. Pixel turns the samples of one pixel, by colour type and
 * bit depth, into four RGBA bytes, using the palette and transparency data it is given.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;

namespace VsRtx.Capture;

/// <summary>Decodes PNG images to RGBA.</summary>
/// <remarks>
/// A PNG's tRNS chunk is applied as its alpha channel, and a palette
/// image's bytes are index values, never pixel colours.
/// </remarks>
public static partial class PngReader
{
    private static ReadOnlySpan<byte> Signature => [137, 80, 78, 71, 13, 10, 26, 10];

    // The order of each Adam7 pass: x start, y start, column step, row step.
    private static ReadOnlySpan<byte> Adam7
        => [0, 0, 8, 8, 4, 0, 8, 8, 0, 4, 4, 8, 2, 0, 4, 4, 0, 2, 2, 4, 1, 0, 2, 2, 0, 1, 1, 2];

    /// <summary>Reads a PNG file.</summary>
    /// <param name="path">The file path.</param>
    /// <returns>The decoded image.</returns>
    public static RgbaImage Read(string path)
    {
        // The file stays open until the stream overload returns, and the using declaration then
        // disposes it.
        using var file = File.OpenRead(path);
        return Read(file);
    }

    private static (int Width, int Height) PassSize(int pass, bool interlaced, int width, int height)
    {
        // A non-interlaced image is a single pass covering the whole image.
        if (!interlaced)
            return (width, height);

        var xStart = Adam7[pass * 4];
        var yStart = Adam7[pass * 4 + 1];
        var xStep = Adam7[pass * 4 + 2];
        var yStep = Adam7[pass * 4 + 3];
        // Ceiling division over the columns from xStart on: a width of 10 in pass 1 (start 4, step
        // 8) gives (10 − 4 + 7) / 8 = 1 column, while a width of 4 gives 0, an empty pass.
        return (width > xStart ? (width - xStart + xStep - 1) / xStep : 0,
                height > yStart ? (height - yStart + yStep - 1) / yStep : 0);
    }

    /// <summary>
    /// The bits are summed in a long before rounding up to whole bytes, so 5 one-bit grey pixels
    /// need 1 byte and 3 sixteen-bit RGB pixels need 18.
    /// </summary>
    private static int RowBytes(int width, int channels, int depth)
        => (int)(((long)width * channels * depth + 7) / 8);

    // Reverses the scanline filters. Bytes left of the first pixel and above
    // the first row count as zero.
    private static void Unfilter(Span<byte> raw, int stride, int bytesPerPixel, int height)
    {
        for (var y = 0; y < height; y++)
        {
            // Each row is its filter byte followed by stride data bytes, so rows begin stride + 1
            // apart and the row above's data starts stride bytes before this row's filter byte.
            var row = y * (stride + 1);
            var filter = raw[row];
            var line = raw.Slice(row + 1, stride);
            var above = y == 0 ? default : raw.Slice(row - stride, stride);
            // Runs left to right in place, so left and the row above already hold reconstructed
            // bytes when they are used, as the filters require.
            for (var x = 0; x < stride; x++)
            {
                var left = x >= bytesPerPixel ? line[x - bytesPerPixel] : 0;
                var up = above.IsEmpty ? 0 : above[x];
                var upLeft = above.IsEmpty || x < bytesPerPixel ? 0 : above[x - bytesPerPixel];
                var predictor = filter switch
                {
                    0 => 0,
                    1 => left,
                    2 => up,
                    3 => (left + up) / 2,
                    4 => Paeth(left, up, upLeft),
                    _ => throw new InvalidDataException($"Unknown PNG filter {filter}."),
                };
                // The byte cast wraps the sum modulo 256, which is the arithmetic the filters are
                // defined with.
                line[x] = (byte)(line[x] + predictor);
            }
        }
    }

    private static int Paeth(int a, int b, int c)
    {
        var p = a + b - c;
        var pa = Math.Abs(p - a);
        var pb = Math.Abs(p - b);
        var pc = Math.Abs(p - c);
        // Ties go to a, then b: with a 10, b 20, c 15, p is 15 and pc is 0, so c wins; with c 10,
        // p is 20 and pb is 0, so b wins.
        return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
    }

    /// <summary>Writes one pixel as RGBA.</summary>
    /// <remarks>
    /// Eight-bit samples arrive as they are, sixteen-bit ones keep their high
    /// byte, and narrower ones are spread to the full range.
    /// </remarks>
    private readonly ref struct Pixel(
        int colourType,
        int depth,
        ReadOnlySpan<byte> palette,
        ReadOnlySpan<byte> transparency)
    {
        private readonly int colourType = colourType;
        private readonly int depth = depth;
        private readonly ReadOnlySpan<byte> m_palette = palette;
        private readonly ReadOnlySpan<byte> m_transparency = transparency;

        /// <summary>Writes the pixel at a sample position as RGBA.</summary>
        /// <param name="row">The scanline.</param>
        /// <param name="sample">The position of the pixel's first sample.</param>
        /// <param name="p">The decoded pixel, RGBA.</param>
        public void Write(ReadOnlySpan<byte> row, int sample, Span<byte> p)
        {
            // Colour type 0 is grey, 2 is RGB, 3 is a palette index, 4 is grey with alpha, and any
            // other value is read as RGBA.
            switch (this.colourType)
            {
                case 0:
                    var grey = Sample(row, sample);
                    p[0] = p[1] = p[2] = Narrow(grey);
                    // The key is tested against the raw sample, not the widened value.
                    p[3] = KeyedOut(0, grey) ? (byte)0 : (byte)255;
                    break;
                case 2:
                    var red = Sample(row, sample);
                    var green = Sample(row, sample + 1);
                    var blue = Sample(row, sample + 2);
                    p[0] = Narrow(red);
                    p[1] = Narrow(green);
                    p[2] = Narrow(blue);
                    // An RGB pixel becomes transparent only when all three raw samples match their
                    // keys.
                    p[3] = KeyedOut(0, red) && KeyedOut(1, green) && KeyedOut(2, blue) ? (byte)0 : (byte)255;
                    break;
                case 3:
                    var index = Sample(row, sample);
                    // An index past the palette's end gives black instead of throwing, and an
                    // index past the transparency table's end is opaque.
                    if (index * 3 + 3 <= this.m_palette.Length)
                        this.m_palette.Slice(index * 3, 3).CopyTo(p);
                    else
                        p[0] = p[1] = p[2] = 0;
                    p[3] = index < this.m_transparency.Length ? this.m_transparency[index] : (byte)255;
                    break;
                case 4:
                    // Grey with alpha takes its alpha from the second sample and never looks at
                    // the transparency data.
                    p[0] = p[1] = p[2] = Narrow(Sample(row, sample));
                    p[3] = Narrow(Sample(row, sample + 1));
                    break;
                default:
                    p[0] = Narrow(Sample(row, sample));
                    p[1] = Narrow(Sample(row, sample + 1));
                    p[2] = Narrow(Sample(row, sample + 2));
                    p[3] = Narrow(Sample(row, sample + 3));
                    break;
            }
        }

        /// <summary>
        /// At depth 16 the sample position is doubled into a byte offset and the two bytes are read
        /// big-endian; at depth 2, sample 5 reads byte 1, shifts it right by 4 and masks it with 3.
        /// </summary>
        private int Sample(ReadOnlySpan<byte> row, int sample) => this.depth switch
        {
            8 => row[sample],
            16 => (row[sample * 2] << 8) | row[sample * 2 + 1],
            // Sub-byte samples pack from the most significant bit and never
            // cross a byte.
            _ => (row[sample * this.depth / 8] >> (8 - this.depth - (sample * this.depth % 8))) & ((1 << this.depth) - 1),
        };

        /// <summary>
        /// Narrower samples are stretched over 0 to 255: at depth 4, 15 gives 255 and 7 gives 119,
        /// and at depth 1, 1 gives 255.
        /// </summary>
        private byte Narrow(int value) => this.depth switch
        {
            8 => (byte)value,
            16 => (byte)(value >> 8),
            _ => (byte)((value * 255) / ((1 << this.depth) - 1)),
        };

        /// <summary>Whether a sample is the PNG's own alpha key.</summary>
        /// <remarks>
        /// A PNG stores the key as the raw sample, in the image's own bit depth,
        /// so it is tested against the sample, never against the form the pixel
        /// is widened or narrowed to.
        /// </remarks>
        private bool KeyedOut(int channel, int value)
            => this.m_transparency.Length >= channel * 2 + 2
                && BinaryPrimitives.ReadUInt16BigEndian(this.m_transparency.Slice(channel * 2, this.m_transparency.Length - channel * 2)) == value;
    }
}
