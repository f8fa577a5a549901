/* Stand-in for the game's API meshes and textures (Vintagestory.API.Client): vertex data with its
 * per-face and custom streams, the transforms the add-on applies to it, atlas positions and the
 * texture sources a tesselator reads. Plain arrays and arithmetic, as callers read them back. */
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Client;

public enum EnumDrawMode { Triangles, Lines, LineStrip }
public enum EnumItemRenderTarget { Gui, HandTp, HandTpOff, Ground }
public enum EnumFrameBuffer { Default, Primary, Transparent, Shadowmapnear, Shadowmapfar, GlowReflection }

/// <summary>A custom per-vertex stream of a mesh, possibly interleaved or per instance.</summary>
public partial class CustomMeshDataPart<T>
{
    public T[] Values;
    public int Count;
    public int InterleaveStride;
    public int[] InterleaveSizes, InterleaveOffsets;
    public bool Instanced;
    public CustomMeshDataPart() { }
    public CustomMeshDataPart(int capacity) => Values = new T[capacity];
    /// <summary>Appends values, growing the array as needed.</summary>
    public void Add(params T[] values)
    {
        if (Values is null || Count + values.Length > Values.Length) Array.Resize(ref Values, Math.Max(Count + values.Length, (Values?.Length ?? 0) * 2));
        values.CopyTo(Values, Count);
        Count += values.Length;
    }
    protected void CopyTo(CustomMeshDataPart<T> copy)
    {
        copy.Values = (T[])Values?.Clone(); copy.Count = Count; copy.InterleaveStride = InterleaveStride;
        copy.InterleaveSizes = InterleaveSizes; copy.InterleaveOffsets = InterleaveOffsets; copy.Instanced = Instanced;
    }
}

public partial class CustomMeshDataPartFloat : CustomMeshDataPart<float>
{
    public CustomMeshDataPartFloat() { }
    public CustomMeshDataPartFloat(int capacity) : base(capacity) { }
    public CustomMeshDataPartFloat Clone() { var copy = new CustomMeshDataPartFloat(); CopyTo(copy); return copy; }
}
public partial class CustomMeshDataPartInt : CustomMeshDataPart<int>
{
    public CustomMeshDataPartInt() { }
    public CustomMeshDataPartInt(int capacity) : base(capacity) { }
    public CustomMeshDataPartInt Clone() { var copy = new CustomMeshDataPartInt(); CopyTo(copy); return copy; }
}
public partial class CustomMeshDataPartShort : CustomMeshDataPart<short>
{
    public CustomMeshDataPartShort() { }
    public CustomMeshDataPartShort(int capacity) : base(capacity) { }
    public CustomMeshDataPartShort Clone() { var copy = new CustomMeshDataPartShort(); CopyTo(copy); return copy; }
}
public partial class CustomMeshDataPartByte : CustomMeshDataPart<byte>
{
    public CustomMeshDataPartByte() { }
    public CustomMeshDataPartByte(int capacity) : base(capacity) { }
    public CustomMeshDataPartByte Clone() { var copy = new CustomMeshDataPartByte(); CopyTo(copy); return copy; }
}

public partial class MeshData
{
    /// <summary>Two texture coordinates, four colour bytes and one flags int per vertex.</summary>
    public float[] Uv = [];
    public byte[] Rgba = [];
    public int[] Flags = [];
    public int[] Indices = [];
    /// <summary>Per face (of VerticesPerFace vertices): its facing, render pass and colour maps.</summary>
    public byte[] XyzFaces, ClimateColorMapIds, SeasonColorMapIds;
    public short[] RenderPassesAndExtraBits;
    public int XyzFacesCount, ColorMapIdsCount, RenderPassCount;
    public int VerticesPerFace = 4, IndicesPerFace = 6;
    public CustomMeshDataPartFloat CustomFloats;
    public CustomMeshDataPartInt CustomInts;
    public CustomMeshDataPartShort CustomShorts;
    public CustomMeshDataPartByte CustomBytes;
    public EnumDrawMode mode;

