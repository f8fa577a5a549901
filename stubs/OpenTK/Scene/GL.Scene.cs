/* Stand-in for OpenTK 4's OpenGL bindings (OpenTK.Graphics.OpenGL): the calls the add-on makes beyond
 * GL.cs. There is no GPU here: the calls keep the state a context would (names, bindings, switches,
 * texture storage), so that what is uploaded, cleared, copied or blitted reads back. Enum values
 * are OpenGL's own numbers, since callers cast some of them to int. The device it names (GetString)
 * is "stand-in", "no GPU", "4.6"; a test names another in VS_STANDIN_GL_VENDOR, _RENDERER, _VERSION. */
using TexParam = OpenTK.Graphics.OpenGL.GetTextureParameter;

namespace OpenTK.Graphics.OpenGL;

/// <summary>The context's entry points, over one plain in-memory context.</summary>
public static partial class GL
{
    /// <summary>An image of RGBA8 texels: a texture or a renderbuffer.</summary>
    sealed class Image { public int Width, Height, Layers = 1; public byte[] Texels = []; }

    /// <summary>
    /// All object kinds take names from this one counter, so a name never repeats across textures,
    /// framebuffers, shaders or syncs, and Delete drops whatever it names; OpenGL keeps a separate
    /// name space for each kind.
    /// </summary>
    static int nextName = 1;
    static readonly Dictionary<int, Image> images = new();
    static readonly Dictionary<int, int> colorAttachments = new();
    static readonly HashSet<int> names = new();
    static readonly HashSet<EnableCap> enabled = new();
    static readonly Dictionary<int, string> shaderSources = new();
    static int boundRenderbuffer, boundVertexArray;
    static ErrorCode error;
    static bool depthMask = true;
    static float[] clearColor = new float[4];

    static int Gen() { int name = nextName++; names.Add(name); return name; }
    static void Delete(int name) { names.Remove(name); images.Remove(name); colorAttachments.Remove(name); }
    static Image Storage(int texture) => images.TryGetValue(texture, out var image) ? image : null;
    static Image Attached(int framebuffer) =>
        colorAttachments.TryGetValue(framebuffer, out int texture) ? Storage(texture) : null;

    public static int GenTexture() => Gen();
    public static int GenFramebuffer() => Gen();
    public static int GenRenderbuffer() => Gen();
    public static int GenBuffer() => Gen();
    public static int GenVertexArray() => Gen();
    public static int CreateProgram() => Gen();
    public static int CreateShader(ShaderType type) => Gen();
    public static void DeleteTexture(int texture) => Delete(texture);
    public static void DeleteFramebuffer(int framebuffer) => Delete(framebuffer);
    public static void DeleteRenderbuffer(int renderbuffer) => Delete(renderbuffer);
    public static void DeleteBuffer(int buffer) => Delete(buffer);
    public static void DeleteVertexArray(int array) => Delete(array);
    public static void DeleteProgram(int program) => Delete(program);
    public static void DeleteShader(int shader) { Delete(shader); shaderSources.Remove(shader); }
    /// <summary>
    /// Any live name of any kind counts here, even one only generated and never bound, whereas
    /// OpenGL treats a generated name as a texture, renderbuffer or buffer only once it is bound.
    /// </summary>
    public static bool IsTexture(int texture) => names.Contains(texture);
    public static bool IsRenderbuffer(int renderbuffer) => names.Contains(renderbuffer);
    public static bool IsBuffer(int buffer) => names.Contains(buffer);

    public static void BindRenderbuffer(RenderbufferTarget target, int renderbuffer) => boundRenderbuffer = renderbuffer;
    /// <summary>A name never generated is refused, as a context refuses it, and leaves its error.</summary>
    public static void BindVertexArray(int array)
    {
        if (array != 0 && !names.Contains(array)) error = ErrorCode.InvalidOperation;
        else boundVertexArray = array;
    }

    public static void Enable(EnableCap cap) => enabled.Add(cap);
    public static void Disable(EnableCap cap) => enabled.Remove(cap);
    public static bool IsEnabled(EnableCap cap) => enabled.Contains(cap);
    public static void DepthMask(bool flag) => depthMask = flag;
    /// <summary>
    /// Ignored: the factors are not stored, so GL.Blend keeps what BlendFunc last set, while OpenGL
    /// would take these as the blend state.
    /// </summary>
    public static void BlendFuncSeparate(BlendingFactorSrc sourceRgb, BlendingFactorDest destinationRgb,
        BlendingFactorSrc sourceAlpha, BlendingFactorDest destinationAlpha) { }
    public static void ClearColor(float red, float green, float blue, float alpha) => clearColor = [red, green, blue, alpha];
    public static void Flush() { }

