/*
 * Measures how much video memory the game's own OpenGL objects use, one small slice per frame.
 * Tick is called every frame; when a sweep is due, Begin records which texture names belong to
 * framebuffers, shadow maps and atlases, and which were loaded by asset. Tick then visits object
 * names in order: textures, then buffers, then renderbuffers, each kind up to a limit that can
 * grow as objects are found. Visit adds each live object's bytes into the Totals being built, and
 * Finish adds the window's framebuffer, hands the totals to native code and may log them. Errors
 * left on the context by others are cleared before each slice, and an error raised by these
 * queries stops the inventory for good.
 */
using System.Globalization;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using OpenTK.Graphics.OpenGL;
using Vintagestory.API.Common;
using Vintagestory.API.Client;

namespace VsRtx.Scene;

// The game's own OpenGL memory, measured by sweeping every texture, buffer and renderbuffer
// name through direct state access, a slice of names per frame. Textures are split into the
// game's framebuffers, its shadow maps, the block, item and entity atlases and the rest
// (those loaded by asset counted apart); the window's own framebuffer is added at the end.
// A sweep runs every 5 seconds and its totals go to the native side through SetGlMemory;
// VS_RTX_GL_INVENTORY=1 logs every sweep with its largest textures.
internal sealed class GlInventory(ICoreClientAPI api)
{
    /// <summary>
    /// Reads the game's private dictionary of textures loaded by asset; if the field is absent this
    /// is null, so Begin leaves `named` empty and the Named total stays zero.
    /// </summary>
    private static readonly FieldInfo? TexturesByLocationField =
        typeof(Vintagestory.Client.NoObf.ClientMain).GetField("texturesByLocation",
            BindingFlags.Instance | BindingFlags.NonPublic);
    /// <summary>
    /// Starts set so that the world's first sweep is logged; Begin moves it into sweepReason and
    /// clears it.
    /// </summary>
    private static string? logReason = "the world's start";

    private readonly ICoreClientAPI capi = api;
    private const string LogPrefix = "[vspt] ";

    /// <summary>
    /// Read once, at construction; turns on the largest-texture list and logs every sweep.
    /// </summary>
    private readonly bool detail =
        Environment.GetEnvironmentVariable("VS_RTX_GL_INVENTORY") == "1";
    private const long SweepEveryMs = 5000;
    /// <summary>
    /// Checked only every 64 names, so a slice can run a little past this.
    /// </summary>
    private const double SliceMs = 0.5;
    private const int SliceNames = 4096;
    /// <summary>
    /// Names this far past the highest known or generated name are still visited, so objects named
    /// above the current end are found.
    /// </summary>
    private const int NameMargin = 4096;
    private const int LargestKept = 20;
    private const int TextureBuffer = 0x8C2A;
    private const int TextureCubeMap = 0x8513;
    private const int Texture3D = 0x806F;
    /// <summary>
    /// Texture name to category, rebuilt at each sweep's start; names missing from it count as
    /// Other.
    /// </summary>
    private readonly Dictionary<int, Category> known = [];
    /// <summary>
    /// Texture name to asset location; used only for the Named subtotal and the detail labels.
    /// </summary>
    private readonly Dictionary<int, string> named = [];
    /// <summary>
    /// Kept sorted by bytes, largest first, with at most LargestKept entries.
    /// </summary>
    private readonly List<(long Bytes, string What)> largest = [];
    /// <summary>
    /// Null until the first tick with a live world; the answer is kept even when false, so an
    /// unsupported context is never queried again.
    /// </summary>
    private bool? supported;
    /// <summary>
    /// Set by CheckErrors; from then on Tick returns at once.
    /// </summary>
    private bool stopped;
    private bool saidForeign;

    // 0 textures, 1 buffers, 2 renderbuffers; -1 between sweeps
    private int kind = -1;
    /// <summary>
    /// The next name to visit and the last one (inclusive) for the current kind.
    /// </summary>
    private int name;
    private int limit;
    /// <summary>
    /// The highest live name found per kind, kept across sweeps, so a later limit never drops below
    /// names seen before.
    /// </summary>
    private readonly int[] highest = new int[3];
    /// <summary>
    /// Starts at zero, so the first tick with a live world begins a sweep at once.
    /// </summary>
    private long nextSweepAt;
    private double sweepWorkMs;
    private int sweepFrames;
    private Totals building;
    private string? sweepReason;