    public MeshData() { }
    public MeshData(bool growingList) { }
    public MeshData(int capacityVertices, int capacityIndices, bool withNormals = false, bool withUv = true, bool withRgba = true, bool withFlags = true)
    {
        xyz = new float[capacityVertices * 3];
        if (withUv) Uv = new float[capacityVertices * 2];
        if (withRgba) Rgba = new byte[capacityVertices * 4];
        if (withFlags) Flags = new int[capacityVertices];
        Indices = new int[capacityIndices];
    }

    public float[] Xyz { get => xyz; set => xyz = value; }

    static void Ensure<T>(ref T[] array, int count) { if (array.Length < count) Array.Resize(ref array, Math.Max(count, array.Length * 2)); }

    public void AddIndex(int index) { Ensure(ref Indices, IndicesCount + 1); Indices[IndicesCount++] = index; }
    public void AddVertex(float x, float y, float z, float u, float v, int color)
    {
        AddVertexWithFlagsSkipColor(x, y, z, u, v, 0);
        Ensure(ref Rgba, VerticesCount * 4);
        BitConverter.TryWriteBytes(Rgba.AsSpan((VerticesCount - 1) * 4), color);
    }
    public void AddVertexWithFlagsSkipColor(float x, float y, float z, float u, float v, int flags)
    {
        Ensure(ref xyz, (VerticesCount + 1) * 3);
        Ensure(ref Uv, (VerticesCount + 1) * 2);
        Ensure(ref Flags, VerticesCount + 1);
        xyz[VerticesCount * 3] = x; xyz[VerticesCount * 3 + 1] = y; xyz[VerticesCount * 3 + 2] = z;
        Uv[VerticesCount * 2] = u; Uv[VerticesCount * 2 + 1] = v;
        Flags[VerticesCount] = flags;
        VerticesCount++;
    }

    /// <summary>Appends another mesh's faces (those the filter keeps, by face index), reindexed.</summary>
    public void AddMeshData(MeshData data, Func<int, bool> faceFilter = null)
    {
        int faces = data.VerticesPerFace > 0 ? data.VerticesCount / data.VerticesPerFace : 0;
        for (int face = 0; face < Math.Max(1, faces); face++)
        {
            if (faceFilter is not null && !faceFilter(face)) continue;
            int first = faces == 0 ? 0 : face * data.VerticesPerFace, count = faces == 0 ? data.VerticesCount : data.VerticesPerFace;
            int baseVertex = VerticesCount;
            for (int v = first; v < first + count; v++)
            {
                AddVertexWithFlagsSkipColor(data.xyz[v * 3], data.xyz[v * 3 + 1], data.xyz[v * 3 + 2],
                    data.Uv.Length > v * 2 + 1 ? data.Uv[v * 2] : 0, data.Uv.Length > v * 2 + 1 ? data.Uv[v * 2 + 1] : 0, data.Flags.Length > v ? data.Flags[v] : 0);
                Ensure(ref Rgba, VerticesCount * 4);
                if (data.Rgba.Length >= (v + 1) * 4) Array.Copy(data.Rgba, v * 4, Rgba, (VerticesCount - 1) * 4, 4);
            }
            for (int i = 0; i < data.IndicesCount; i++)
                if (faces == 0 || data.Indices[i] / data.VerticesPerFace == face) AddIndex(data.Indices[i] - first + baseVertex);
            if (data.RenderPassesAndExtraBits is not null && face < data.RenderPassCount)
            {
                RenderPassesAndExtraBits ??= [];
                Ensure(ref RenderPassesAndExtraBits, RenderPassCount + 1);
                RenderPassesAndExtraBits[RenderPassCount++] = data.RenderPassesAndExtraBits[face];
            }
        }
    }