    /// <summary>The error left since the last read, cleared by reading it; only a refused bind leaves one here.</summary>
    public static ErrorCode GetError() { ErrorCode left = error; error = ErrorCode.NoError; return left; }
    public static bool GetBoolean(GetPName name) => name == GetPName.DepthWritemask ? depthMask : GetInteger(name) != 0;
    public static void GetInteger(GetPName name, int[] values) { if (name == GetPName.Viewport) (values[0], values[1], values[2], values[3]) = ViewportRect; else values[0] = GetInteger(name); }
    public static int GetInteger(GetPName name) => name switch
    {
        GetPName.CurrentProgram => Program,
        GetPName.FramebufferBinding or GetPName.ReadFramebufferBinding => Framebuffer,
        GetPName.TextureBinding2D => BoundTexture,
        GetPName.RenderbufferBinding => boundRenderbuffer,
        GetPName.VertexArrayBinding => boundVertexArray,
        GetPName.MajorVersion => 4,
        GetPName.MinorVersion => 6,
        GetPName.Samples => 1,
        GetPName.NumExtensions => 1,
        _ => 0,
    };
    /// <summary>Names the context: a plain one with no driver behind it, unless VS_STANDIN_GL_VENDOR, _RENDERER or _VERSION name a device.</summary>
    public static string GetString(StringName name) => Environment.GetEnvironmentVariable("VS_STANDIN_GL_" + name.ToString().ToUpperInvariant())
        ?? name switch { StringName.Vendor => "stand-in", StringName.Renderer => "no GPU", _ => "4.6" };
    /// <summary>The one extension offered is the memory sharing that <see cref="Ext"/> stands in for.</summary>
    public static string GetString(StringNameIndexed name, int index)
        => index == 0 ? (OperatingSystem.IsWindows() ? "GL_EXT_memory_object_win32" : "GL_EXT_memory_object_fd") : "";

    public static void TexStorage2D(TextureTarget2d target, int levels, SizedInternalFormat format, int width, int height)
        => images[BoundTexture] = new Image { Width = width, Height = height, Texels = new byte[width * height * 4] };
    /// <summary>
    /// Filters are not kept here, though OpenGL stores them with the texture.
    /// </summary>
    public static void TexParameter(TextureTarget target, TextureParameterName name, int value) { }
    /// <summary>
    /// The renderbuffer gets a size but no texels, so Clear, ReadPixels and copies find nothing in
    /// it.
    /// </summary>
    public static void RenderbufferStorage(RenderbufferTarget target, RenderbufferStorage format, int width, int height)
        => images[boundRenderbuffer] = new Image { Width = width, Height = height };
    public static void GetTextureParameter(int texture, TexParam name, out int value)
        => value = name switch { TexParam.TextureImmutableFormat or TexParam.TextureImmutableLevels => Storage(texture) is null ? 0 : 1, _ => 0 };
    /// <summary>
    /// Any storage reports RGBA8 with 8 bits a channel, even one made as Srgb8Alpha8, where OpenGL
    /// reports the format the storage was given.
    /// </summary>
    public static void GetTextureLevelParameter(int texture, int level, TexParam name, out int value)
    {
        var image = Storage(texture);
        value = image is null || level > 0 ? 0 : name switch
        {
            TexParam.TextureWidth => image.Width,
            TexParam.TextureHeight => image.Height,
            TexParam.TextureDepth => image.Layers,
            TexParam.TextureRedSize or TexParam.TextureGreenSize
                or TexParam.TextureBlueSize or TexParam.TextureAlphaSize => 8,
            TexParam.TextureInternalFormat => (int)SizedInternalFormat.Rgba8,
            _ => 0,
        };
    }
    public static void GetNamedRenderbufferParameter(int renderbuffer, RenderbufferParameterName name, out int value)
    {
        var image = Storage(renderbuffer);
        value = image is null ? 0 : name switch
        {
            RenderbufferParameterName.RenderbufferWidth => image.Width,
            RenderbufferParameterName.RenderbufferHeight => image.Height,
            RenderbufferParameterName.RenderbufferDepthSize => 24,
            RenderbufferParameterName.RenderbufferStencilSize => 8,
            _ => 0,
        };
    }
    public static void GetNamedFramebufferAttachmentParameter(int framebuffer, FramebufferAttachment attachment,
        FramebufferParameterName name, out int value) => value = name switch
        {
            FramebufferParameterName.FramebufferAttachmentDepthSize => 24,
            FramebufferParameterName.FramebufferAttachmentStencilSize => 8,
            _ => 8,
        };
    /// <summary>
    /// Buffers hold no data here, so every parameter, the size included, reads 0; OpenGL gives the
    /// size of the buffer's data store.
    /// </summary>
    public static void GetNamedBufferParameter(int buffer, BufferParameterName name, out long value) => value = 0;

