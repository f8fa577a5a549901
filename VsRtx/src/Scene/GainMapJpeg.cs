/*
 * Turns a Radiance .hdr render and its matching 8-bit picture into one JPEG, and reads such a file
 * back to absolute-luminance Rec. 2020 RGB. The base image is the SDR picture. A second image
 * holds, per pixel and channel, the log₂ ratio between the two. Encode measures each channel's
 * ratio range and the peak, quantises the ratios into an 8-bit map and passes that range to
 * Metadata. Assemble threads an MPF index into the base so GainMapImage and MpfSecondImage can
 * find the map again. Decode inverts the quantisation with the fractions ParseMetadata reads, so
 * Metadata's byte layout and ParseMetadata's offsets must stay in step.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using SkiaSharp;

namespace VsRtx.Scene;

/// <summary>
/// Writes and reads JPEGs with an ISO 21496-1 gain map: an sRGB base image plus a
/// second, MPF-indexed JPEG holding the normalised log₂ ratio of HDR to SDR per channel.
/// </summary>
internal static class GainMapJpeg
{
    /// <summary>
    /// Null-terminated identifier that opens the APP2 payload in both images; ReadMetadata
    /// recognises the gain map's metadata segment by this prefix.
    /// </summary>
    private static readonly byte[] IsoUrn = "urn:iso:std:iso:ts:21496:-1\0"u8.ToArray();
    /// <summary>
    /// Row-major 3×3 matrices: output channel c is row c dotted with the input RGB, as Decode and
    /// HdrFromRgbe apply them.
    /// </summary>
    private static readonly float[] Rec709To2020 = { 0.6274039f, 0.32928303f, 0.043313064f, 0.06909729f, 0.9195404f, 0.011362316f, 0.01639144f, 0.088013306f, 0.89559525f };
    private static readonly float[] Rec2020To709 = { 1.660491f, -0.5876411f, -0.07284986f, -0.12455048f, 1.1328999f, -0.008349422f, -0.018150764f, -0.1005789f, 1.1187297f };

    /// <summary>
    /// 256-entry table from an sRGB byte to linear light, where 255 maps to 1.0; both directions of
    /// the codec share it.
    /// </summary>
    public static readonly float[] SrgbToLinear = MakeSrgbToLinear();

    /// <summary>
    /// Fills rgb with the linear value of the pixel at index y·width+x, on the scale where 1.0 is
    /// SDR white; Encode calls it from several threads at once and twice per pixel, so it must be
    /// callable concurrently and return the same value each time.
    /// </summary>
    public delegate void HdrPixel(int pixel, Span<float> rgb);

    /// <summary>
    /// Offset is added to both sides of every ratio so black pixels give a finite logarithm;
    /// Metadata records it as 1/64 for both images.
    /// </summary>
    private const float SdrWhiteNits = 203f, PeakNits = 10_000f, Offset = 1f / 64;
    /// <summary>
    /// Every fixed-point value Metadata writes uses 2^20 as denominator, so a gain of 1.5 is stored
    /// as 1572864/1048576.
    /// </summary>
    private const uint Denominator = 1 << 20;

    /// <summary>
    /// Expects basePath.hdr and basePath.png of the same size and writes basePath.jpg; a size
    /// mismatch throws from ReadRgba before anything is written.
    /// </summary>
    public static void Write(string basePath, int quality = 90)
    {
        var (width, height, rgbe) = ReadRgbe(basePath + ".hdr");
        Encode(ReadRgba(basePath + ".png", width, height),
            width, height, (int pixel, Span<float> rgb) => HdrFromRgbe(rgbe, pixel, rgb),
            basePath + ".jpg", quality);
    }

    public static byte[] ReadRgba(string path, int width, int height)
    {
        // Both the decode and the conversion can yield null, which is turned into an exception, so
        // callers get RGBA8888 bytes, four per pixel, as Encode indexes them.
        using var decoded = SKBitmap.Decode(path) ?? throw new InvalidDataException(path + " could not be read.");
        using var pixels = decoded.Copy(SKColorType.Rgba8888) ?? throw new InvalidDataException(path + " could not be converted.");
        if (pixels.Width != width || pixels.Height != height)
        {
            throw new InvalidDataException(path + " is not " + width + "x" + height + ".");
        }
        return pixels.Bytes;
    }

    /// <summary>
    /// Two passes over the rows in parallel: the first finds each channel's gain
    /// range and the peak, the second quantises the gain map into that range.
    /// </summary>
    public static void Encode(
        byte[] sdrPixels, int width, int height, HdrPixel hdrAt, string path, int quality = 90)
    {
        // sdrPixels must hold width·height RGBA quadruples; its alpha byte is never read here.
        var sdrLinear = SrgbToLinear;
        var min = new[] { float.MaxValue, float.MaxValue, float.MaxValue };
        var max = new[] { float.MinValue, float.MinValue, float.MinValue };
        // Starting the peak at 1 keeps log₂(peak), the headroom written later, from going below
        // zero.
        var peak = 1f;
        var gather = new object();
        // Each worker keeps its own seven floats, three minimums, three maximums and the peak, so
        // the row loop needs no lock; only the final merge below takes one.
        Parallel.For(0, height,
            () => new[]
            {
                float.MaxValue, float.MaxValue, float.MaxValue,
                float.MinValue, float.MinValue, float.MinValue, 1f
            },
            (y, _, local) =>
            {
                Span<float> rgb = stackalloc float[3];
                for (var x = 0; x < width; x++)
                {
                    var pixel = y * width + x;
                    hdrAt(pixel, rgb);
                    for (var c = 0; c < 3; c++)
                    {
                        // Example: an SDR byte of 255 is 1.0 linear, and an HDR value of 4.0 gives
                        // log₂(4.015625 / 1.015625) ≈ 1.98.
                        var gain = MathF.Log2(
                            (rgb[c] + Offset) / (sdrLinear[sdrPixels[pixel * 4 + c]] + Offset));
                        local[c] = MathF.Min(local[c], gain);
                        local[3 + c] = MathF.Max(local[3 + c], gain);
                        local[6] = MathF.Max(local[6], rgb[c]);
                    }
                }
                return local;
            },
            local =>
            {
                lock (gather)
                {
                    for (var c = 0; c < 3; c++)
                    {
                        min[c] = MathF.Min(min[c], local[c]);
                        max[c] = MathF.Max(max[c], local[3 + c]);
                    }
                    peak = MathF.Max(peak, local[6]);
                }
            });
        // A flat channel would leave max equal to min and make the second pass divide by zero;
        // widening the range to at least 0.001 avoids that.
        for (var c = 0; c < 3; c++)
        {
            max[c] = MathF.Max(max[c], min[c] + .001f);
        }

        var map = new byte[width * height * 4];
        // The second pass calls hdrAt again instead of keeping the first pass's gains, so no float
        // buffer of width·height·3 is held.
        Parallel.For(0, height, y =>
        {
            Span<float> rgb = stackalloc float[3];
            for (var x = 0; x < width; x++)
            {
                var pixel = y * width + x;
                hdrAt(pixel, rgb);
                for (var c = 0; c < 3; c++)
                {
                    var gain = MathF.Log2(
                        (rgb[c] + Offset) / (sdrLinear[sdrPixels[pixel * 4 + c]] + Offset));
                    // Maps [min, max] linearly onto 0–255 and clamps; with min −1 and max 3, a
                    // gain of 1 gives 0.5·255 = 127.5, which MathF.Round takes to 128.
                    map[pixel * 4 + c] = (byte)Math.Clamp(
                        (int)MathF.Round((gain - min[c]) / (max[c] - min[c]) * 255f), 0, 255);
                }
                // The gain map is encoded with alpha ignored, but the byte is set so the buffer is
                // a fully opaque RGBA image.
                map[pixel * 4 + 3] = 255;
            }
        });

        // Headroom is floored at 0.01 stops; a peak of 8 gives 3.
        var headroom = MathF.Max(MathF.Log2(peak), .01f);
        var baseJpeg = EncodeJpeg(sdrPixels, width, height, quality,
            SKColorSpace.CreateSrgb());
        // The map gets no colour space, so it is encoded as plain data without an sRGB tag.
        var gainJpeg = EncodeJpeg(map, width, height, quality, null);
        const int App2 = 0xE2;
        var metadata = Metadata(headroom, min, max);
        var payload = new byte[IsoUrn.Length + metadata.Length];
        var q = 0;
        IsoUrn.CopyTo(payload, q); q += IsoUrn.Length;
        metadata.CopyTo(payload, q); q += metadata.Length;
        // The metadata segment goes straight after the gain map's SOI, ahead of every segment the
        // encoder wrote, where ReadMetadata's scan from offset 2 meets it first.
        var gainWithMetadata = InsertAfterSoi(gainJpeg, Segment(App2, payload));
        // Assemble must get the gain JPEG in its final form, because the MPF index records its
        // byte length.
        File.WriteAllBytes(path, Assemble(baseJpeg, gainWithMetadata));
    }

    /// <summary>The base's HDR presentation, or null for one this does not write.</summary>
    public static (int Width, int Height, float[] Rgb)? Decode(byte[] file)
    {
        // A file without an MPF APP2 segment, or whose MPF index has no second entry, yields null;
        // one with an index but no gain-map metadata throws in ReadMetadata.
        var gainImage = GainMapImage(file);
        if (gainImage == null)
        {
            return null;
        }

        var (multichannel, boost, headroom, gamma, offsetSdr, offsetHdr) = ReadMetadata(gainImage);
        // The base is decoded from the whole file, and the map from the bytes MpfSecondImage
        // copied out.
        using var baseImage = SKBitmap.Decode(file) ?? throw new InvalidDataException("The base image could not be decoded.");
        using var mapImage = SKBitmap.Decode(gainImage) ?? throw new InvalidDataException("The gain map could not be decoded.");
        using var basePixels = baseImage.Copy(SKColorType.Rgba8888) ?? throw new InvalidDataException("The base image could not be converted.");
        using var mapPixels = mapImage.Copy(SKColorType.Rgba8888) ?? throw new InvalidDataException("The gain map could not be converted.");
        var width = basePixels.Width;
        var height = basePixels.Height;
        var sdrBytes = basePixels.Bytes;
        var mapBytes = mapPixels.Bytes;
        var mapWidth = mapPixels.Width;
        var mapHeight = mapPixels.Height;

        // One gain factor per map level and channel, so the loop only looks it up.
        var linear = SrgbToLinear;
        // Level 0 scales by 2^boost and level 255 by 2^headroom. Example: boost −1, headroom 3, γ
        // 1 give 0.5 at level 0, 8 at level 255, and about 2.01 at level 128.
        var scale = new float[3][];
        for (var c = 0; c < 3; c++)
        {
            // Single-channel metadata fills only index 0, so every channel then takes its
            // parameters and its map byte from channel 0.
            var m = multichannel ? c : 0;
            scale[c] = new float[256];
            for (var v = 0; v < 256; v++)
            {
                var t = MathF.Pow(v / 255f, 1f / gamma[m]);
                scale[c][v] = MathF.Pow(2f, boost[m] + (headroom[m] - boost[m]) * t);
            }
        }
        var rgb = new float[width * height * 3];
        Parallel.For(0, height, y =>
        {
            // The map may be smaller than the base; each base pixel takes the nearest-lower map
            // sample, computed in long to avoid overflow. Example: height 1000 and map height 250
            // send row 999 to map row 249.
            var my = Math.Min((int)((long)y * mapHeight / height), mapHeight - 1);
            Span<float> hdr = stackalloc float[3];
            for (var x = 0; x < width; x++)
            {
                var mx = Math.Min((int)((long)x * mapWidth / width), mapWidth - 1);
                var baseAt = (y * width + x) * 4;
                var mapAt = (my * mapWidth + mx) * 4;
                for (var c = 0; c < 3; c++)
                {
                    var m = multichannel ? c : 0;
                    var gain = mapBytes[mapAt + m];
                    // Inverse of the encoder's ratio: (sdr + base offset)·gain − alternate offset,
                    // with negative results clamped to zero.
                    hdr[c] = MathF.Max((linear[sdrBytes[baseAt + c]] + offsetSdr[m]) * scale[c][gain] - offsetHdr[m], 0);
                }
                var o = (y * width + x) * 3;
                for (var c = 0; c < 3; c++)
                {
                    // The result is Rec. 2020 in nits, with SDR white at 203.
                    rgb[o + c] = SdrWhiteNits *
                        (Rec709To2020[c * 3] * hdr[0] + Rec709To2020[c * 3 + 1] * hdr[1] + Rec709To2020[c * 3 + 2] * hdr[2]);
                }
            }
        });
        return (width, height, rgb);
    }

    private static byte[]? GainMapImage(byte[] file)
    {
        // Walks marker segments from just after SOI while each starts with 0xFF, and stops at
        // start of scan, since MPF data sits among the header segments.
        for (var i = 2; i + 4 <= file.Length && file[i] == 0xFF && file[i + 1] != 0xDA;)
        {
            // The length counts its own two bytes but not the marker, hence the step of 2 +
            // length.
            var length = BinaryPrimitives.ReadUInt16BigEndian(file.AsSpan(i + 2));
            if (file[i + 1] == 0xE2 && length >= 8 && file.AsSpan(i + 4, 4).SequenceEqual("MPF\0"u8))
            {
                // i + 8 is the TIFF header after the four-byte "MPF\0" identifier, and length − 6
                // drops the length field and the identifier.
                return MpfSecondImage(file, i + 8, length - 6);
            }
            i += 2 + length;
        }
        return null;
    }

    private static byte[]? MpfSecondImage(byte[] file, int tiff, int length)
    {
        var window = file.AsSpan(tiff, length);
        // A header starting with 0x4D ("MM") is read big-endian and anything else little-endian;
        // both local helpers follow this flag.
        var big = window[0] == 0x4D;
        // The IFD offset at byte 4, like every offset read here, counts from the TIFF header and
        // not from the file start.
        var directory = (int)Unsigned(window[4..]);
        var count = Count(window[directory..]);
        // Tag of the MP entry array; IFD entries are 12 bytes after a two-byte count, and Count on
        // an entry reads its two-byte tag.
        const ushort IfdOffset = 45058;
        for (var i = 0; i < count; i++)
        {
            var entry = window[(directory + 2 + i * 12)..];
            if (Count(entry) != IfdOffset)
            {
                continue;
            }
            // Each MP entry is 16 bytes, so fewer than 32 bytes means there is no second image.
            if (Unsigned(entry[4..]) < 32)
            {
                return null;
            }
            // Skips the first 16-byte entry; in the second, bytes 4–7 give the image size and
            // bytes 8–11 its offset from the TIFF header.
            var image = window[((int)Unsigned(entry[8..]) + 16)..];
            var imageLength = (int)Unsigned(image[4..]);
            var relativeOffset = (int)Unsigned(image[8..]);
            var imageOffset = tiff + relativeOffset;
            // A zero offset or size is refused, as is any image that would run past the end of the
            // file.
            if (relativeOffset <= 0 || imageLength <= 0 || imageOffset + imageLength > file.Length)
            {
                throw new InvalidDataException("The MPF index points outside the file.");
            }
            return file.AsSpan(imageOffset, imageLength).ToArray();
        }
        return null;

        uint Unsigned(ReadOnlySpan<byte> s) => big ? BinaryPrimitives.ReadUInt32BigEndian(s) : BinaryPrimitives.ReadUInt32LittleEndian(s);
        ushort Count(ReadOnlySpan<byte> s) => big ? BinaryPrimitives.ReadUInt16BigEndian(s) : BinaryPrimitives.ReadUInt16LittleEndian(s);
    }

    private static (bool Multichannel, float[] Boost, float[] Headroom, float[] Gamma, float[] OffsetSdr, float[] OffsetHdr)
        ReadMetadata(byte[] gainImage)
    {
        var urn = IsoUrn;
        for (var i = 2; i + 4 <= gainImage.Length && gainImage[i] == 0xFF && gainImage[i + 1] != 0xDA;)
        {
            var length = BinaryPrimitives.ReadUInt16BigEndian(gainImage.AsSpan(i + 2));
            // length − 2 is the payload after the length field; a matching segment must start with
            // the URN, and the rest is parsed as metadata.
            if (gainImage[i + 1] == 0xE2 && gainImage.AsSpan(i + 4, length - 2).StartsWith(urn))
            {
                return ParseMetadata(gainImage.AsSpan(i + 4 + urn.Length, length - 2 - urn.Length));
            }
            i += 2 + length;
        }
        throw new InvalidDataException("The gain map has no ISO 21496-1 metadata.");
    }

    private static (bool, float[], float[], float[], float[], float[]) ParseMetadata(ReadOnlySpan<byte> m)
    {
        // Layout as Metadata writes it: byte 4 holds the flags, whose top bit means three
        // parameter sets. The per-channel fractions start at byte 21, after the five lead bytes,
        // two four-byte fields and the headroom fraction.
        var multichannel = (m[4] & 0x80) != 0;
        var boost = new float[3];
        var headroom = new float[3];
        var gamma = new float[3];
        var offsetSdr = new float[3];
        var offsetHdr = new float[3];
        var p = 21;
        // Each parameter set is five eight-byte fractions, 40 bytes per channel.
        for (var c = 0; c < (multichannel ? 3 : 1); c++)
        {
            boost[c] = Fraction(m, ref p, signed: true);
            headroom[c] = Fraction(m, ref p, signed: true);
            gamma[c] = Fraction(m, ref p, signed: false);
            offsetSdr[c] = Fraction(m, ref p, signed: true);
            offsetHdr[c] = Fraction(m, ref p, signed: true);
        }
        return (multichannel, boost, headroom, gamma, offsetSdr, offsetHdr);
    }

    private static float Fraction(ReadOnlySpan<byte> m, ref int p, bool signed)
    {
        // The numerator is read as int32 or uint32 as asked and widened to double before dividing,
        // so 1572864/1048576 gives exactly 1.5.
        double num = signed ? BinaryPrimitives.ReadInt32BigEndian(m[p..]) : BinaryPrimitives.ReadUInt32BigEndian(m[p..]);
        var den = BinaryPrimitives.ReadUInt32BigEndian(m[(p + 4)..]);
        p += 8;
        if (den == 0)
        {
            throw new InvalidDataException("The gain map metadata divides by zero.");
        }
        return (float)(num / den);
    }

    private static float[] MakeSrgbToLinear()
    {
        var table = new float[256];
        for (var i = 0; i < 256; i++)
        {
            var srgb = i / 255f;
            // Piecewise sRGB decoding: a linear segment up to 0.04045 and a 2.4 power above it;
            // byte 128 gives about 0.216.
            table[i] = srgb <= .04045f
                ? srgb / 12.92f
                : MathF.Pow((srgb + .055f) / 1.055f, 2.4f);
        }
        return table;
    }

    /// <summary>Decodes one Radiance RGBE pixel to linear Rec. 709, relative to SDR white.</summary>
    public static void HdrFromRgbe(byte[] rgbe, int pixel, Span<float> rgb)
    {
        // rgbe holds four bytes per pixel in R, G, B, exponent order, as ReadRgbe fills it.
        var source = pixel * 4;
        int e = rgbe[source + 3];
        // An exponent of zero is black, whatever the mantissas hold.
        if (e == 0)
        {
            rgb.Clear();
            return;
        }

        // Each mantissa m becomes (m + 0.5)·2^(e−136), divided by 203 so that 203 stored units
        // give 1.0. Example: e = 136 and m = 202 give 202.5/203 ≈ 0.998.
        var luminance = MathF.ScaleB(1f, e - 136) / SdrWhiteNits;
        float r = rgbe[source] == 0 ? 0 : (rgbe[source] + .5f) * luminance;
        float g = rgbe[source + 1] == 0 ? 0 : (rgbe[source + 1] + .5f) * luminance;
        float b = rgbe[source + 2] == 0 ? 0 : (rgbe[source + 2] + .5f) * luminance;
        for (var channel = 0; channel < 3; channel++)
        {
            // The stored primaries are treated as Rec. 2020 and converted to Rec. 709;
            // out-of-gamut colours come out negative, and the clamp sets them to zero.
            var tristimulus = Rec2020To709[channel * 3] * r + Rec2020To709[channel * 3 + 1] * g + Rec2020To709[channel * 3 + 2] * b;
            rgb[channel] = Math.Clamp(tristimulus, 0, 49.261086f);
        }
    }

    private static byte[] Metadata(float headroom, float[] min, float[] max)
    {
        // Five bytes are preallocated and zeroed so the flag byte sits at index 4; every later
        // field is appended big-endian by U32 and I32.
        var bytes = new List<byte>(5);
        CollectionsMarshal.SetCount(bytes, 5);
        var metadata = CollectionsMarshal.AsSpan(bytes);
        metadata[0] =
            metadata[1] =
            metadata[2] =
            metadata[3] = 0;
        metadata[4] = 0xC0;        // the top bit marks three channels
        U32(bytes, 0);             // minimum version
        U32(bytes, 1);             // writer version
        // Headroom is rounded to the nearest 2^−20; ParseMetadata skips this field.
        U32(bytes, (uint)MathF.Round(headroom * Denominator));
        U32(bytes, Denominator);

        for (var c = 0; c < 3; c++)
        {
            // The minimum is floored and the maximum ceiled, so the stored range contains the one
            // the map was quantised against, to within 2^−20.
            I32(bytes, (int)MathF.Floor(min[c] * Denominator)); U32(bytes, Denominator);
            I32(bytes, (int)MathF.Ceiling(max[c] * Denominator)); U32(bytes, Denominator);
            U32(bytes, 1); U32(bytes, 1);   // γ = 1
            I32(bytes, 1); U32(bytes, 64);  // base offset, the 1/64 the encoder used
            I32(bytes, 1); U32(bytes, 64);  // alternate offset
        }
        // 21 lead bytes plus three channels of 40 give 141 bytes.
        return bytes.ToArray();
    }

    private static byte[] Assemble(byte[] baseJpeg, byte[] gainImage)
    {
        const int App2 = 0xE2;

        // The base gets its own URN segment, with four zero bytes after the identifier, ahead of
        // the MPF segment.
        var preamble = Segment(App2, [.. IsoUrn, 0, 0, 0, 0]);
        // 86 payload bytes: "MPF\0" and an 82-byte TIFF block, filled in after insertion because
        // the offsets depend on where the segment lands.
        var mpfSegment = Segment(App2, new byte[86]);
        var carrier = InsertAfterApps(baseJpeg, [.. preamble, .. mpfSegment]);
        // tiff is the segment's 0xFF byte; the identifier follows the marker and length, and the
        // TIFF header starts at tiff + 8, the origin MpfSecondImage reads from.
        var tiff = IndexOf(carrier, mpfSegment);
        var window = carrier.AsSpan(tiff + 8);
        "MPF\0"u8.CopyTo(carrier.AsSpan(tiff + 4));
        window[0] = 0x4D;
        window[1] = 0x4D;                   // big-endian TIFF
        BinaryPrimitives.WriteUInt16BigEndian(window[2..], 42);
        BinaryPrimitives.WriteUInt32BigEndian(window[4..], 8);
        // The IFD at offset 8 holds three 12-byte entries: the MPF version, an image count of 2,
        // and 32 bytes of MP entries at offset 50, which is 8 + 2 + 36 + 4.
        BinaryPrimitives.WriteUInt16BigEndian(window[8..], 3);
        Entry(window[10..], 45056, 7, 4, BinaryPrimitives.ReadUInt32BigEndian("0100"u8));
        Entry(window[22..], 45057, 4, 1, 2);
        Entry(window[34..], 45058, 7, 32, 50);
        // A zero next-IFD offset ends the chain.
        BinaryPrimitives.WriteUInt32BigEndian(window[46..], 0);
        // First MP entry (bytes 50–65): attribute, size, offset 0 and zero dependent-image fields.
        // Its size is the whole base, including the inserted segments.
        BinaryPrimitives.WriteUInt32BigEndian(window[50..], 0x0003_0000);
        BinaryPrimitives.WriteUInt32BigEndian(window[54..], (uint)carrier.Length);
        BinaryPrimitives.WriteUInt32BigEndian(window[58..], 0);
        BinaryPrimitives.WriteUInt32BigEndian(window[62..], 0);
        BinaryPrimitives.WriteUInt32BigEndian(window[66..], 0);
        // Second MP entry (66–81): no attribute, the map's length, and its offset from the TIFF
        // header, which is where the map starts once appended after the carrier.
        BinaryPrimitives.WriteUInt32BigEndian(window[70..], (uint)gainImage.Length);
        BinaryPrimitives.WriteUInt32BigEndian(window[74..], (uint)(carrier.Length - (tiff + 8)));
        BinaryPrimitives.WriteUInt32BigEndian(window[78..], 0);

        // The map follows the base's last byte directly, matching the offset just written.
        return [.. carrier, .. gainImage];
    }

    private static void Entry(Span<byte> at, ushort tag, ushort type, uint count, uint value)
    {
        BinaryPrimitives.WriteUInt16BigEndian(at, tag);
        BinaryPrimitives.WriteUInt16BigEndian(at[2..], type);
        BinaryPrimitives.WriteUInt32BigEndian(at[4..], count);
        BinaryPrimitives.WriteUInt32BigEndian(at[8..], value);
    }

    private static byte[] EncodeJpeg(byte[] rgba, int width, int height, int quality, SKColorSpace? colourSpace)
    {
        var info = new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Opaque, colourSpace);
        // Pinning keeps the array from moving while the pixmap refers to it by address; the handle
        // is freed even if encoding throws.
        var pinned = GCHandle.Alloc(rgba, GCHandleType.Pinned);
        try
        {
            using var pixmap = new SKPixmap(info, pinned.AddrOfPinnedObject(), width * 4);
            // 4:4:4 keeps chroma at full resolution, so the gain map's channels are not subsampled
            // against each other.
            using var data = pixmap
                .Encode(new SKJpegEncoderOptions(
                    quality,
                    SKJpegEncoderDownsample.Downsample444,
                    SKJpegEncoderAlphaOption.Ignore)) ?? throw new InvalidDataException("Skia could not encode a JPEG.");
            return data.ToArray();
        }
        finally
        {
            pinned.Free();
        }
    }

    private static byte[] Segment(byte marker, byte[] payload)
    {
        var segment = new byte[payload.Length + 4];
        segment[0] = 0xFF;
        segment[1] = marker;
        // The length field counts its own two bytes, so a payload can be at most 65533 bytes.
        BinaryPrimitives.WriteUInt16BigEndian(segment.AsSpan(2), (ushort)(payload.Length + 2));
        payload.CopyTo(segment, 4);
        return segment;
    }

    /// <summary>
    /// Keeps the two-byte SOI in front and puts the segments right after it.
    /// </summary>
    private static byte[] InsertAfterSoi(byte[] jpeg, byte[] segments) =>
        [.. jpeg.AsSpan(0, 2), .. segments, .. jpeg.AsSpan(2)];

    /// <summary>
    /// Splices the segments in after the leading APPn segments, so they follow
    /// the JFIF header and any other application segment the encoder wrote.
    /// </summary>
    private static byte[] InsertAfterApps(byte[] jpeg, byte[] segments)
    {
        var at = 2;
        // APP0 to APP15 are markers 0xE0–0xEF; the scan stops at the first other marker.
        while (at + 4 <= jpeg.Length && jpeg[at] == 0xFF && jpeg[at + 1] is >= 0xE0 and <= 0xEF)
        {
            at += 2 + BinaryPrimitives.ReadUInt16BigEndian(jpeg.AsSpan(at + 2));
        }
        return [.. jpeg.AsSpan(0, at), .. segments, .. jpeg.AsSpan(at)];
    }

    private static int IndexOf(byte[] haystack, byte[] needle)
    {
        // Returns the first match, or −1 when there is none.
        return haystack.AsSpan().IndexOf(needle);
    }

    private static void U32(List<byte> bytes, uint value)
    {
        bytes.Add((byte)(value >> 24));
        bytes.Add((byte)(value >> 16));
        bytes.Add((byte)(value >> 8));
        bytes.Add((byte)value);
    }

    /// <summary>
    /// Writes the two's-complement bits, so −1 becomes FF FF FF FF.
    /// </summary>
    private static void I32(List<byte> bytes, int value) => U32(bytes, (uint)value);

    /// <summary>Widths 8–32768, new-style RLE except for the codec's own flat rows.</summary>
    public static (int Width, int Height, byte[] Rgbe) ReadRgbe(string path)
    {
        var data = File.ReadAllBytes(path);
        var at = 0;
        // Reads up to a line feed and steps past it; a last line without one runs to the end of
        // the data.
        string Line()
        {
            var start = at;
            while (at < data.Length && data[at] != 10)
            {
                at++;
            }
            var result = Encoding.ASCII.GetString(data, start, at - start);
            at++;
            return result;
        }

        if (!Line().StartsWith("#?", StringComparison.Ordinal))
        {
            throw new InvalidDataException(path + " is not a Radiance HDR image.");
        }
        // Header lines up to the first empty one are skipped unread.
        while (Line().Length != 0)
        {
        }

        var resolution = Line().Split(' ');
        // Only "-Y height +X width" is accepted: rows top to bottom, pixels left to right.
        if (resolution.Length != 4 || resolution[0] != "-Y" || resolution[2] != "+X")
        {
            throw new InvalidDataException(path + " is not stored top row first.");
        }

        var height = int.Parse(resolution[1], CultureInfo.InvariantCulture);
        var width = int.Parse(resolution[3], CultureInfo.InvariantCulture);
        // The product is checked in long so width·height·4 cannot overflow int before the
        // allocation.
        if (width <= 0 || height <= 0 || (long)width * height * 4 > Array.MaxLength)
        {
            throw new InvalidDataException(path + " has an unsupported size of " + width + "x" + height + ".");
        }
        var rgbe = new byte[width * height * 4];
        for (var row = 0; row < height; row++)
        {
            var offset = row * width * 4;
            // A row is run-length decoded only when the width is in range and the row starts with
            // 2, 2 and the width in two big-endian bytes; anything else is copied as width·4 raw
            // bytes.
            if (!(width is >= 8 and < 32768 && data[at] == 2 && data[at + 1] == 2
                && ((data[at + 2] << 8) | data[at + 3]) == width))
            {
                Buffer.BlockCopy(data, at, rgbe, offset, width * 4);
                at += width * 4;
            }
            else
            {
                at += 4;
                // An encoded row stores all red bytes, then green, blue and exponent, each as runs
                // that together fill the width.
                for (var channel = 0; channel < 4; channel++)
                {
                    var i = 0;
                    while (i < width)
                    {
                        int count = data[at++];
                        // A count above 128 repeats the next byte count − 128 times; for example,
                        // 131 followed by 0x40 writes 0x40 into three pixels.
                        if (count > 128)
                        {
                            count -= 128;
                            if (count > width - i)
                            {
                                throw new InvalidDataException(path + " has a run longer than its row.");
                            }
                            var value = data[at++];
                            for (var n = 0; n < count; n++)
                            {
                                rgbe[offset + (i + n) * 4 + channel] = value;
                            }
                        }
                        else
                        {
                            // Otherwise count literal bytes follow; a zero count would never
                            // advance i, and an overlong one would spill into the next row, so
                            // both throw.
                            if (count == 0 || count > width - i)
                            {
                                throw new InvalidDataException(path + " has a run that does not fit its row.");
                            }
                            for (var n = 0; n < count; n++)
                            {
                                rgbe[offset + (i + n) * 4 + channel] = data[at++];
                            }
                        }
                        i += count;
                    }
                }
            }
        }
        return (width, height, rgbe);
    }
}