    /// <summary>A copy that owns all its arrays.</summary>
    public MeshData Clone()
    {
        var copy = (MeshData)MemberwiseClone();
        copy.xyz = (float[])xyz.Clone(); copy.Uv = (float[])Uv.Clone(); copy.Rgba = (byte[])Rgba.Clone();
        copy.Flags = (int[])Flags.Clone(); copy.Indices = (int[])Indices.Clone();
        copy.XyzFaces = (byte[])XyzFaces?.Clone(); copy.RenderPassesAndExtraBits = (short[])RenderPassesAndExtraBits?.Clone();
        copy.ClimateColorMapIds = (byte[])ClimateColorMapIds?.Clone(); copy.SeasonColorMapIds = (byte[])SeasonColorMapIds?.Clone();
        copy.CustomFloats = CustomFloats?.Clone(); copy.CustomInts = CustomInts?.Clone();
        copy.CustomShorts = CustomShorts?.Clone(); copy.CustomBytes = CustomBytes?.Clone();
        return copy;
    }

    /// <summary>The same layout with no vertices.</summary>
    public MeshData EmptyClone() => new()
    {
        VerticesPerFace = VerticesPerFace, IndicesPerFace = IndicesPerFace, mode = mode, TextureIds = TextureIds,
        RenderPassesAndExtraBits = RenderPassesAndExtraBits is null ? null : [],
    };

    void Transform(Func<float, float, float, (float, float, float)> map)
    {
        for (int i = 0; i < VerticesCount; i++)
            (xyz[i * 3], xyz[i * 3 + 1], xyz[i * 3 + 2]) = map(xyz[i * 3], xyz[i * 3 + 1], xyz[i * 3 + 2]);
    }
    public MeshData Translate(float x, float y, float z) { Transform((a, b, c) => (a + x, b + y, c + z)); return this; }
    public MeshData Translate(Vec3f offset) => Translate(offset.X, offset.Y, offset.Z);
    public MeshData Scale(float x, float y, float z) { Transform((a, b, c) => (a * x, b * y, c * z)); return this; }
    public MeshData Scale(Vec3f origin, float x, float y, float z)
        => Translate(-origin.X, -origin.Y, -origin.Z).Scale(x, y, z).Translate(origin.X, origin.Y, origin.Z);
    /// <summary>Rotates about the origin by radians around X, then Y, then Z.</summary>
    public MeshData Rotate(Vec3f origin, float radX, float radY, float radZ)
    {
        float[] matrix = Mat4f.Create();
        Mat4f.Translate(matrix, matrix, origin.X, origin.Y, origin.Z);
        Mat4f.RotateX(matrix, matrix, radX);
        Mat4f.RotateY(matrix, matrix, radY);
        Mat4f.RotateZ(matrix, matrix, radZ);
        Mat4f.Translate(matrix, matrix, -origin.X, -origin.Y, -origin.Z);
        return MatrixTransform(matrix);
    }
    public MeshData MatrixTransform(float[] matrix)
    {
        var point = new Vec3f();
        Transform((a, b, c) => { Mat4f.MulWithVec3_Position(matrix, a, b, c, point); return (point.X, point.Y, point.Z); });
        return this;
    }
    /// <summary>Applies a model transform: about its origin, scale then rotation (degrees), then its translation.</summary>
    public MeshData ModelTransform(ModelTransform transform)
    {
        float[] matrix = Mat4f.Create();
        FastVec3f origin = transform.Origin, rotation = transform.Rotation, scale = transform.ScaleXYZ, translation = transform.Translation;
        Mat4f.Translate(matrix, matrix, origin.X + translation.X, origin.Y + translation.Y, origin.Z + translation.Z);
        Mat4f.RotateX(matrix, matrix, rotation.X * GameMath.DEG2RAD);
        Mat4f.RotateY(matrix, matrix, rotation.Y * GameMath.DEG2RAD);
        Mat4f.RotateZ(matrix, matrix, rotation.Z * GameMath.DEG2RAD);
        Mat4f.Scale(matrix, matrix, scale.X, scale.Y, scale.Z);
        Mat4f.Translate(matrix, matrix, -origin.X, -origin.Y, -origin.Z);
        return MatrixTransform(matrix);
    }
}