    public static void FramebufferTexture2D(FramebufferTarget target, FramebufferAttachment attachment,
        TextureTarget textureTarget, int texture, int level)
    { if (attachment == FramebufferAttachment.ColorAttachment0) colorAttachments[Framebuffer] = texture; }
    public static void FramebufferRenderbuffer(FramebufferTarget target, FramebufferAttachment attachment,
        RenderbufferTarget renderbufferTarget, int renderbuffer) { }
    public static FramebufferErrorCode CheckFramebufferStatus(FramebufferTarget target) =>
        Framebuffer == 0 || colorAttachments.ContainsKey(Framebuffer)
            ? FramebufferErrorCode.FramebufferComplete : FramebufferErrorCode.FramebufferIncompleteMissingAttachment;

    /// <summary>Clears the colour attachment of the bound framebuffer to the clear colour.</summary>
    public static void Clear(ClearBufferMask mask)
    {
        // The scissor test and the depth and stencil bits are ignored; OpenGL limits a clear to
        // the scissor box while that test is enabled.
        if ((mask & ClearBufferMask.ColorBufferBit) == 0 || Attached(Framebuffer) is not { } image) return;
        for (int i = 0; i < image.Texels.Length; i++) image.Texels[i] = (byte)Math.Clamp(clearColor[i & 3] * 255f + 0.5f, 0, 255);
    }
    public static void ClearBuffer(ClearBuffer buffer, int drawBuffer, ref float value) { }

    /// <summary>Reads RGBA8 texels of the read framebuffer's colour attachment.</summary>
    public static unsafe void ReadPixels(int x, int y, int width, int height, PixelFormat format, PixelType type, IntPtr pixels)
    {
        var image = Attached(Framebuffer);
        for (int row = 0; row < height; row++)
            for (int col = 0; col < width; col++)
            {
                int at = ((y + row) * (image?.Width ?? 0) + x + col) * 4, to = (row * width + col) * 4;
                for (int c = 0; c < 4; c++)
                    ((byte*)pixels)[to + c] = image is not null && at >= 0 && at + 3 < image.Texels.Length ? image.Texels[at + c] : (byte)0;
            }
    }

    /// <summary>Copies a region of texels from one texture (or a layer of it) into another.</summary>
    public static void CopyImageSubData(int source, ImageTarget sourceTarget, int sourceLevel, int sourceX, int sourceY, int sourceZ,
        int destination, ImageTarget destinationTarget, int destinationLevel, int destinationX, int destinationY, int destinationZ,
        int width, int height, int depth)
    {
        if (Storage(source) is not { } from || Storage(destination) is not { } to) return;
        for (int z = 0; z < depth; z++)
            for (int row = 0; row < height; row++)
            {
                int read = (((sourceZ + z) * from.Height + sourceY + row) * from.Width + sourceX) * 4;
                int write = (((destinationZ + z) * to.Height + destinationY + row) * to.Width + destinationX) * 4;
                if (read >= 0 && write >= 0 && read + width * 4 <= from.Texels.Length && write + width * 4 <= to.Texels.Length)
                    Array.Copy(from.Texels, read, to.Texels, write, width * 4);
            }
    }

    /// <summary>Copies the read framebuffer's colour into the draw framebuffer's, nearest texel, either way up.</summary>
    public static void BlitFramebuffer(int srcX0, int srcY0, int srcX1, int srcY1, int dstX0, int dstY0, int dstX1, int dstY1,
        ClearBufferMask mask, BlitFramebufferFilter filter)
    {
        if (Attached(Framebuffer) is not { } from || Attached(Framebuffer) is not { } to || dstX1 == dstX0 || dstY1 == dstY0) return;
        for (int y = Math.Min(dstY0, dstY1); y < Math.Max(dstY0, dstY1) && y < to.Height; y++)
            for (int x = Math.Min(dstX0, dstX1); x < Math.Max(dstX0, dstX1) && x < to.Width; x++)
            {
                int sx = srcX0 + (int)((x - dstX0 + 0.5) * (srcX1 - srcX0) / (dstX1 - dstX0));
                int sy = srcY0 + (int)((y - dstY0 + 0.5) * (srcY1 - srcY0) / (dstY1 - dstY0));
                if (sx < 0 || sy < 0 || sx >= from.Width || sy >= from.Height || x < 0 || y < 0) continue;
                Array.Copy(from.Texels, (sy * from.Width + sx) * 4, to.Texels, (y * to.Width + x) * 4, 4);
            }
    }