    /// <summary>
    /// Only the first reason given before a sweep begins is kept; later ones are dropped until
    /// Begin takes it.
    /// </summary>
    public static void LogNextSweep(string reason) => logReason ??= reason;

    public void Tick(nint live)
    {
        // A zero handle means there is nowhere to report, so nothing is measured.
        if (live == 0 || stopped || capi.World is not Vintagestory.Client.NoObf.ClientMain game)
            return;
        supported ??= Supported();
        if (supported != true) return;

        var now = Environment.TickCount64;
        if (kind < 0)
        {
            if (now < nextSweepAt) return;   // nothing between sweeps; no queries held
            Begin(game);
        }

        // Clearing first means CheckErrors sees only errors raised by this slice's own queries.
        ClearForeignErrors();
        var slice = Stopwatch.StartNew();
        // Each pass uses one count, a kind switch included. The time check runs when count is a
        // multiple of 64 (4096, 4032, ...), so at most 64 visits happen past the half millisecond.
        for (var count = SliceNames; count > 0; count--)
        {
            if (name > limit)
            {
                // NextKind is false after renderbuffers, so the whole sweep can finish within this
                // call.
                if (!NextKind())
                {
                    sweepWorkMs += slice.Elapsed.TotalMilliseconds;
                    sweepFrames++;
                    // `now` is taken at this tick's start, so the next sweep begins 5 s after it.
                    Finish(game, live, now);
                    return;
                }
                continue;
            }
            Visit(name++);
            if ((count & 63) == 0 && slice.Elapsed.TotalMilliseconds > SliceMs) break;
        }
        sweepWorkMs += slice.Elapsed.TotalMilliseconds;
        sweepFrames++;
        CheckErrors();
    }

    /// <summary>
    /// Every query addresses objects by name, so this needs either a 4.5 context or the extension.
    /// A 4.6 context gives 46 and skips the extension scan; a 4.3 context gives 43 and scans until
    /// the extension is found.
    /// </summary>
    private bool Supported()
    {
        var major = GL.GetInteger(GetPName.MajorVersion);
        var minor = GL.GetInteger(GetPName.MinorVersion);
        var core = major * 10 + minor >= 45;
        var ext = false;
        int count = GL.GetInteger(GetPName.NumExtensions);
        for (var i = 0; i < count && !core && !ext; i++)
            ext = GL.GetString(StringNameIndexed.Extensions, i) == "GL_ARB_direct_state_access";

        capi.Logger.Notification(core || ext
            ? $"{LogPrefix}OpenGL inventory: on, through direct state access ({(core ? "core" : "GL_ARB_direct_state_access")} in the game's {major}.{minor} context), a sweep every {SweepEveryMs / 1000} s"
            : $"{LogPrefix}OpenGL inventory: off, the game's {major}.{minor} context has no direct state access; the game's OpenGL is measured whole, not split");
        return core || ext;
    }

