/*
 * Encodes an RGBA image as an 8-bit PNG. The pixels are first narrowed to the chosen channel
 * count. Each row then gets whichever filter gives the smallest sum of absolute residuals, and the
 * filtered rows are zlib-compressed into one IDAT chunk. IHDR, IDAT and IEND are written through
 * Chunk, which appends a CRC built from the table made once when the type initialises. The path
 * overload creates the folder and file, then hands the stream to the stream overload.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace VsRtx.Capture;

/// <summary>Minimal 8-bit PNG encoder for <see cref="RgbaImage"/>.</summary>
public static class PngWriter
{
    /// <summary>
    /// Selects both the bytes per pixel and the IHDR colour type that Write emits.
    /// </summary>
    public enum Channels { Rgba, Rgb, Grey }

    /// <summary>PNG CRC-32 lookup table, reflected polynomial 0xEDB88320.</summary>
    private static readonly uint[] CrcTable = MakeCrcTable();

    /// <summary><paramref name="channels"/> defaults to <see cref="Channels.Rgba"/>; <c>Rgb</c> drops alpha and <c>Grey</c> keeps the first channel only.</summary>
    public static void Write(RgbaImage image, string path, Channels channels = Channels.Rgba)
    {
        ArgumentNullException.ThrowIfNull(image);
        // Creating the parent directory first lets File.Create succeed under folders that do not
        // exist yet; an existing file at the path is overwritten.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        using var stream = File.Create(path);
        Write(image, stream, channels);
    }

    public static void Write(RgbaImage image, Stream stream, Channels channels = Channels.Rgba)
    {
        ArgumentNullException.ThrowIfNull(image);
        ArgumentNullException.ThrowIfNull(stream);
        int bytesPerPixel = channels switch { Channels.Rgba => 4, Channels.Rgb => 3, _ => 1 };
        byte colourType = channels switch { Channels.Rgba => 6, Channels.Rgb => 2, _ => 0 };

        // The leading channels of each RGBA pixel, alpha dropped for RGB.
        int rowBytes = image.Width * bytesPerPixel;
        var scan = new byte[rowBytes * image.Height];
        // The source index always steps by 4 because Pixels is read as four bytes per pixel, while
        // the destination steps by the output width; with Grey only the first of the four bytes is
        // copied.
        for (int s = 0, d = 0; s < image.Pixels.Length; s += 4, d += bytesPerPixel)
            for (int c = 0; c < bytesPerPixel; c++)
                scan[d + c] = image.Pixels[s + c];

        // One filter byte prefix per row, best of 0/Sub/Up/Average/Paeth by sum of absolute residuals.
        var filtered = new byte[(rowBytes + 1) * image.Height];
        var residual = new byte[rowBytes];
        for (int y = 0; y < image.Height; y++)
        {
            var line = scan.AsSpan(y * rowBytes, rowBytes);
            // On the first row the span above is empty, so Up, Average and Paeth treat the missing
            // row as zeros.
            var above = y == 0 ? default : scan.AsSpan((y - 1) * rowBytes, rowBytes);
            long best = long.MaxValue;
            for (byte filter = 0; filter <= 4; filter++)
            {
                long sum = 0;
                for (int x = 0; x < rowBytes; x++)
                {
                    // Bytes in the first pixel of a row have no left neighbour and predict from 0;
                    // with RGB, for example, byte 5 predicts from byte 2.
                    int left = x < bytesPerPixel ? 0 : line[x - bytesPerPixel];
                    int up = above.IsEmpty ? 0 : above[x];
                    int upLeft = above.IsEmpty || x < bytesPerPixel ? 0 : above[x - bytesPerPixel];
                    int predicted = filter switch
                    {
                        1 => left,
                        2 => up,
                        3 => (left + up) / 2,
                        4 => Paeth(left, up, upLeft),
                        _ => 0,
                    };
                    // The byte cast wraps the difference modulo 256, which is what lets a decoder
                    // add the prediction back.
                    residual[x] = (byte)(line[x] - predicted);
                    // Reading the residual as signed makes 255 score as 1 rather than 255, so
                    // small negative differences count as small.
                    sum += Math.Abs((int)(sbyte)residual[x]);
                }
                // The strict comparison keeps the earlier filter on a tie, so None beats Sub when
                // their sums are equal. The winner is copied out at once because the residual
                // buffer is overwritten by the next filter tried.
                if (sum >= best) continue;
                best = sum;
                filtered[y * (rowBytes + 1)] = filter;
                residual.CopyTo(filtered.AsSpan(y * (rowBytes + 1) + 1));
            }
        }

        // Bit depth 8 for every colour type.
        stream.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, image.Width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), image.Height);
        // Bytes 10 to 12 of the header stay zero, giving compression method 0, filter method 0 and
        // no interlacing.
        header[8] = 8;
        header[9] = colourType;
        Chunk(stream, "IHDR", header);

        using var compressed = new MemoryStream();
        // leaveOpen keeps the memory stream usable after the zlib stream is disposed, and that
        // disposal must come first so the final compressed block is flushed before ToArray.
        using (var zlib = new ZLibStream(compressed, CompressionLevel.SmallestSize, leaveOpen: true))
            zlib.Write(filtered);
        Chunk(stream, "IDAT", compressed.ToArray());
        Chunk(stream, "IEND", []);
    }

    private static int Paeth(int a, int b, int c)
    {
        int p = a + b - c;
        int pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
        // Ties go to a, then b, then c, in the PNG Paeth order.
        return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
    }

    private static void Chunk(Stream stream, string type, byte[] body)
    {
        Span<byte> length = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(length, body.Length);
        stream.Write(length);
        var tag = Encoding.ASCII.GetBytes(type);
        stream.Write(tag);
        stream.Write(body);
        // The CRC covers the chunk type and body.
        uint crc = Crc(Crc(0xFFFFFFFFu, tag), body) ^ 0xFFFFFFFFu;
        // The four-byte length buffer is reused to write the CRC big-endian after the body.
        BinaryPrimitives.WriteUInt32BigEndian(length, crc);
        stream.Write(length);
    }

    private static uint Crc(uint crc, byte[] data)
    {
        // Table-driven CRC-32, one byte per step; the caller supplies the starting value and the
        // final inversion.
        foreach (var b in data) crc = CrcTable[(int)((crc ^ b) & 0xFF)] ^ (crc >> 8);
        return crc;
    }

    private static uint[] MakeCrcTable()
    {
        var table = new uint[256];
        for (uint n = 0; n < 256; n++)
        {
            uint c = n;
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            table[n] = c;
        }
        return table;
    }
}