    /// <summary>A fence is signalled at once: nothing runs behind the calls.</summary>
    public static IntPtr FenceSync(SyncCondition condition, WaitSyncFlags flags) => Gen();
    public static WaitSyncStatus ClientWaitSync(IntPtr sync, ClientWaitSyncFlags flags, long timeout) => WaitSyncStatus.AlreadySignaled;
    public static void DeleteSync(IntPtr sync) => names.Remove((int)sync);

    public static void ShaderSource(int shader, string source) => shaderSources[shader] = source;
    public static void CompileShader(int shader) { }
    /// <summary>
    /// A shader that was given source reports 1 for any parameter without being compiled; OpenGL
    /// reports the compile's outcome for CompileStatus.
    /// </summary>
    public static void GetShader(int shader, ShaderParameter name, out int value) => value = shaderSources.ContainsKey(shader) ? 1 : 0;
    public static string GetShaderInfoLog(int shader) => "";
    public static void AttachShader(int program, int shader) { }
    public static void LinkProgram(int program) { }
    /// <summary>
    /// Any live name reports 1, linked or not, whereas OpenGL reports whether the link succeeded.
    /// </summary>
    public static void GetProgram(int program, GetProgramParameterName name, out int value) => value = names.Contains(program) ? 1 : 0;
    public static string GetProgramInfoLog(int program) => "";
    /// <summary>
    /// No uniform is ever found; OpenGL gives -1 only for a name that is not an active uniform of
    /// the program.
    /// </summary>
    public static int GetUniformLocation(int program, string name) => -1;
    /// <summary>Reads a texture's RGBA8 texels, all or a region, into an array.</summary>
    public static void GetTextureImage(int texture, int level, PixelFormat format, PixelType type, int bufSize, byte[] pixels)
    { if (Storage(texture) is { } image) Array.Copy(image.Texels, pixels, Math.Min(bufSize, image.Texels.Length)); }
    public static void GetTextureSubImage(int texture, int level, int x, int y, int z, int width, int height, int depth, PixelFormat format, PixelType type, int bufSize, byte[] pixels)
    {
        if (Storage(texture) is not { } image) return;
        for (int row = 0; row < height; row++)
            if ((row + 1) * width * 4 <= bufSize && ((y + row) * image.Width + x + width) * 4 <= image.Texels.Length)
                Array.Copy(image.Texels, ((y + row) * image.Width + x) * 4, pixels, row * width * 4, width * 4);
    }
    public static void DrawArrays(PrimitiveType mode, int first, int count) { }

    /// <summary>EXT_memory_object: storage in memory shared with another API, kept here like any other.</summary>
    public static partial class Ext
    {
        public static void CreateMemoryObjects(uint n, out int memoryObject) => memoryObject = Gen();
        public static void CreateMemoryObjects(int n, ref int memoryObject) => memoryObject = Gen();
        
        public static void MemoryObjectParameter(int memoryObject, MemoryObjectParameterName name, ref int value) { }
        public static void DeleteMemoryObject(int memoryObject) => names.Remove(memoryObject);
        /// <summary>Memory handed in from another API by a handle; kept like any other.</summary>
        public static void ImportMemoryFd(int memory, long size, ExternalHandleType handleType, int fd) { }
        public static void ImportMemoryWin32Handle(int memory, long size, ExternalHandleType handleType, IntPtr handle) { }
        public static void TexStorageMem2D(TextureTarget target, int levels, SizedInternalFormat format, int width, int height,
            int memory, long offset) => TexStorage2D(TextureTarget2d.Texture2D, levels, format, width, height);
        public static void TexStorageMem3D(TextureTarget target, int levels, SizedInternalFormat format, int width, int height,
            int depth, int memory, long offset)
            => images[BoundTexture] = new Image { Width = width, Height = height, Layers = depth, Texels = new byte[width * height * depth * 4] };
    }
}

