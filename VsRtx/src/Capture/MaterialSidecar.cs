/*
 * Defines one flattened material record, an atlas repaint and the whole sidecar, and the binary
 * layout that stores them. MaterialSidecarFormat.Write emits a fixed sequence: magic, version,
 * contract, page size, then per page the normal bytes, surface bytes and id array, then the
 * patches, then the materials. Read walks the same sequence and branches on the stored version, so
 * an older file still loads with its newer fields left at their defaults. Any change to the field
 * order in Write must be mirrored in Read.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace VsRtx.Capture;

/// <summary>One material, flattened: the rule set, the preset, and the original rule file all collapse
/// into this one record before the sidecar is written, so no cross-reference survives to dangle.
/// A rule is addressed by its index here, not by its name, and a rule
/// resolves to a material by <see cref="Location"/>, never by the rule's own string.</summary>
public sealed class SidecarMaterial
{
    /// <summary>The material's name in the export's own reference: <c>mod:cell</c>.</summary>
    public string Location { get; set; } = "";

    /// <summary>Average brightness in nits.</summary>
    public float EmissiveNits { get; set; }

    /// <summary>
    /// The glow colour, written beside EmissiveNits as three raw floats; the format neither
    /// normalises nor clamps them.
    /// </summary>
    public float EmissiveR { get; set; }
    public float EmissiveG { get; set; }
    public float EmissiveB { get; set; }

    /// <summary>The rule said so, not the classifier, not the shader, not the default. An explicit
    /// <c>emissiveNits: 0</c> sets this too, which is how a rule cancels a shader's floor.</summary>
    public bool Authored { get; set; }

    /// <summary>A water face: the shader and the volume both handle and transmission, so the atlas's
    /// own alpha (flow strength, foam) must not be baked into the colour as well.</summary>
    public bool BlendedLayer { get; set; }

    /// <summary>This material's own highlight tightness, and its consequence.</summary>
    public ShineClass ShineClass { get; set; }

    /// <summary>The index of refraction this material's own surface has.</summary>
    public float Ior { get; set; }

    /// <summary>Whether this material counts as ground for the path tracer's near-field cap: true says
    /// yes, false says no, and null says nothing, which leaves the choice to whatever reads this
    /// material by kind. Distinct from <see cref="BlendedLayer"/>, which is about transmission.</summary>
    public bool? Solid { get; set; }

    /// <summary>This material's own brightness waveform, and its consequence.</summary>
    public float FlickerAmplitude { get; set; }

    /// <summary>
    /// Stored only in version 3 files; a material read from an older file keeps 0 here, as it does
    /// for FlickerAmplitude.
    /// </summary>
    public float FlickerHz { get; set; }

    /// <summary>This material's own absorption colour and distance: what its matter takes
    /// out of light travelling through it. Distinct from <see cref="BlendedLayer"/> and
    /// <see cref="Solid"/>, which are about the surface, not the volume.</summary>
    public float AbsorptionR { get; set; }

    /// <summary>
    /// Like AbsorptionR, these three are read back only from version 3 files and stay 0 for older
    /// ones.
    /// </summary>
    public float AbsorptionG { get; set; }
    public float AbsorptionB { get; set; }
    public float AbsorptionDistance { get; set; }

    /// <summary>Which class of light this material's matter makes, for the RTX recipe: glass is bright
    /// and directional, smoke is dim and where the ray is shortest, fog is dense at distance and near
    /// nothing close to.</summary>
    public LightKind LightKind { get; set; }

    /// <summary>The fields packed the way the replacement shader reads them, so the list is a flat
    /// buffer rather than a set of optionals: bit 0 <see cref="BlendedLayer"/>, bits 1 and 2
    /// <see cref="Solid"/> (neither set when unsaid), bits 8 to 10 <see cref="ShineClass"/>, bits 16
    /// to 23 the body transmission, and bits 24 to 26 <see cref="LightKind"/>.</summary>
    public uint Flags =>
        (BlendedLayer ? MaterialSidecarFormat.FlagBlendedLayer : 0)
        | (Solid == true ? MaterialSidecarFormat.FlagSolid : 0)
        | (Solid == false ? MaterialSidecarFormat.FlagThin : 0)
        | ((uint)ShineClass << ShineClasses.FlagShift)
        | ((uint)MathF.Round(Math.Clamp(BodyTransmission, 0f, 1f) * 255f)
          << MaterialSidecarFormat.BodyTransmissionShift)
        | (((uint)LightKind & LightKinds.FlagMask) << LightKinds.FlagShift);

    /// <summary>How much of the light reaching this material's body, behind the surface, passes through
    /// it rather than stopping, from 0 to 1.</summary>
    public float BodyTransmission { get; set; }

    /// <summary>An independent copy: a rule cancels a shader's floor by copying a preset and adjusting
    /// the copy, so no rule may be able to change another's.</summary>
    public SidecarMaterial Copy() => (SidecarMaterial)MemberwiseClone();
}

/// <summary>One repaint of the shared atlas's base picture: a region of one page's fallback colour image
/// (the game's own 2D colour atlas) copied into the sidecar so the companion .vox can use it, so a
/// material may carry its own colour alongside its brightness.</summary>
public sealed class SidecarBasePatch
{
    /// <summary>
    /// Which page, and which rectangle of it, the patch covers. They are written as plain 32-bit
    /// ints and read back unchecked, so keeping Rgba at Width * Height * 4 bytes is the writer's
    /// job.
    /// </summary>
    public int Page { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }

    /// <summary>Width * Height RGBA texels, row-major.</summary>
    public byte[] Rgba { get; set; } = [];
}

/// <summary>The non-colour half of an export: the two maps per page, the material list, and
/// the map from each voxel's id to its row.
/// <para>This runs ahead of the `.vox` it belongs to. A `.vox` holds at most 256 voxel ids, and the
/// full game does not fit, so the voxel data that pairs with this is a
/// variant per mod, on top of the one unconfigured export kept otherwise. The sidecar itself is the
/// same for all of them: the packed atlas is one world and the id map indexes it.</para></summary>
public sealed class MaterialSidecar
{
    /// <summary>
    /// Written as a length-prefixed UTF-8 string straight after the version; the format stores it
    /// but never interprets it.
    /// </summary>
    public string Contract { get; set; } = "";
    /// <summary>
    /// Stored as two ints and never compared with the length of any page's byte arrays.
    /// </summary>
    public int PageWidth { get; set; }
    public int PageHeight { get; set; }

    /// <summary>Two per page, in order.</summary>
    public List<byte[]> NormalPages { get; } = [];

    /// <summary>
    /// Kept parallel to NormalPages, because Write indexes this list with the NormalPages index.
    /// </summary>
    public List<byte[]> SurfacePages { get; } = [];

    /// <summary>One per page: the id of the material at each texel.</summary>
    public List<ushort[]> IdPages { get; } = [];

    /// <summary>Each repaint the exporter applied, in order: a rule's colour argument, or the game's own
    /// colour for a mutation-coloured cell. These are copied and re-painted onto the export's 2D
    /// colour atlas so the companion .vox can use them.</summary>
    public List<SidecarBasePatch> BasePatches { get; } = [];

    /// <summary>
    /// Written and read in list order, so each material keeps its position, and so its row, across
    /// a round trip.
    /// </summary>
    public List<SidecarMaterial> Materials { get; } = [];
}

/// <summary>The sidecar's file format. Little-endian throughout.</summary>
public static class MaterialSidecarFormat
{
    /// <summary>The current layout (with <see cref="BodyTransmissionShift"/>; earlier versions
    /// remain readable).</summary>
    public const uint Version = 3;

    /// <summary>
    /// Bit 0 of the packed flags; bits 1 and 2 below carry Solid, and unpacking in Read treats the
    /// solid bit as winning if both are set.
    /// </summary>
    public const uint FlagBlendedLayer = 1 << 0;
    public const uint FlagSolid = 1 << 1;

    /// <summary>The rule said the surface is thin: a decal or glaze too flat to buy a volume
    /// of its own, drawn as a fading sheet its holder hides rather than as water. Neither solid nor thin
    /// set leaves the choice to the renderer's own classifier, as <see cref="SidecarMaterial.Solid"/> does.</summary>
    public const uint FlagThin = 1 << 2;

    /// <summary>Bits 16 to 23 of the flags: the material's body transmission, 0 to 255 scaled.</summary>
    public const int BodyTransmissionShift = 16;

    /// <summary>
    /// Eight bytes written raw, with no length prefix, at the very start of the stream; Read
    /// rejects any stream whose first eight bytes differ.
    /// </summary>
    private static ReadOnlySpan<byte> Magic => "VSRTXMAT"u8;

    /// <summary>
    /// Always writes the current version 3 layout, whatever version the sidecar was read from.
    /// </summary>
    public static void Write(MaterialSidecar sidecar, Stream stream)
    {
        ArgumentNullException.ThrowIfNull(sidecar);
        ArgumentNullException.ThrowIfNull(stream);

        // leaveOpen keeps the caller's stream usable after the writer is disposed, so the caller
        // still owns and closes it.
        using var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true);
        writer.Write(Magic);
        writer.Write(Version);

        // Strings go through WriteBytes, not BinaryWriter.Write(string), so their length is a
        // fixed 4-byte int, which is what ReadBytes expects.
        WriteBytes(writer, Encoding.UTF8.GetBytes(sidecar.Contract));
        writer.Write(sidecar.PageWidth);
        writer.Write(sidecar.PageHeight);

        writer.Write(sidecar.NormalPages.Count);
        // SurfacePages and IdPages are indexed by the NormalPages position, so all three lists
        // must hold the same number of pages; a shorter one throws ArgumentOutOfRangeException
        // partway through the write.
        for (var i = 0; i < sidecar.NormalPages.Count; i++)
        {
            WriteBytes(writer, sidecar.NormalPages[i]);
            WriteBytes(writer, sidecar.SurfacePages[i]);

            // The id count is in elements, not bytes, unlike WriteBytes; the ushorts follow as
            // their raw in-memory bytes, two per id.
            writer.Write(sidecar.IdPages[i].Length);
            writer.Write(MemoryMarshal.AsBytes(sidecar.IdPages[i].AsSpan()));
        }

        writer.Write(sidecar.BasePatches.Count);
        foreach (var patch in sidecar.BasePatches)
        {
            writer.Write(patch.Page);
            writer.Write(patch.X);
            writer.Write(patch.Y);
            writer.Write(patch.Width);
            writer.Write(patch.Height);
            WriteBytes(writer, patch.Rgba);
        }

        // Each material is 4 floats, one bool byte, the length-prefixed location, the uint flags,
        // then 7 floats; Read must consume them in exactly this order.
        writer.Write(sidecar.Materials.Count);
        foreach (var material in sidecar.Materials)
        {
            writer.Write(material.EmissiveNits);
            writer.Write(material.EmissiveR);
            writer.Write(material.EmissiveG);
            writer.Write(material.EmissiveB);
            writer.Write(material.Authored);
            WriteBytes(writer, Encoding.UTF8.GetBytes(material.Location));
            // Packs the flags. For example, BodyTransmission 0.5 becomes MathF.Round(127.5) = 128
            // in bits 16 to 23, which Read turns back into 128 / 255, about 0.502. So the value
            // survives only to about 1/255.
            writer.Write(material.Flags);
            writer.Write(material.Ior);
            writer.Write(material.FlickerAmplitude);
            writer.Write(material.FlickerHz);
            writer.Write(material.AbsorptionR);
            writer.Write(material.AbsorptionG);
            writer.Write(material.AbsorptionB);
            writer.Write(material.AbsorptionDistance);
        }
    }

    /// <summary>
    /// Throws InvalidDataException for a wrong magic, an unsupported version or a negative length,
    /// and EndOfStreamException when the stream ends early.
    /// </summary>
    public static MaterialSidecar Read(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);

        using var reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: true);

        var magic = new byte[8];
        // A stream shorter than eight bytes returns fewer than 8 from Read and is rejected here,
        // rather than at a later read.
        if (reader.Read(magic) != 8 || !magic.AsSpan().SequenceEqual(Magic))
            throw new InvalidDataException("Not a vs-rtx material sidecar.");

        var version = reader.ReadUInt32();
        // Accepts versions 1 through the current one; anything newer is refused, because its extra
        // fields would shift every later read.
        if (version is < 1 or > Version)
            throw new InvalidDataException($"Material sidecar version {version} is not supported; this reader understands versions 1 to {Version}.");

        var sidecar = new MaterialSidecar
        {
            Contract = Encoding.UTF8.GetString(ReadBytes(reader)),
            PageWidth = reader.ReadInt32(),
            PageHeight = reader.ReadInt32(),
        };

        var pageCount = reader.ReadInt32();
        for (var i = 0; i < pageCount; i++)
        {
            sidecar.NormalPages.Add(ReadBytes(reader));
            sidecar.SurfacePages.Add(ReadBytes(reader));

            // Mirrors the id write: an element count, then ReadExactly fills the array's bytes,
            // throwing EndOfStreamException on a truncated file.
            var ids = new ushort[reader.ReadInt32()];
            reader.BaseStream.ReadExactly(MemoryMarshal.AsBytes(ids.AsSpan()));
            sidecar.IdPages.Add(ids);
        }

        var patchCount = reader.ReadInt32();
        for (var i = 0; i < patchCount; i++)
            sidecar.BasePatches.Add(new SidecarBasePatch
            {
                Page = reader.ReadInt32(),
                X = reader.ReadInt32(),
                Y = reader.ReadInt32(),
                Width = reader.ReadInt32(),
                Height = reader.ReadInt32(),
                Rgba = ReadBytes(reader),
            });

        // Version 2 materials stop after the flags, and version 1 materials after the location;
        // the branches below depend on that.
        var materialCount = reader.ReadInt32();
        for (var i = 0; i < materialCount; i++)
        {
            var material = new SidecarMaterial
            {
                EmissiveNits = reader.ReadSingle(),
                EmissiveR = reader.ReadSingle(),
                EmissiveG = reader.ReadSingle(),
                EmissiveB = reader.ReadSingle(),
                Authored = reader.ReadBoolean(),
                Location = Encoding.UTF8.GetString(ReadBytes(reader)),
            };

            // A version 1 file predates the flags: none of its materials is a blended layer, its
            // shine classes are unknown, and its solidity is left unsaid.
            var flags = version >= 2 ? reader.ReadUInt32() : 0;
            // With flags 0 from a version 1 file, every field below falls to its default: not
            // blended, shine class 0, Solid null, transmission 0 and light kind 0.
            material.BlendedLayer = (flags & FlagBlendedLayer) != 0;
            // Three bits each for shine class and light kind, so only the values 0 to 7
            // round-trip.
            material.ShineClass = (ShineClass)((flags >> ShineClasses.FlagShift) & 7u);
            material.Solid = (flags & FlagSolid) != 0 ? true : (flags & FlagThin) != 0 ? false : null;
            material.BodyTransmission =
                ((flags >> BodyTransmissionShift) & 0xFF) / 255f;
            material.LightKind = (LightKind)((flags >> LightKinds.FlagShift) & LightKinds.FlagMask);

            // Version 3 added the refraction index, the flicker and the absorption;
            // an older file predates them all and leaves them unset.
            if (version >= 3)
            {
                // A version 2 file has flags but none of these seven floats, so they stay 0.
                material.Ior = reader.ReadSingle();
                material.FlickerAmplitude = reader.ReadSingle();
                material.FlickerHz = reader.ReadSingle();
                material.AbsorptionR = reader.ReadSingle();
                material.AbsorptionG = reader.ReadSingle();
                material.AbsorptionB = reader.ReadSingle();
                material.AbsorptionDistance = reader.ReadSingle();
            }

            sidecar.Materials.Add(material);
        }

        return sidecar;
    }

    // A count, then the bytes. A corrupt size must stop here rather than as an exception that is not
    // this format's.
    private static void WriteBytes(BinaryWriter writer, byte[] bytes)
    {
        // A 4-byte length, then the raw bytes; an empty array writes just a zero length.
        writer.Write(bytes.Length);
        writer.Write(bytes);
    }

    private static byte[] ReadBytes(BinaryReader reader)
    {
        // The length is read as a signed int, so a corrupt count can show up as negative and is
        // refused before any allocation.
        var length = reader.ReadInt32();
        if (length < 0)
            throw new InvalidDataException("The sidecar has a negative count; it is corrupt.");

        // BinaryReader.ReadBytes returns fewer bytes at the end of the stream rather than
        // throwing, so the length check below is what detects truncation.
        var bytes = reader.ReadBytes(length);
        if (bytes.Length != length)
            throw new EndOfStreamException("The sidecar is truncated.");

        return bytes;
    }
}