public partial class MeshRef : IDisposable { }

/// <summary>A mesh uploaded in parts, one per texture atlas page.</summary>
public partial class MultiTextureMeshRef : IDisposable
{
    public bool Disposed;
    public void Dispose() { foreach (var part in meshRefs) part.Dispose(); Disposed = true; }
}

/// <summary>A texture the GL side holds, with its size.</summary>
public partial class LoadedTexture : IDisposable
{
    protected ICoreClientAPI capi;
    public LoadedTexture() { }
    public LoadedTexture(ICoreClientAPI capi) => this.capi = capi;
    public LoadedTexture(ICoreClientAPI capi, int textureId, int width, int height) : this(capi) { TextureId = textureId; Width = width; Height = height; }
    public virtual void Dispose() => disposed = true;
}

public partial class TextureAtlasPosition
{
    public byte atlasNumber;
}

/// <summary>Where the textures of a shape are in the atlases, by texture code.</summary>
public partial interface ITexPositionSource
{
    TextureAtlasPosition this[string textureCode] { get; }
    Size2i AtlasSize { get; }
}

/// <summary>A texture atlas: its pages and the positions of what it holds.</summary>
public partial interface ITextureAtlasAPI
{
    Size2i Size { get; }
    List<LoadedTexture> AtlasTextures { get; }
    TextureAtlasPosition[] Positions { get; }
    /// <summary>The position of a texture by its location, or null.</summary>
    TextureAtlasPosition this[AssetLocation textureLocation] { get; }
    TextureAtlasPosition UnknownTexturePosition { get; }
    float SubPixelPaddingX { get; }
    float SubPixelPaddingY { get; }
    bool GetOrInsertTexture(AssetLocation path, out int textureSubId, out TextureAtlasPosition texPos, CreateTextureDelegate onCreate = null, float alphaTest = 0);
    bool InsertTexture(IBitmap bmp, out int textureSubId, out TextureAtlasPosition texPos, float alphaTest = 0);
    TextureAtlasPosition GetPosition(Block block, string textureName, bool returnNullWhenMissing = false);
}

public delegate IBitmap CreateTextureDelegate();

/// <summary>A shape's own textures, inserted into the block atlas on first ask.</summary>
public partial class ShapeTextureSource(ICoreClientAPI capi, Shape shape, string filenameForLogging) : ITexPositionSource
{
    public Size2i AtlasSize => capi.BlockTextureAtlas.Size;
    public TextureAtlasPosition this[string textureCode]
        => shape.Textures.TryGetValue(textureCode, out var location) && capi.BlockTextureAtlas.GetOrInsertTexture(location, out _, out var position)
            ? position : capi.BlockTextureAtlas.UnknownTexturePosition;
}

/// <summary>A block's textures in the block atlas.</summary>
public partial class TextureSource(IClientWorldAccessor world, Size2i atlasSize, Block block, bool forInventory = false) : ITexPositionSource
{
    public Size2i AtlasSize => atlasSize;
    public TextureAtlasPosition this[string textureCode]
        => ((ICoreClientAPI)world.Api).BlockTextureAtlas.GetPosition(block, textureCode, forInventory);
}

/// <summary>How to tesselate a shape: its texture source, rotation and which elements.</summary>
public partial class TesselationMetaData
{
    public ITexPositionSource TexSource;
    public string TypeForLogging;
    public bool WithJointIds, WithDamageEffect;
    public Vec3f Rotation;
    public int? QuantityElements;
    public string[] SelectiveElements, IgnoreElements;
}