    /// <summary>
    /// Resets everything a sweep builds. Counting restarts from zero, but `highest` is kept.
    /// </summary>
    private void Begin(Vintagestory.Client.NoObf.ClientMain game)
    {
        known.Clear();
        named.Clear();
        largest.Clear();
        building = default;
        sweepWorkMs = 0;
        sweepFrames = 0;
        sweepReason = logReason;
        logReason = null;

        // the framebuffers' textures the game reports (11 and 12 are the shadow maps'),
        // and the block, item and entity atlases
        var pool = game.Platform.FrameBuffers;
        // Later writes win. A texture found both in a framebuffer and in an atlas ends up as
        // Atlas, because the atlases are recorded after.
        for (var i = 0; pool is not null && i < pool.Count; i++)
        {
            var fb = pool[i];
            if (fb is null) continue;
            var category = i is 11 or 12 ? Category.ShadowMap : Category.Framebuffer;
            if (fb.DepthTextureId > 0) known[fb.DepthTextureId] = category;
            foreach (var color in fb.ColorTextureIds ?? [])
                if (color > 0) known[color] = category;
        }
        foreach (var atlas in (IEnumerable<ITextureAtlasAPI?>)
                 [capi.BlockTextureAtlas, capi.ItemTextureAtlas, capi.EntityTextureAtlas])
            foreach (var texture in atlas?.AtlasTextures ?? [])
                if (texture is not null && texture.TextureId > 0)
                    known[texture.TextureId] = Category.Atlas;

        // the textures the game loaded by asset location, read through reflection; these
        // are names, not categories
        var textures = TexturesByLocationField?.GetValue(game) as
            Dictionary<AssetLocation, LoadedTexture?>;
        if (textures is not null)
            foreach (var (location, texture) in textures)
                if (texture is not null && texture.TextureId > 0)
                    named[texture.TextureId] = location.ToShortString();

        kind = 0;
        // Object names start at 1; OpenGL reserves 0.
        name = 1;
        limit = Limit(0);
    }

    /// <summary>
    /// Generates and deletes a throwaway name to learn roughly where the driver's names end, then
    /// takes the highest name seen (and, for textures, every known id) and adds the margin.
    /// Example: generated 900, highest 1200, largest known 1500, giving a limit of 5596.
    /// </summary>
    private int Limit(int of)
    {
        var generated = of switch
        {
            0 => GL.GenTexture(),
            1 => GL.GenBuffer(),
            _ => GL.GenRenderbuffer(),
        };
        switch (of)
        {
            case 0: GL.DeleteTexture(generated); break;
            case 1: GL.DeleteBuffer(generated); break;
            default: GL.DeleteRenderbuffer(generated); break;
        }
        var limit = Math.Max(generated, highest[of]);
        if (of == 0)
            foreach (var id in known.Keys)
                limit = Math.Max(limit, id);
        return limit + NameMargin;
    }

    /// <summary>
    /// Moves through textures, buffers and renderbuffers in that order. After renderbuffers it
    /// returns false and leaves kind at 2; Finish then sets it to -1.
    /// </summary>
    private bool NextKind()
    {
        if (kind >= 2) return false;
        kind++;
        name = 1;
        limit = Limit(kind);
        return true;
    }

    /// <summary>
    /// Names that are not objects of the current kind return early, so they neither count nor move
    /// `highest` or the limit.
    /// </summary>
    private void Visit(int id)
    {
        switch (kind)
        {
            case 0:
                if (!GL.IsTexture(id)) return;
                var bytes = TextureBytes(id, out var what);
                building.TextureCount++;
                switch (known.GetValueOrDefault(id, Category.Other))
                {
                    case Category.Framebuffer: building.Framebuffers += bytes; break;
                    case Category.ShadowMap: building.ShadowMaps += bytes; break;
                    case Category.Atlas: building.Atlases += bytes; break;
                    default:
                        building.Textures += bytes;
                        // Named is a subset of Textures and is never added to any total again.
                        if (named.ContainsKey(id)) building.Named += bytes;
                        break;
                }
                if (detail)
                    Keep(bytes, $"{what}{(known.GetValueOrDefault(id, Category.Other) is var category && category != Category.Other ? $" ({category})" : named.TryGetValue(id, out var their) ? " (" + their + ")" : "")}");
                break;

            case 1:
                if (!GL.IsBuffer(id)) return;
                GL.GetNamedBufferParameter(id, BufferParameterName.BufferSize, out long size);
                // A negative size is clamped to zero, so totals never shrink.
                building.Buffers += Math.Max(0, size);
                building.BufferCount++;
                break;

            default:
                if (!GL.IsRenderbuffer(id)) return;
                building.Renderbuffers += RenderbufferBytes(id);
                building.RenderbufferCount++;
                break;
        }
        highest[kind] = Math.Max(highest[kind], id);
        // an object found near the end of the names pushes the end further out
        if (id > limit - NameMargin / 2) limit = id + NameMargin;
    }

