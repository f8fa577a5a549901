/*
 * The stream half of PngReader: walks the chunks, joins the IDAT data, inflates it and hands each
 * Adam7 pass (or the one plain pass) to Unfilter and Pixel, placing every pixel where its pass
 * puts it.
 */
using System.Buffers.Binary;
using System.IO.Compression;

namespace VsRtx.Capture;

public static partial class PngReader
{
    /// <summary>Reads a PNG from a stream.</summary>
    /// <exception cref="InvalidDataException">The data is not a PNG this reader can decode.</exception>
    public static RgbaImage Read(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);
        using var reader = new BinaryReader(stream, System.Text.Encoding.ASCII, leaveOpen: true);
        if (!reader.ReadBytes(8).AsSpan().SequenceEqual(Signature))
            throw new InvalidDataException("Not a PNG.");

        int width = 0, height = 0, depth = 0, colourType = -1;
        bool interlaced = false;
        byte[] palette = [], transparency = [];
        var data = new MemoryStream();
        while (true)
        {
            // Each chunk is its length, its type, its data and a CRC, which is not checked.
            var head = reader.ReadBytes(8);
            var length = head.Length == 8 ? BinaryPrimitives.ReadInt32BigEndian(head) : -1;
            var chunk = length >= 0 ? reader.ReadBytes(length) : [];
            if (chunk.Length != length || reader.ReadBytes(4).Length != 4) throw new InvalidDataException("The PNG ends early.");
            var type = System.Text.Encoding.ASCII.GetString(head, 4, 4);
            if (type == "IEND") break;
            switch (type)
            {
                case "IHDR":
                    width = BinaryPrimitives.ReadInt32BigEndian(chunk);
                    height = BinaryPrimitives.ReadInt32BigEndian(chunk.AsSpan(4));
                    depth = chunk[8];
                    colourType = chunk[9];
                    interlaced = chunk[12] == 1;
                    break;
                case "PLTE": palette = chunk; break;
                case "tRNS": transparency = chunk; break;
                case "IDAT": data.Write(chunk); break;
            }
        }

        int channels = colourType switch { 0 or 3 => 1, 2 => 3, 4 => 2, 6 => 4, _ => 0 };
        if (width <= 0 || height <= 0 || channels == 0 || depth is not (1 or 2 or 4 or 8 or 16))
            throw new InvalidDataException($"Unsupported PNG: {width}x{height}, colour type {colourType}, depth {depth}.");

        data.Position = 0;
        var inflated = new MemoryStream();
        using (var zlib = new ZLibStream(data, CompressionMode.Decompress)) zlib.CopyTo(inflated);
        var raw = inflated.GetBuffer().AsSpan(0, (int)inflated.Length);

        var pixels = new byte[width * height * 4];
        var pixel = new Pixel(colourType, depth, palette, transparency);
        int bytesPerPixel = Math.Max(1, channels * depth / 8), offset = 0;
        for (int pass = 0; pass < (interlaced ? 7 : 1); pass++)
        {
            var (passWidth, passHeight) = PassSize(pass, interlaced, width, height);
            if (passWidth == 0 || passHeight == 0) continue;
            int stride = RowBytes(passWidth, channels, depth), size = (stride + 1) * passHeight;
            if (offset + size > raw.Length) throw new InvalidDataException("The PNG's image data is short.");
            var passData = raw.Slice(offset, size);
            offset += size;
            Unfilter(passData, stride, bytesPerPixel, passHeight);
            // A plain image is one pass that starts at 0 and steps by 1.
            int x0 = interlaced ? Adam7[pass * 4] : 0, y0 = interlaced ? Adam7[pass * 4 + 1] : 0;
            int dx = interlaced ? Adam7[pass * 4 + 2] : 1, dy = interlaced ? Adam7[pass * 4 + 3] : 1;
            for (int y = 0; y < passHeight; y++)
            {
                var line = passData.Slice(y * (stride + 1) + 1, stride);
                for (int x = 0; x < passWidth; x++)
                    pixel.Write(line, x * channels, pixels.AsSpan(((y0 + y * dy) * width + x0 + x * dx) * 4, 4));
            }
        }
        return new RgbaImage(width, height, pixels);
    }
}
