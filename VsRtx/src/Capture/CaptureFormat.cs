/*
 * Serialises a SceneCapture into a versioned, little-endian binary stream tagged with a magic
 * header, and reads it back. Write always emits the newest version in a fixed field order. Read
 * consumes that same order and skips the sections an older version lacks, so those keep their
 * defaults. Every array and string is a 32-bit element count followed by the raw element bytes,
 * handled by WriteArray and ReadArray; ReadCount rejects negative counts. Summarise is separate
 * and tallies meshes, vertices and triangles per render pass.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace VsRtx.Capture;

/// <summary>The on-disk shape of a scene capture.</summary>
public static class CaptureFormat
{
    // Version 2 adds the season, the sea level, the block texture size and the colour maps; a
    // version 1 capture still loads without them.
    //
    // Version 3 adds per-vertex frost — the 0..255 weight the game writes into CustomBytes[0] —
    // one number beside each vertex. Where a mesh has none the column is written empty, so a
    // version 2 capture reads as one without any of its vertices being frosted.
    //
    // Version 4 adds the sub-ids of the blended layer.
    public const uint Version = 4;

    /// <summary>
    /// These are eight ASCII bytes. Because the property returns a u8 literal, it points at static
    /// data instead of allocating on each use.
    /// </summary>
    private static System.ReadOnlySpan<byte> Magic => "VSRTXCAP"u8;

    public static void Write(SceneCapture capture, Stream stream)
    {
        ArgumentNullException.ThrowIfNull(capture);
        ArgumentNullException.ThrowIfNull(stream);

        // The arrays are written as their in-memory bytes, so captures are little-endian only.
        if (!BitConverter.IsLittleEndian)
        {
            throw new PlatformNotSupportedException("Captures are little-endian.");
        }

        // With leaveOpen, disposing the writer leaves the caller's stream open. The encoding goes
        // unused, because strings are written through WriteString instead of BinaryWriter's own
        // string format.
        using var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true);
        writer.Write(Magic);
        writer.Write(Version);
        WriteString(writer, capture.GameVersion);
        // The timestamp is stored as UTC ticks. A DateTime whose Kind is Unspecified is treated as
        // local time by ToUniversalTime.
        writer.Write(capture.CreatedUtc.ToUniversalTime().Ticks);

        writer.Write(capture.Camera.X);
        writer.Write(capture.Camera.Y);
        writer.Write(capture.Camera.Z);
        writer.Write(capture.Camera.Yaw);
        writer.Write(capture.Camera.Pitch);

        writer.Write(capture.SunX);
        writer.Write(capture.SunY);
        writer.Write(capture.SunZ);

        // Version 2: the season, the sea level, the block texture size and the colour maps.
        writer.Write(capture.SeasonRel);
        writer.Write(capture.SeasonTemperature);
        writer.Write(capture.SeaLevel);
        writer.Write(capture.BlockTextureSizeX);
        writer.Write(capture.BlockTextureSizeY);
        // The count goes first, then each map in the same field order that Read uses: Code,
        // AtlasNumber, X, Y, Width, Height.
        writer.Write(capture.ColourMaps.Count);
        foreach (CaptureColourMap map in capture.ColourMaps)
        {
            WriteString(writer, map.Code);
            writer.Write(map.AtlasNumber);
            writer.Write(map.X);
            writer.Write(map.Y);
            writer.Write(map.Width);
            writer.Write(map.Height);
        }

        writer.Write(capture.AtlasPages.Count);
        foreach (CaptureAtlasPage page in capture.AtlasPages)
        {
            writer.Write(page.Width);
            writer.Write(page.Height);
            WriteArray(writer, page.Rgba);
        }

        writer.Write(capture.AtlasEntries.Count);
        foreach (CaptureAtlasEntry entry in capture.AtlasEntries)
        {
            writer.Write(entry.SubId);
            writer.Write(entry.AtlasNumber);
            writer.Write(entry.X1);
            writer.Write(entry.Y1);
            writer.Write(entry.X2);
            writer.Write(entry.Y2);
            WriteString(writer, entry.Location);
        }

        writer.Write(capture.Regions.Count);
        foreach (CaptureRegion region in capture.Regions)
        {
            writer.Write(region.OriginX);
            writer.Write(region.OriginY);
            writer.Write(region.OriginZ);
            writer.Write(region.Dimension);
            writer.Write(region.Edge);

            writer.Write(region.Meshes.Count);
            foreach (CaptureMesh mesh in region.Meshes)
            {
                writer.Write(mesh.RenderPass);
                writer.Write(mesh.AtlasNumber);
                // The cast keeps only the low 8 bits of the LodBucket value. Read casts the byte
                // straight back.
                writer.Write((byte)mesh.Lod);
                // VertexCount is stored as its own field beside the arrays. Read restores it as
                // written without comparing it to the array lengths.
                writer.Write(mesh.VertexCount);
                WriteArray(writer, mesh.Xyz);
                WriteArray(writer, mesh.Uv);
                WriteArray(writer, mesh.Rgba);
                // Version 3. The frost column is per vertex, so it travels and counts the same
                // way the others do.
                WriteArray(writer, mesh.Frost);
                WriteArray(writer, mesh.Flags);
                WriteArray(writer, mesh.CustomInts);
                WriteArray(writer, mesh.CustomFloats);
                WriteArray(writer, mesh.CustomShorts);
                WriteArray(writer, mesh.Indices);
            }
        }

        // Version 4. Sorted so that two runs over the same game write the same bytes.
        int[] blended = capture.BlendedLayerSubIds.ToArray();
        Array.Sort(blended);
        WriteArray(writer, blended);
    }

    public static SceneCapture Read(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);

        using var reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: true);
        Span<byte> magic = stackalloc byte[8];
        // A stream shorter than eight bytes also ends up here, reported as not a capture.
        if (reader.Read(magic) != magic.Length || !magic.SequenceEqual(Magic))
        {
            throw new InvalidDataException("Not a vs-rtx scene capture.");
        }

        uint version = reader.ReadUInt32();
        // Version 0 and anything newer than this reader are refused before any further field is
        // read.
        if (version is < 1 or > Version)
        {
            throw new InvalidDataException($"Capture version {version} is not supported; this reader understands versions 1 to {Version}.");
        }

        // An object initialiser runs its assignments in textual order, so the reads happen in the
        // order Write used. Reordering these lines would shift every field after them.
        var capture = new SceneCapture
        {
            GameVersion = ReadString(reader),
            CreatedUtc = new System.DateTime(reader.ReadInt64(), System.DateTimeKind.Utc),
            Camera = new CaptureCamera
            {
                X = reader.ReadDouble(),
                Y = reader.ReadDouble(),
                Z = reader.ReadDouble(),
                Yaw = reader.ReadSingle(),
                Pitch = reader.ReadSingle()
            },
            SunX = reader.ReadSingle(),
            SunY = reader.ReadSingle(),
            SunZ = reader.ReadSingle()
        };

        // A version 1 capture leaves the season, sea level and texture size at 0 and ColourMaps
        // empty.
        if (version >= 2)
        {
            capture.SeasonRel = reader.ReadSingle();
            capture.SeasonTemperature = reader.ReadSingle();
            capture.SeaLevel = reader.ReadSingle();
            capture.BlockTextureSizeX = reader.ReadSingle();
            capture.BlockTextureSizeY = reader.ReadSingle();
            int colourMapCount = ReadCount(reader);
            for (int i = 0; i < colourMapCount; i++)
            {
                capture.ColourMaps.Add(new CaptureColourMap
                {
                    Code = ReadString(reader),
                    AtlasNumber = reader.ReadInt32(),
                    X = reader.ReadSingle(),
                    Y = reader.ReadSingle(),
                    Width = reader.ReadSingle(),
                    Height = reader.ReadSingle()
                });
            }
        }

        int pageCount = ReadCount(reader);
        for (int i = 0; i < pageCount; i++)
        {
            capture.AtlasPages.Add(new CaptureAtlasPage
            {
                Width = reader.ReadInt32(),
                Height = reader.ReadInt32(),
                Rgba = ReadArray<byte>(reader)
            });
        }

        int entryCount = ReadCount(reader);
        for (int i = 0; i < entryCount; i++)
        {
            capture.AtlasEntries.Add(new CaptureAtlasEntry
            {
                SubId = reader.ReadInt32(),
                AtlasNumber = reader.ReadInt32(),
                X1 = reader.ReadSingle(),
                Y1 = reader.ReadSingle(),
                X2 = reader.ReadSingle(),
                Y2 = reader.ReadSingle(),
                Location = ReadString(reader)
            });
        }

        int regionCount = ReadCount(reader);
        for (int i = 0; i < regionCount; i++)
        {
            var region = new CaptureRegion
            {
                OriginX = reader.ReadInt32(),
                OriginY = reader.ReadInt32(),
                OriginZ = reader.ReadInt32(),
                Dimension = reader.ReadInt32(),
                Edge = reader.ReadBoolean()
            };

            int meshCount = ReadCount(reader);
            for (int m = 0; m < meshCount; m++)
            {
                // As above, the initialiser's order is the read order. The Frost condition only
                // decides whether a column is read at this position.
                var mesh = new CaptureMesh
                {
                    RenderPass = reader.ReadInt32(),
                    AtlasNumber = reader.ReadInt32(),
                    Lod = (LodBucket)reader.ReadByte(),
                    VertexCount = reader.ReadInt32(),
                    Xyz = ReadArray<float>(reader),
                    Uv = ReadArray<float>(reader),
                    Rgba = ReadArray<byte>(reader),
                    // A version 2 capture predates this column: every vertex of it is unfrosted,
                    // which is what the empty column says too.
                    Frost = version >= 3 ? ReadArray<byte>(reader) : System.Array.Empty<byte>(),
                    Flags = ReadArray<int>(reader),
                    CustomInts = ReadArray<int>(reader),
                    CustomFloats = ReadArray<float>(reader),
                    CustomShorts = ReadArray<short>(reader),
                    Indices = ReadArray<int>(reader)
                };
                region.Meshes.Add(mesh);
            }

            capture.Regions.Add(region);
        }

        // Before version 4 the blended set stays empty.
        if (version >= 4)
        {
            // BlendedLayerSubIds has no setter, so the stored ids are added to the existing set.
            capture.BlendedLayerSubIds.UnionWith(ReadArray<int>(reader));
        }

        return capture;
    }

    private static void WriteArray<T>(BinaryWriter writer, T[] values) where T : unmanaged
    {
        // The prefix counts elements, not bytes. For example, a float[3] writes 3 followed by 12
        // bytes.
        writer.Write(values.Length);
        // AsBytes reinterprets the array's memory as bytes without copying. The bytes are
        // therefore in platform order, which is why Write checks for little-endian.
        writer.Write(System.Runtime.InteropServices.MemoryMarshal.AsBytes(values.AsSpan()));
    }

    private static T[] ReadArray<T>(BinaryReader reader) where T : unmanaged
    {
        // The count is in elements; AsBytes yields count × sizeof(T) bytes to fill.
        var values = new T[ReadCount(reader)];
        Span<byte> span = System.Runtime.InteropServices.MemoryMarshal.AsBytes(values.AsSpan());

        // A read may return fewer bytes than asked for, so read until the column is full;
        // stopping short would return a column of noise.
        while (!span.IsEmpty)
        {
            // Read fills as much of the span as it can and returns 0 only at the end of the
            // stream.
            int read = reader.Read(span);
            if (read == 0)
            {
                throw new EndOfStreamException("The capture is truncated.");
            }

            span = span.Slice(read);
        }

        return values;
    }

    /// <summary>
    /// Strings are a byte count followed by UTF-8 bytes. This differs from BinaryWriter's own 7-bit
    /// length format, so the two are not interchangeable.
    /// </summary>
    private static void WriteString(BinaryWriter writer, string value) => WriteArray(writer, Encoding.UTF8.GetBytes(value));
    private static string ReadString(BinaryReader reader) => Encoding.UTF8.GetString(ReadArray<byte>(reader));

    private static int ReadCount(BinaryReader reader)
    {
        int count = reader.ReadInt32();
        if (count < 0)
        {
            throw new InvalidDataException("The capture has a negative count; it is corrupt.");
        }

        return count;
    }

    /// <summary>Counts per render pass, for the report. Vertices and triangles.</summary>
    public static IReadOnlyDictionary<int, (int Meshes, long Vertices, long Triangles)> Summarise(SceneCapture capture)
    {
        ArgumentNullException.ThrowIfNull(capture);

        // The key is the render pass. A pass appears only if at least one mesh uses it.
        var summary = new Dictionary<int, (int, long, long)>();
        foreach (CaptureRegion region in capture.Regions)
        {
            foreach (CaptureMesh mesh in region.Meshes)
            {
                (int meshes, long vertices, long triangles) = summary.GetValueOrDefault(mesh.RenderPass);
                // GetValueOrDefault gives (0, 0, 0) the first time a pass is seen. Triangles use
                // integer division, so 7 indices count as 2. The long sums keep large scenes from
                // overflowing int.
                summary[mesh.RenderPass] = (meshes + 1, vertices + mesh.VertexCount, triangles + mesh.Indices.Length / 3);
            }
        }

        return summary;
    }
}