    // a texel's bytes: at least one, else rounded up to 2, 4, 8 or 16
    private static long TexelBytes(int bits)
    {
        // Examples: 24 bits make 3 bytes, rounded to 4; 40 bits make 5, rounded to 8; 0 bits give
        // 1; anything over 64 bits gives 16.
        var b = (bits + 7) / 8;
        return b > 1 ? b <= 2 ? 2 : b <= 4 ? 4 : b <= 8 ? 8 : 16 : Math.Max(b, 1);
    }

    // a texture's size off its own queries: level 0's dimensions and format, and the levels
    // either the immutable level count or counted by probing
    private static long TextureBytes(int id, out string what)
    {
        GL.GetTextureParameter(id, GetTextureParameter.TextureTarget, out var target);
        // A buffer texture's storage is a buffer object, which the buffer pass counts, so it adds
        // nothing here.
        if (target == TextureBuffer)
        {
            what = "buffer texture";
            return 0;
        }
        int Level(int level, GetTextureParameter parameter)
        {
            GL.GetTextureLevelParameter(id, level, parameter, out var value);
            return value;
        }
        var width = Level(0, GetTextureParameter.TextureWidth);
        // Missing dimensions are clamped to 1, so 1D and 2D textures multiply by 1.
        var height = Math.Max(1, Level(0, GetTextureParameter.TextureHeight));
        var depth = Math.Max(1, Level(0, GetTextureParameter.TextureDepth));
        var samples = Math.Max(1, Level(0, GetTextureParameter.TextureSamples));
        var format = Level(0, GetTextureParameter.TextureInternalFormat);
        var compressed = Level(0, GetTextureParameter.TextureCompressed) != 0;
        // A width of zero means level 0 has no storage.
        if (width <= 0)
        {
            what = "empty texture";
            return 0;
        }

        GL.GetTextureParameter(id, GetTextureParameter.TextureImmutableFormat, out var immutable);
        var levels = 1;
        // For mutable textures, levels are probed until a width reads zero. Example: 256x256 with
        // a full chain finds widths down to 1 at level 8, so levels is 9.
        if (immutable != 0)
            GL.GetTextureParameter(id, GetTextureParameter.TextureImmutableLevels, out levels);
        else
            while (levels < 16 && Level(levels, GetTextureParameter.TextureWidth) > 0)
                levels++;
        levels = Math.Max(1, levels);

        // compressed textures are sized per level by the driver
        long texel = 0;
        if (!compressed)
            texel = TexelBytes(Level(0, GetTextureParameter.TextureRedSize)
                + Level(0, GetTextureParameter.TextureGreenSize)
                + Level(0, GetTextureParameter.TextureBlueSize)
                + Level(0, GetTextureParameter.TextureAlphaSize)
                + Level(0, GetTextureParameter.TextureDepthSize)
                + Level(0, GetTextureParameter.TextureStencilSize));
        long total = 0;
        for (var level = 0; level < levels; level++)
        {
            if (compressed)
            {
                total += Math.Max(0, Level(level, GetTextureParameter.TextureCompressedImageSize));
                continue;
            }
            // Example: 1024x512 at 32 bits (4 bytes) gives 2 MiB for level 0 and 512 KiB for level
            // 1. Once a side reaches zero it is held at 1.
            var w = Math.Max(1, width >> level);
            var h = Math.Max(1, height >> level);
            // Only 3D textures shrink in depth per level; array textures keep their layer count at
            // every level.
            var d = target == Texture3D ? Math.Max(1, depth >> level) : depth;
            total += texel * w * h * d * samples;
        }
        // The level queries are read as one face, so both compressed and uncompressed sums are
        // multiplied by 6.
        total *= target == TextureCubeMap ? 6 : 1;

        what = string.Create(CultureInfo.InvariantCulture, $"{width}x{height}{(depth > 1 ? $"x{depth}" : "")} 0x{format:X4}"
             + $"{(levels > 1 ? $", {levels} levels" : "")}{(samples > 1 ? $", {samples} samples" : "")}{(target == TextureCubeMap ? ", cube" : "")}");
        return total;
    }

