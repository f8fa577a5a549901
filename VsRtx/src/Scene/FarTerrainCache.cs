/*
 * Turns a region's column page into a compressed byte body and back, and writes the body after a
 * keyed header into a per-save cache file. Encode lays the planes end to end in the order Planes
 * fixes for both directions, appends the palette and Brotli-compresses the lot, falling back to
 * raw bytes. Decode checks every header field and length before reading the payload and returns
 * null instead of throwing on bad data. Write puts a magic tag, the format version and the key
 * before the body, while FileName and FolderFor name the region's file and its save's folder.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace VsRtx.Scene;

/// <summary>
/// What a cached far region was built under: the world's seed and dimensions, the grid, and
/// the sampler's tag.
/// </summary>
public sealed record FarTerrainCacheKey(
    long Seed,
    int RegionSize,
    int GridSize,
    int MapSizeY,
    int SeaLevel,
    string SamplerTag,
    int Margin = FarTerrainGrid.DefaultMargin,
    int Supersample = FarTerrainGrid.DefaultSupersample);

/// <summary>
/// The far field's persistence — a region's columns written down once and read back instead of
/// being re-sampled.
/// </summary>
/// <remarks>
/// A region's cache is one file, named by its coordinates (<see cref="FileName"/>), in a folder per
/// save (<see cref="FolderFor"/>). The key it was built under is written into the file's header.
/// </remarks>
public static class FarTerrainCache
{
    /// <summary>The format version written into every file's header.</summary>
    public const int FormatVersion = 4;

    /// <summary>
    /// Column bytes in a body: u16 height (2) + i32 climate (4) + seven byte planes (7).
    /// </summary>
    private const int BytesPerColumn = 13;

    /// <summary>
    /// Five little-endian int32 fields: grid size, margin, min height, max height and payload
    /// length.
    /// </summary>
    private const int BodyHeaderBytes = 20;

    /// <summary>
    /// Brotli quality runs from 0 to 11.
    /// </summary>
    private const int BrotliQuality = 5;

    /// <summary>
    /// BrotliEncoder takes the window as log2 of its size, so 22 means a 4 MiB sliding window.
    /// </summary>
    private const int BrotliWindow = 22;

    private static ReadOnlySpan<byte> Magic => "VSRTXFAR"u8;

    /// <summary>One region's file name under its folder, placed by its coordinates.</summary>
    public static string FileName(int regionX, int regionZ) =>
        string.Create(CultureInfo.InvariantCulture, $"r{regionX}.{regionZ}.vsrtxfar");

    /// <summary>
    /// Encode the body: <c>[gridSize][margin][minHeight][maxHeight][rawLen]</c> then the Brotli bytes
    /// of the heights, the climate colours, the seven byte planes and the palette.
    /// </summary>
    /// <remarks>
    /// A negative length means the payload is stored raw (|length| bytes).
    /// </remarks>
    public static byte[] Encode(FarRegionColumns columns)
    {
        ArgumentNullException.ThrowIfNull(columns);
        int n = columns.Heights.Length;
        byte[] palette = EncodePalette(columns.Palette);
        // For gridSize 128 and margin 1 this is 17,161 × 13 = 223,093 bytes plus the palette,
        // which takes at least 4 bytes for its count even when empty.
        byte[] raw = new byte[n * BytesPerColumn + palette.Length];
        var dst = raw.AsSpan();
        // Values are written plane by plane, not column by column: all heights, then all climate
        // colours, then each byte plane, the same order Decode reads them in.
        foreach (ushort h in columns.Heights) { BinaryPrimitives.WriteUInt16LittleEndian(dst, h); dst = dst[2..]; }
        foreach (int c in columns.ClimateColours) { BinaryPrimitives.WriteInt32LittleEndian(dst, c); dst = dst[4..]; }
        foreach (var plane in Planes(columns)) { plane.CopyTo(dst); dst = dst[plane.Length..]; }
        palette.CopyTo(dst);

        // GetMaxCompressedLength sizes the buffer for the worst case of this input.
        byte[] compressed = new byte[BrotliEncoder.GetMaxCompressedLength(raw.Length)];
        bool ok = BrotliEncoder.TryCompress(raw, compressed, out int compressedLength, BrotliQuality, BrotliWindow);
        // A payload that does not compress is stored raw with a negative length.
        if (!ok)
            compressedLength = 0;

        var body = new byte[BodyHeaderBytes + (compressedLength > 0 ? compressedLength : raw.Length)];
        BinaryPrimitives.WriteInt32LittleEndian(body, columns.GridSize);
        BinaryPrimitives.WriteInt32LittleEndian(body.AsSpan(4), columns.Margin);
        BinaryPrimitives.WriteInt32LittleEndian(body.AsSpan(8), columns.MinHeight);
        BinaryPrimitives.WriteInt32LittleEndian(body.AsSpan(12), columns.MaxHeight);
        // The header always stores the uncompressed length; negated, it tells Decode that raw
        // bytes follow, and because raw is never empty the sign is never ambiguous.
        BinaryPrimitives.WriteInt32LittleEndian(body.AsSpan(16), compressedLength > 0 ? raw.Length : -raw.Length);
        (compressedLength > 0 ? compressed.AsSpan(0, compressedLength) : raw).CopyTo(body.AsSpan(BodyHeaderBytes));
        return body;
    }

    /// <summary>Decode a body — <c>null</c> when it is not one (wrong size, broken stream).</summary>
    /// <returns>
    /// The column page that was encoded; <c>null</c> when this is not a body this build wrote.
    /// </returns>
    public static FarRegionColumns Decode(byte[] body)
    {
        ArgumentNullException.ThrowIfNull(body);
        // Fewer than 20 bytes cannot hold the header.
        if (body.Length < BodyHeaderBytes) return null;
        int gridSize = BinaryPrimitives.ReadInt32LittleEndian(body);
        int margin = BinaryPrimitives.ReadInt32LittleEndian(body.AsSpan(4));
        int minHeight = BinaryPrimitives.ReadInt32LittleEndian(body.AsSpan(8));
        int maxHeight = BinaryPrimitives.ReadInt32LittleEndian(body.AsSpan(12));
        int signedRawLength = BinaryPrimitives.ReadInt32LittleEndian(body.AsSpan(16));
        // These ranges are checked before FarRegionColumns allocates its planes, so a corrupt
        // header cannot ask for a huge page or a negative margin.
        if (gridSize is < 1 or > 4096 || margin is < 0 or > 8) return null;
        var result = new FarRegionColumns(gridSize, margin);
        int expected = result.Heights.Length * BytesPerColumn;
        int rawLen = Math.Abs(signedRawLength);
        // The payload has to hold the 13 bytes per column plus at least the palette's 4-byte
        // count, and no more than 1 MiB of palette beyond that.
        if (rawLen < expected + 4 || rawLen > expected + 1_048_576) return null; // planes + palette fits any real palette

        var compressed = body.AsSpan(BodyHeaderBytes);
        byte[] raw;
        if (signedRawLength < 0)
        {
            // A raw payload has to fill the rest of the body exactly.
            if (compressed.Length != rawLen) return null;
            raw = compressed.ToArray();
        }
        else
        {
            raw = new byte[rawLen];
            // A stream that decompresses to any length other than the one the header states is
            // rejected.
            if (!BrotliDecoder.TryDecompress(compressed, raw, out int written) || written != rawLen)
                return null;
        }
        var span = raw.AsSpan();
        // The length checks above guarantee that the planes fit, so only the palette can run
        // short.
        for (int i = 0; i < result.Heights.Length; i++) { result.Heights[i] = BinaryPrimitives.ReadUInt16LittleEndian(span); span = span[2..]; }
        for (int i = 0; i < result.ClimateColours.Length; i++) { result.ClimateColours[i] = BinaryPrimitives.ReadInt32LittleEndian(span); span = span[4..]; }
        foreach (var plane in Planes(result)) { span[..plane.Length].CopyTo(plane); span = span[plane.Length..]; }
        // DecodePalette also fails when bytes are left over, so the payload has to end exactly
        // where the palette ends.
        if (!DecodePalette(span, result.Palette)) return null;
        // A surface index has to resolve in the palette it points into.
        foreach (byte[] traits in new[] { result.Ground, result.Canopy })
            foreach (byte index in traits)
                if (index != 0 && index >= result.Palette.Count) return null;
        // The bounds come from the header as written; they are not recomputed from the heights.
        result.SetBounds(minHeight, maxHeight);
        return result;
    }

    /// <summary>The seven byte planes, in the order <see cref="Encode"/> and <see cref="Decode"/> agree on.</summary>
    private static byte[][] Planes(FarRegionColumns columns) => new[]
    {
        columns.Rainfall, columns.Temperature,
        columns.ForestDensity, columns.ShrubDensity,
        columns.Ground, columns.Canopy, columns.CanopyCover,
    };

    private static byte[] EncodePalette(List<string> palette)
    {
        using var stream = new MemoryStream();
        // The inner writer is disposed before ToArray, so everything it wrote has reached the
        // stream.
        using (var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true))
        {
            // The count goes first as an int32, then each code as a length-prefixed BinaryWriter
            // string.
            writer.Write(palette.Count);
            foreach (string code in palette) writer.Write(code);
        }
        return stream.ToArray();
    }

    private static bool DecodePalette(ReadOnlySpan<byte> bytes, List<string> palette)
    {
        using var stream = new MemoryStream(bytes.ToArray());
        using var reader = new BinaryReader(stream, Encoding.UTF8);
        try
        {
            int count = reader.ReadInt32();
            // 256 is the most entries a palette built by PaletteIndex can hold.
            if (count is < 0 or > 256) return false;
            for (int i = 0; i < count; i++) palette.Add(reader.ReadString());
            return stream.Position == stream.Length;
        }
        catch (Exception ex) when (ex is EndOfStreamException or IOException) { return false; }
    }

    /// <summary>Write one region: the header with its key, then the body.</summary>
    public static void Write(Stream target, FarTerrainCacheKey key, byte[] body)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(body);
        // leaveOpen keeps the caller's stream usable after this writer is disposed.
        using var writer = new BinaryWriter(target, Encoding.UTF8, leaveOpen: true);
        // The header order is the 8 magic bytes, the int32 format version, the int64 seed, five
        // int32 key fields and the length-prefixed sampler tag, then the body's int32 length and
        // its bytes.
        writer.Write(Magic);
        writer.Write(FormatVersion);
        writer.Write(key.Seed);
        writer.Write(key.RegionSize);
        writer.Write(key.GridSize);
        writer.Write(key.MapSizeY);
        writer.Write(key.SeaLevel);
        writer.Write(key.Supersample);
        writer.Write(key.SamplerTag);
        writer.Write(body.Length);
        writer.Write(body);
    }

    /// <summary>
    /// A save → its folder under the cache root: the save's identifier with every character other
    /// than an ASCII letter, digit, '-' or '_' replaced by '_', or "unnamed" when that is empty.
    /// </summary>
    /// <summary>
    /// The body of a cache file that <see cref="Write"/> wrote for this same key, or null when the
    /// file is from another format, world, sampler, supersampling or margin, or is cut short.
    /// </summary>
    public static byte[]? TryReadBody(Stream source, FarTerrainCacheKey key)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(key);
        using var reader = new BinaryReader(source, Encoding.UTF8, leaveOpen: true);
        try
        {
            if (!reader.ReadBytes(Magic.Length).AsSpan().SequenceEqual(Magic) || reader.ReadInt32() != FormatVersion
                || reader.ReadInt64() != key.Seed || reader.ReadInt32() != key.RegionSize || reader.ReadInt32() != key.GridSize
                || reader.ReadInt32() != key.MapSizeY || reader.ReadInt32() != key.SeaLevel || reader.ReadInt32() != key.Supersample
                || reader.ReadString() != key.SamplerTag)
                return null;
            int length = reader.ReadInt32();
            if (length < BodyHeaderBytes) return null;
            byte[] body = reader.ReadBytes(length);
            // The margin is the one key field only the body carries.
            return body.Length == length && BinaryPrimitives.ReadInt32LittleEndian(body.AsSpan(4)) == key.Margin ? body : null;
        }
        catch (EndOfStreamException) { return null; }
    }

    public static string FolderFor(string savegameIdentifier)
    {
        ArgumentNullException.ThrowIfNull(savegameIdentifier);
        var sanitised = new StringBuilder(savegameIdentifier.Length);
        // char.IsAsciiLetterOrDigit also rejects non-ASCII letters, so "Welt ü" becomes "Welt__".
        foreach (char c in savegameIdentifier) sanitised.Append(char.IsAsciiLetterOrDigit(c) || c is '-' or '_' ? c : '_');
        var folder = sanitised.ToString();
        return folder.Length > 0 ? folder : "unnamed";
    }
}
