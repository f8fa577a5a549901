/*
 * Builds the compiled pack by gathering every PNG under the packs' and game's texture folders into
 * one key-to-file map. Any key whose source file keeps the length and write time recorded in the
 * previous output reuses its stored compressed pixels, and the rest are decoded and
 * zlib-compressed in parallel. It then writes the header, rule files, problems, an index and the
 * compressed pictures to a temporary file, in the order CompiledMaterialTextures reads them back.
 * That file replaces the output only once it is complete, and PackKey and GameKey build the keys
 * both classes share.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.IO.MemoryMappedFiles;
using System.Text;
using StoredPicture = (long SourceLength, long SourceTicks, int Width, int Height, string Error, byte[] Compressed);

namespace VsRtx.Capture;

/// <summary>Everything the material compiler reads, packed into one file.</summary>
/// <remarks>
/// Compiling reads every texture of both packs and decodes every game picture a map's shapes could
/// name. The pack does that once: pictures are decoded at build and kept compressed, and a recompile
/// reuses every entry whose source file kept its length and write time, so a difference only ever
/// costs the files that changed.
///
/// Lookup stays per request: <see cref="CompiledMaterialTextures.Pack"/> and
/// <see cref="CompiledMaterialTextures.Game"/> decompress one entry each.
/// </remarks>
public static class CompiledMaterialPack
{
    /// <summary>
    /// Written as ASCII at the very start; the reader compares against the same text and version
    /// literally, so both must change together.
    /// </summary>
    const string Magic = "VSRTXPK1";
    const int Version = 1;
    /// <summary>
    /// A game picture with either side above this is stored as "skipped" rather than kept.
    /// </summary>
    const int LargestGameTexture = 512;

    /// <summary>
    /// Decoded, Reused and Failed count keys by outcome; Bytes is the size of the written file.
    /// </summary>
    public sealed record CompileReport(int Pictures, int Decoded, int Reused, int Failed, long Bytes, TimeSpan Took);

    /// <summary>Decodes the game pictures, plus both packs' pictures, and writes them to <paramref name="output"/>.</summary>
    public static CompileReport Compile(IReadOnlyList<string> packRoots, string? gameAssets, string output)
    {
        ArgumentNullException.ThrowIfNull(packRoots);
        DateTime started = DateTime.UtcNow;

        // Which files decode: the pictures a later pack wins carry the same key.
        var sources = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Roots are visited in list order and later assignments overwrite earlier ones, so for the
        // same key the last root holding that file wins.
        foreach (string root in packRoots)
        {
            string assets = Path.Combine(root, "assets");
            if (!Directory.Exists(assets)) continue;
            foreach (string folder in Directory.GetDirectories(assets))
            {
                string textures = Path.Combine(folder, "textures");
                if (!Directory.Exists(textures)) continue;
                string domain = Path.GetFileName(folder);
                foreach (string file in Directory.EnumerateFiles(textures, "*.png", SearchOption.AllDirectories))
                {
                    string relative = Path.GetRelativePath(textures, file).Replace(Path.DirectorySeparatorChar, '/');
                    // Drops the four-character extension; for example blocks/stone_n.png gives
                    // bare blocks/stone_n.
                    string bare = relative[..^4];
                    string suffix = bare.EndsWith("_n", StringComparison.Ordinal) ? "_n" : bare.EndsWith("_m", StringComparison.Ordinal) ? "_m" : "";
                    // For blocks/stone_n in domain game this stores p|game|blocks/stone|_n, and
                    // the next line also stores p|game|blocks/stone_n| for the same file; with no
                    // suffix, bare[..^0] keeps the whole name.
                    sources[PackKey(domain, bare[..^suffix.Length], suffix)] = file;
                    if (suffix.Length > 0) sources[PackKey(domain, bare, "")] = file;
                }
            }
        }

        // Game keys start with g| and pack keys with p|, so game pictures never overwrite pack
        // pictures, and the parallel step tells them apart by that first letter.
        if (gameAssets != null && Directory.Exists(gameAssets))
            foreach (string folder in Directory.GetDirectories(gameAssets))
            {
                string textures = Path.Combine(folder, "textures");
                if (!Directory.Exists(textures)) continue;

                foreach (string file in Directory.EnumerateFiles(textures, "*.png", SearchOption.AllDirectories))
                {
                    string relative = Path.GetRelativePath(textures, file).Replace(Path.DirectorySeparatorChar, '/');
                    string bare = relative[..^4];
                    sources[GameKey(Path.GetFileName(folder), bare)] = file;
                }
            }

        // The previous compile's pictures, kept compressed; an unreadable pack simply reuses nothing.
        var previous = new Dictionary<string, StoredPicture>(StringComparer.OrdinalIgnoreCase);
        // The earlier pack's handle is released when this block ends, so the output can be
        // replaced below; every reused picture is copied into memory before that.
        if (File.Exists(output))
        {
            try
            {
                using var earlier = new CompiledMaterialTextures(output);
                foreach (var (key, entry) in earlier.Entries)
                    previous[key] = (entry.SourceLength, entry.SourceTicks, entry.Width, entry.Height, entry.Error, earlier.ReadCompressed(entry));
            }
            catch (Exception ex) when (ex is InvalidDataException or IOException)
            {
                previous.Clear();
            }
        }

        // Ordinal order gives the same file layout for the same set of keys, whatever order the
        // folders enumerate in.
        string[] keys = [.. sources.Keys.Order(StringComparer.Ordinal)];
        var results = new StoredPicture[keys.Length];
        int decoded = 0, reused = 0, failed = 0;

        // Each iteration writes only its own results slot, and sources and previous are only read
        // here, so the counters are the only shared writes and use Interlocked.
        Parallel.For(0, keys.Length, i =>
        {
            string path = sources[keys[i]];
            var info = new FileInfo(path);
            // A match on both length and UTC write ticks counts as unchanged; any other change, or
            // a key absent before, decodes again.
            if (previous.TryGetValue(keys[i], out var known) && known.SourceLength == info.Length
                && known.SourceTicks == info.LastWriteTimeUtc.Ticks)
            {
                results[i] = known;
                Interlocked.Increment(ref reused);
                return;
            }

            try
            {
                RgbaImage image = PngReader.Read(path);

                // A game picture wider or taller than any the game draws is recorded, not kept.
                if (keys[i][0] == 'g' && (image.Width > LargestGameTexture || image.Height > LargestGameTexture))
                {
                    results[i] = (info.Length, info.LastWriteTimeUtc.Ticks, 0, 0, "skipped", Array.Empty<byte>());
                    return;
                }

                results[i] = (info.Length, info.LastWriteTimeUtc.Ticks, image.Width, image.Height, "", Compress(image.Pixels));
                Interlocked.Increment(ref decoded);
            }
            catch (Exception ex) when (ex is InvalidDataException or IOException)
            {
                // The message is stored as the entry's error, so the failure is kept in the pack
                // and reused by later compiles until the file itself changes; a reader asking for
                // that picture gets an exception.
                results[i] = (info.Length, info.LastWriteTimeUtc.Ticks, 0, 0, ex.Message, Array.Empty<byte>());
                Interlocked.Increment(ref failed);
            }
        });

        var folderTextures = new FolderMaterialTextures(packRoots, null);
        // Written beside the output and moved over it at the end, so a reader never opens a
        // half-written pack.
        string tmp = output + ".tmp";
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(output))!);

        long bytes;
        using (var file = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20))
        using (var bw = new BinaryWriter(file, Encoding.UTF8))
        {
            // From here the field order is the reader's contract: magic, version, rule files,
            // problems, then the index and the data.
            bw.Write(Encoding.ASCII.GetBytes(Magic));
            bw.Write(Version);

            // Pack-adjustment files are tiny; they belong with the rest.
            bw.Write(folderTextures.RuleFiles.Count);
            foreach (var ruleFile in folderTextures.RuleFiles)
            {
                // BinaryWriter writes strings length-prefixed in UTF-8, which
                // BinaryReader.ReadString reads back.
                bw.Write(ruleFile.Domain);
                bw.Write(ruleFile.Name);
                bw.Write(ruleFile.Json);
            }

            bw.Write(folderTextures.Problems.Count);
            foreach (string problem in folderTextures.Problems)
                bw.Write(problem);

            bw.Write(keys.Length);

            // The index names each picture's offset past its end; the compressed pictures follow in the same order.
            long offset = 0;
            for (int i = 0; i < keys.Length; i++)
            {
                StoredPicture stored = results[i];
                bw.Write(keys[i]);
                bw.Write(stored.Width);
                bw.Write(stored.Height);
                bw.Write(stored.SourceLength);
                bw.Write(stored.SourceTicks);
                bw.Write(stored.Error);
                bw.Write(offset);
                // Skipped and failed entries have length zero, so they take no data bytes.
                bw.Write(stored.Compressed.Length);
                offset += stored.Compressed.Length;
            }

            foreach (StoredPicture stored in results)
                bw.Write(stored.Compressed);

            bytes = file.Length;
        }

        // Replaces any existing pack in one step.
        File.Move(tmp, output, overwrite: true);
        return new CompileReport(keys.Length, decoded, reused, failed, bytes, DateTime.UtcNow - started);
    }

    internal static string PackKey(string domain, string path, string suffix) => $"p|{domain}|{path}|{suffix}";
    internal static string GameKey(string folder, string path) => $"g|{folder}|{path}";

    /// <summary>
    /// Returns the zlib stream of the raw pixels; the inner using must close before ToArray so the
    /// final block is flushed, and leaveOpen keeps memory readable afterwards.
    /// </summary>
    static byte[] Compress(byte[] pixels)
    {
        using var memory = new MemoryStream();
        using (var zlib = new ZLibStream(memory, CompressionLevel.Optimal, leaveOpen: true))
            zlib.Write(pixels);
        return memory.ToArray();
    }
}