    /// <summary>
    /// Example: 1920x1080 with 24 depth and 8 stencil bits makes 32 bits, or 4 bytes. One sample
    /// gives 8,294,400 bytes, about 7.9 MiB.
    /// </summary>
    private static long RenderbufferBytes(int id)
    {
        int Get(RenderbufferParameterName parameter)
        {
            GL.GetNamedRenderbufferParameter(id, parameter, out var value);
            return value;
        }
        var bitsPerTexel = Get(RenderbufferParameterName.RenderbufferRedSize)
                         + Get(RenderbufferParameterName.RenderbufferGreenSize)
                         + Get(RenderbufferParameterName.RenderbufferBlueSize)
                         + Get(RenderbufferParameterName.RenderbufferAlphaSize)
                         + Get(RenderbufferParameterName.RenderbufferDepthSize)
                         + Get(RenderbufferParameterName.RenderbufferStencilSize);
        return TexelBytes(bitsPerTexel)
            * Math.Max(0, Get(RenderbufferParameterName.RenderbufferWidth))
            * Math.Max(0, Get(RenderbufferParameterName.RenderbufferHeight))
            * Math.Max(1, Get(RenderbufferParameterName.RenderbufferSamples));
    }

    // the window's own framebuffer: two colour buffers and the depth and stencil at the
    // window's size, times its samples
    private static long WindowBytes(Vintagestory.Client.NoObf.ClientMain game)
    {
        int Get(FramebufferAttachment attachment, FramebufferParameterName parameter)
        {
            GL.GetNamedFramebufferAttachmentParameter(0, attachment, parameter, out var value);
            return value;
        }
        // The size comes from the game's platform, not from OpenGL; name 0 in the queries is the
        // default framebuffer.
        var width = game.Platform.WindowSize.Width;
        var height = game.Platform.WindowSize.Height;
        var colourBits = Get(FramebufferAttachment.BackLeft, FramebufferParameterName.FramebufferAttachmentRedSize)
                       + Get(FramebufferAttachment.BackLeft, FramebufferParameterName.FramebufferAttachmentGreenSize)
                       + Get(FramebufferAttachment.BackLeft, FramebufferParameterName.FramebufferAttachmentBlueSize)
                       + Get(FramebufferAttachment.BackLeft, FramebufferParameterName.FramebufferAttachmentAlphaSize);
        var depth = Get(FramebufferAttachment.Depth, FramebufferParameterName.FramebufferAttachmentDepthSize)
                  + Get(FramebufferAttachment.Stencil, FramebufferParameterName.FramebufferAttachmentStencilSize);
        var samples = Math.Max(1, GL.GetInteger(GetPName.Samples));
        // Depth and stencil bits are summed and sized as one texel. Example: RGBA8 plus D24S8 at
        // 1920x1080 with one sample gives (2x4+4) x 2,073,600 bytes, about 23.7 MiB.
        return (2 * TexelBytes(colourBits) + (depth > 0 ? TexelBytes(depth) : 0))
             * Math.Max(0, width) * Math.Max(0, height) * samples;
    }

    private void Keep(long bytes, string what)
    {
        // When the list is full, a texture no larger than the smallest kept is dropped, ties
        // included.
        if (largest.Count >= LargestKept && bytes <= largest[^1].Bytes) return;
        largest.Add((bytes, what));
        largest.Sort((a, b) => b.Bytes.CompareTo(a.Bytes));
        if (largest.Count > LargestKept) largest.RemoveAt(largest.Count - 1);
    }