/// <summary>The uniforms every shader of the game shares, as the engine last set them.</summary>
public partial class DefaultShaderUniforms
{
    public float SeasonRel, PerceptionEffectIntensity, GlitchWaviness, GlobalWorldWarp, GlitchStrength, PsychedelicStrength,
        FrostVignetting, DamageVignetting, DamageVignettingSide, ExtraSepia;
    public int PerceptionEffectId;
}

/// <summary>How an item stack is to be drawn: its mesh, and the transform for where.</summary>
public partial class ItemRenderInfo
{
    public MultiTextureMeshRef ModelRef;
    public ModelTransform Transform;
    public float dt;
}

/// <summary>Mesh builders for cubes.</summary>
public static partial class CubeMeshUtil
{
    /// <summary>The facing index of each of a cube's six faces: north, east, south, west, up, down.</summary>
    public static readonly byte[] CubeFaceIndices = [0, 1, 2, 3, 4, 5];
    static readonly float[][] Corners =
    [
        [1, 1, -1, -1, 1, -1, -1, -1, -1, 1, -1, -1], [1, 1, 1, 1, 1, -1, 1, -1, -1, 1, -1, 1],
        [-1, 1, 1, 1, 1, 1, 1, -1, 1, -1, -1, 1], [-1, 1, -1, -1, 1, 1, -1, -1, 1, -1, -1, -1],
        [-1, 1, -1, 1, 1, -1, 1, 1, 1, -1, 1, 1], [-1, -1, 1, 1, -1, 1, 1, -1, -1, -1, -1, -1],
    ];
    /// <summary>A cube of half sizes x, y, z around the centre, 24 vertices and 36 indices.</summary>
    public static MeshData GetCubeOnlyScaleXyz(float scaleX, float scaleY, Vec3f center)
    {
        var mesh = new MeshData(24, 36, false, true, true, true);
        for (int face = 0; face < 6; face++)
        {
            for (int corner = 0; corner < 4; corner++)
            {
                float[] c = Corners[face];
                mesh.AddVertexWithFlagsSkipColor(center.X + c[corner * 3] * scaleX, center.Y + c[corner * 3 + 1] * scaleY, center.Z + c[corner * 3 + 2] * scaleX,
                    corner is 1 or 2 ? 1 : 0, corner >= 2 ? 1 : 0, 0);
            }
            int first = face * 4;
            foreach (int i in (ReadOnlySpan<int>)[0, 1, 2, 0, 2, 3]) mesh.AddIndex(first + i);
        }
        return mesh;
    }
    /// <summary>Sets each face's facing and writes its normal into the vertex flags.</summary>
    public static void SetXyzFacesAndPacketNormals(MeshData mesh)
    {
        mesh.XyzFaces = (byte[])CubeFaceIndices.Clone();
        mesh.XyzFacesCount = 6;
        for (int v = 0; v < Math.Min(24, mesh.VerticesCount); v++) mesh.Flags[v] |= BlockFacing.ALLFACES[v / 4].NormalPackedFlags;
    }
}

/// <summary>Mesh builders for quads.</summary>
public static partial class QuadMeshUtilExt
{
    /// <summary>A unit quad facing +z, placed and coloured.</summary>
    public static MeshData GetCustomQuadModelData(float x, float y, float z, float dw, float dh, byte r, byte g, byte b, byte a, int textureId = 0)
    {
        var mesh = new MeshData(4, 6, false, true, true, true);
        int color = r | g << 8 | b << 16 | a << 24;
        mesh.AddVertex(x, y, z, 0, 0, color);
        mesh.AddVertex(x + dw, y, z, 1, 0, color);
        mesh.AddVertex(x + dw, y + dh, z, 1, 1, color);
        mesh.AddVertex(x, y + dh, z, 0, 1, color);
        foreach (int i in (ReadOnlySpan<int>)[0, 1, 2, 0, 2, 3]) mesh.AddIndex(i);
        return mesh;
    }
}
