/*
 * Opens a compiled pack and reads its header, rule files, problems and index into memory in one
 * pass, keeping a file handle for the pictures. Pack and Game map a request to the same keys the
 * compiler wrote and decompress a single picture by its offset, while ReadCompressed also hands
 * the compiler raw bytes for reuse. The handle must stay open until Dispose.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Compression;
using System.IO.MemoryMappedFiles;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace VsRtx.Capture;

/// <summary>The pictures a compiled pack offers, read back out of it.</summary>
/// <remarks>Only the index is read here. Each picture stays compressed in the file until something
/// asks for it, and is then read by its offset.</remarks>
public sealed class CompiledMaterialTextures : IMaterialTextures, IDisposable
{
    /// <summary>
    /// Kept for positional reads, which share no stream position, so separate reads don't move each
    /// other; FileShare.Delete lets the file be replaced or deleted while it is open.
    /// </summary>
    readonly SafeFileHandle handle;
    readonly long dataStart;
    readonly Dictionary<string, Entry> entries = new(StringComparer.OrdinalIgnoreCase);
    readonly List<MaterialRuleFile> ruleFiles = [];
    readonly List<string> problems = [];

    public CompiledMaterialTextures(string file)
    {
        handle = File.OpenHandle(file, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, FileOptions.RandomAccess);

        try
        {
            using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 1 << 20);
            using var reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: true);

            // Must match the magic and version CompiledMaterialPack writes; any other file throws
            // InvalidDataException, which the compiler catches so that it reuses nothing.
            if (Encoding.ASCII.GetString(reader.ReadBytes(8)) != "VSRTXPK1" ||
                reader.ReadInt32() != 1)
                throw new InvalidDataException(file + " is not a compiled material pack of this version. Deploy again (scripts/deploy.ps1).");

            int configs = reader.ReadInt32();
            for (int i = 0; i < configs; i++)
                ruleFiles.Add(new MaterialRuleFile(Domain: reader.ReadString(), Name: reader.ReadString(), Json: reader.ReadString(), Layer: 0));

            int knownProblems = reader.ReadInt32();
            for (int i = 0; i < knownProblems; i++)
                problems.Add(reader.ReadString());

            int count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
                entries[reader.ReadString()] = new Entry(
                    Width: reader.ReadInt32(), Height: reader.ReadInt32(),
                    SourceLength: reader.ReadInt64(), SourceTicks: reader.ReadInt64(),
                    Error: reader.ReadString(),
                    Offset: reader.ReadInt64(), Length: reader.ReadInt32());

            // Everything above is the index; the compressed pictures begin here.
            dataStart = stream.Position;
        }
        catch
        {
            // The handle was opened before the index was read, so it is closed here when the index
            // is rejected.
            handle.Dispose();
            throw;
        }
    }

    public IReadOnlyDictionary<string, Entry> Entries => entries;
    public IReadOnlyList<MaterialRuleFile> RuleFiles => ruleFiles;
    public IReadOnlyList<string> Problems => problems;

    /// <summary>
    /// Null when the key is absent; an entry stored with an error throws from Read instead.
    /// </summary>
    public RgbaImage? Pack(string domain, string path, string suffix)
        => entries.TryGetValue(CompiledMaterialPack.PackKey(domain, path, suffix), out var e) ? Read(e, CompiledMaterialPack.PackKey(domain, path, suffix)) : null;

    public RgbaImage? Game(string domain, string path)
    {
        // Folders are tried in the order GameFolders yields and the first key found decides, so a
        // skipped picture gives null without trying later folders.
        foreach (string folder in FolderMaterialTextures.GameFolders(domain))
            if (entries.TryGetValue(CompiledMaterialPack.GameKey(folder, path), out var e))
                return e.Error == "skipped" ? null : Read(e, CompiledMaterialPack.GameKey(folder, path));

        return null;
    }

    public string Describe(string domain, string path, string suffix) => $"{domain}:{path}{suffix} (compiled pack)";

    public byte[] ReadCompressed(Entry entry)
    {
        byte[] compressed = new byte[entry.Length];
        int done = 0;
        // RandomAccess.Read may return fewer bytes than asked, so this loops; a zero return means
        // the file is shorter than the index says.
        while (done < compressed.Length)
        {
            int read = RandomAccess.Read(handle, compressed.AsSpan(done), dataStart + entry.Offset + done);
            if (read <= 0)
                throw new EndOfStreamException("The compiled material pack ends early.");
            done += read;
        }
        return compressed;
    }

    public void Dispose() => handle.Dispose();

    RgbaImage Read(Entry entry, string key)
    {
        if (entry.Error.Length > 0)
            throw new InvalidDataException(string.Create(CultureInfo.InvariantCulture, $"{key}: {entry.Error}"));

        // Four bytes per pixel, so a 16 by 16 picture needs 1024 bytes; ReadExactly throws if the
        // stream holds fewer.
        byte[] pixels = new byte[entry.Width * entry.Height * 4];
        using (var compressed = new MemoryStream(ReadCompressed(entry)))
        using (var zlib = new ZLibStream(compressed, CompressionMode.Decompress))
            zlib.ReadExactly(pixels);

        return new RgbaImage(entry.Width, entry.Height, pixels);
    }

    /// <summary>
    /// Offset is counted from dataStart, and Length is the compressed size in bytes.
    /// </summary>
    public readonly record struct Entry(int Width, int Height, long SourceLength, long SourceTicks, string Error, long Offset, int Length);
}