    /// <summary>
    /// Either error check can set `stopped`; then the totals are neither sent nor logged.
    /// </summary>
    private void Finish(Vintagestory.Client.NoObf.ClientMain game, nint live, long now)
    {
        CheckErrors();
        building.Window = WindowBytes(game);
        CheckErrors();
        kind = -1;
        nextSweepAt = now + SweepEveryMs;
        if (stopped) return;

        var memory = new MemoryNative.GlMemory
        {
            Size = (uint)Marshal.SizeOf<MemoryNative.GlMemory>(),
            TextureCount = (uint)building.TextureCount,
            BufferCount = (uint)building.BufferCount,
            Framebuffers = (ulong)building.Framebuffers,
            ShadowMaps = (ulong)building.ShadowMaps,
            Atlases = (ulong)building.Atlases,
            Textures = (ulong)building.Textures,
            Buffers = (ulong)building.Buffers,
            Renderbuffers = (ulong)building.Renderbuffers,
            Window = (ulong)building.Window,
        };
        // If the native library has no SetGlMemory, the call is skipped and the totals reach only
        // the log.
        try { MemoryNative.SetGlMemory(live, in memory); }
        catch (EntryPointNotFoundException) { }

        // Logs when a reason is pending or detail is on; the reason is cleared after, so it is
        // logged once.
        if (sweepReason is not null || detail)
            capi.Logger.Notification($"{LogPrefix}OpenGL inventory{(sweepReason is not null ? $" ({sweepReason})" : "")}: {Describe()}");
        sweepReason = null;
    }

    private string Describe()
    {
        // Integer division truncates: 3,000,000 bytes show as 2 MiB.
        static long Mib(long bytes) => bytes / (1024 * 1024);
        var t = building;
        // The four texture categories make the texture total; Named is already part of Textures,
        // so it is left out.
        var textureBytes = t.Framebuffers + t.ShadowMaps + t.Atlases + t.Textures;
        var text = new StringBuilder(string.Create(CultureInfo.InvariantCulture,
            $"{t.TextureCount} textures of {Mib(textureBytes)} MiB (vanilla's framebuffers {Mib(t.Framebuffers)}, shadow maps {Mib(t.ShadowMaps)}, the atlases {Mib(t.Atlases)}, "
            + $"others {Mib(t.Textures)} of which {Mib(t.Named)} loaded by asset; those over memory shared with the tracer are among the others), "
            + $"{t.BufferCount} buffers of {Mib(t.Buffers)} MiB, {t.RenderbufferCount} renderbuffers of {Mib(t.Renderbuffers)} MiB, the window's own {Mib(t.Window)} MiB; "
            + $"swept in {sweepWorkMs:0.0} ms of the main thread over {sweepFrames} frames, names to {highest[0]}, {highest[1]} and {highest[2]}"));
        if (detail && largest.Count > 0)
        {
            text.Append("; the largest textures:");
            for (var i = 0; i < largest.Count; i++)
                text.Append(CultureInfo.InvariantCulture, $"{(i == 0 ? " " : "; ")}{largest[i].Bytes / 1024 / 1024.0:0.0} MiB {largest[i].What}");
        }
        return text.ToString();
    }

    /// <summary>
    /// OpenGL keeps an error until it is read, so all pending errors are drained. The notice is
    /// written once per instance.
    /// </summary>
    private void ClearForeignErrors()
    {
        var foreign = GL.GetError();
        if (foreign == ErrorCode.NoError) return;
        do { } while (GL.GetError() != ErrorCode.NoError);
        if (saidForeign) return;
        saidForeign = true;
        capi.Logger.Notification($"{LogPrefix}OpenGL had an error left on it ({foreign}) before the inventory's queries, by the game or another mod; cleared. Said once.");
    }

    /// <summary>
    /// Any error after the inventory's own queries stops it for good; the name and kind at that
    /// moment are logged.
    /// </summary>
    private void CheckErrors()
    {
        var error = GL.GetError();
        if (error == ErrorCode.NoError) return;
        do { } while (GL.GetError() != ErrorCode.NoError);
        stopped = true;
        capi.Logger.Warning($"{LogPrefix}OpenGL inventory: {error} at name {name} of kind {kind}; the inventory has stopped for this session");
    }

    private enum Category
    {
        Other,
        Framebuffer,
        ShadowMap,
        Atlas,
    }

    /// <summary>
    /// Begin resets this with default; Named is part of Textures, not an extra amount.
    /// </summary>
    private struct Totals
    {
        public long Framebuffers, ShadowMaps, Atlases, Textures, Named, Buffers, Renderbuffers,
            Window;
        public int TextureCount, BufferCount, RenderbufferCount;
    }

    [StructLayout(LayoutKind.Auto)]
    private struct ObjectName
    {
        public int id;
    }
}