public enum TextureTarget2d { Texture2D = 0x0DE1 }
public enum ImageTarget { Texture2D = 0x0DE1, Texture2DArray = 0x8C1A }
public enum FramebufferAttachment { BackLeft = 0x0402, Depth = 0x1801, Stencil = 0x1802, ColorAttachment0 = 0x8CE0, DepthStencilAttachment = 0x821A }
public enum FramebufferErrorCode { FramebufferComplete = 0x8CD5, FramebufferIncompleteMissingAttachment = 0x8CD7 }
public enum FramebufferParameterName
{
    FramebufferAttachmentRedSize = 0x8212, FramebufferAttachmentGreenSize = 0x8213, FramebufferAttachmentBlueSize = 0x8214,
    FramebufferAttachmentAlphaSize = 0x8215, FramebufferAttachmentDepthSize = 0x8216, FramebufferAttachmentStencilSize = 0x8217,
}
public enum RenderbufferTarget { Renderbuffer = 0x8D41 }
public enum RenderbufferStorage { Depth24Stencil8 = 0x88F0 }
public enum RenderbufferParameterName
{
    RenderbufferSamples = 0x8CAB, RenderbufferWidth = 0x8D42, RenderbufferHeight = 0x8D43, RenderbufferRedSize = 0x8D50,
    RenderbufferGreenSize = 0x8D51, RenderbufferBlueSize = 0x8D52, RenderbufferAlphaSize = 0x8D53,
    RenderbufferDepthSize = 0x8D54, RenderbufferStencilSize = 0x8D55,
}
public enum GetPName
{
    DepthWritemask = 0x0B72, Viewport = 0x0BA2, TextureBinding2D = 0x8069, Samples = 0x80A9, FramebufferBinding = 0x8CA6,
    RenderbufferBinding = 0x8CA7, CurrentProgram = 0x8B8D, VertexArrayBinding = 0x85B5, MajorVersion = 0x821B,
    MinorVersion = 0x821C, NumExtensions = 0x821D, DrawFramebufferBinding = 0x8CA6, ReadFramebufferBinding = 0x8CAA,
}
public enum GetTextureParameter
{
    TextureWidth = 0x1000, TextureHeight = 0x1001, TextureInternalFormat = 0x1003, TextureRedSize = 0x805C,
    TextureGreenSize = 0x805D, TextureBlueSize = 0x805E, TextureAlphaSize = 0x805F, TextureDepth = 0x8071,
    TextureCompressedImageSize = 0x86A0, TextureCompressed = 0x86A1, TextureDepthSize = 0x884A, TextureStencilSize = 0x88F1,
    TextureSamples = 0x9106, TextureImmutableFormat = 0x912F, TextureImmutableLevels = 0x82DF, TextureTarget = 0x1006,
}
public enum GetProgramParameterName { LinkStatus = 0x8B82 }
public enum ShaderParameter { CompileStatus = 0x8B81 }
public enum ShaderType { FragmentShader = 0x8B30, VertexShader = 0x8B31 }
public enum EnableCap { Blend = 0x0BE2, DepthTest = 0x0B71, ScissorTest = 0x0C11 }
public enum BlendingFactorSrc { One = 1, SrcAlpha = 0x0302, OneMinusSrcAlpha = 0x0303 }
public enum BlendingFactorDest { One = 1, SrcAlpha = 0x0302, OneMinusSrcAlpha = 0x0303 }
[Flags] public enum ClearBufferMask { DepthBufferBit = 0x100, StencilBufferBit = 0x400, ColorBufferBit = 0x4000 }
public enum ClearBuffer { Color = 0x1800, Depth = 0x1801 }
public enum BlitFramebufferFilter { Nearest = 0x2600, Linear = 0x2601 }
public enum SizedInternalFormat { Rgba8 = 0x8058, Srgb8Alpha8 = 0x8C43 }
public enum MemoryObjectParameterName { DedicatedMemoryObjectExt = 0x9581 }
public enum SyncCondition { SyncGpuCommandsComplete = 0x9117 }
public enum WaitSyncFlags { None = 0 }
public enum ClientWaitSyncFlags { None = 0 }
public enum WaitSyncStatus { AlreadySignaled = 0x911A, TimeoutExpired = 0x911B, ConditionSatisfied = 0x911C, WaitFailed = 0x911D }
public enum StringNameIndexed { Extensions = 0x1F03 }
public enum PixelFormat { Rgba = 0x1908 }
public enum PixelType { UnsignedByte = 0x1401 }
public enum BufferParameterName { BufferSize = 0x8764 }
public enum PrimitiveType { Triangles = 4 }
public enum TextureParameterName { TextureMagFilter = 0x2800, TextureMinFilter = 0x2801 }
public enum TextureMinFilter { Nearest = 0x2600, Linear = 0x2601 }
public enum TextureMagFilter { Nearest = 0x2600, Linear = 0x2601 }
public enum ErrorCode { NoError = 0, InvalidOperation = 0x0502 }
public enum StringName { Vendor = 0x1F00, Renderer = 0x1F01, Version = 0x1F02 }
public enum ExternalHandleType { HandleTypeOpaqueFdExt = 0x9586, HandleTypeOpaqueWin32Ext = 0x9587 }
