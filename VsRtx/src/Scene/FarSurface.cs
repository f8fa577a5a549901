/*
 * Describes how distant terrain is textured, walled and watered, packs unit normals into one int,
 * and holds per-region mesh arrays. The arrays can come from FarMeshPool.Rent or From, and Release
 * hands them back to the shared ArrayPool only when the mesh is marked Pooled. Explicit counts let
 * the used part of an array be shorter than the array itself.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
namespace VsRtx.Scene;

public record struct FarSurface(int AtlasPage, float U, float V, int Flags = 0, int TintTemplate = 0, int RenderPass = 0);
public readonly record struct FarTile(int AtlasPage, float U0, float V0, float USpan, float VSpan);
public sealed record FarWalls(IReadOnlyList<(float Density, float LiquidLevel)> Soil, IReadOnlyList<(float Density, float LiquidLevel)> Rock,
    IReadOnlyList<bool> SoilTopped)
{
    /// Side offsets: +x, -x, +z, -z.
    public static readonly (int X, int Z)[] Sides = [ (1, 0), (-1, 0), (0, 1), (0, -1) ];
}
public readonly record struct FarWater(FarSurface Surface, int SeaLevel, float SurfaceY);
public static class OctahedralNormal
{
    /// Octahedral encode/decode (Cigolle et al.), 16 bits per component: u = x/(|x|+|y|+|z|), v = z/(|x|+|y|+|z|); for y < 0 the lower hemisphere is folded over the diagonals.
    public static int Pack(float x, float y, float z)
    {
        // Maps a component in [-1, 1] to 0..65535, so 0 becomes round(32767.5) = 32768 and 1
        // becomes 65535, with clamping against overshoot.
        static int Half(float value) => (int) Math.Clamp(MathF.Round((value * 0.5f + 0.5f) * 65535f), 0f, 65535f);
        var sum = MathF.Abs(x) + MathF.Abs(y) + MathF.Abs(z);
        if (!float.IsFinite(sum) || sum <= 0f) { x = 0f; y = 1f; z = 0f; sum = 1f; }         //! degenerate normal -> straight up
        var u = x / sum;
        var v = z / sum;
        // For example, (0, -1, 0) gives u = v = 0, which fold to u = v = 1 and pack to 65535 in
        // both halves.
        if (y / sum < 0f)
        {
            var wu = (1f - MathF.Abs(v)) * (u >= 0f ? 1f : -1f);
            v = (1f - MathF.Abs(u)) * (v >= 0f ? 1f : -1f);
            u = wu;
        }
        // u occupies the low 16 bits and v the high 16, so a v above 32767 sets the sign bit and
        // the result is negative.
        return Half(u) | (Half(v) << 16);
    }

    public static (float X, float Y, float Z) Unpack(int packed)
    {
        var x = ((packed & 0xFFFF) / 65535f) * 2f - 1f;
        // The shift is arithmetic, so the mask strips the sign extension from a negative packed
        // value.
        var y = (((packed >> 16) & 0xFFFF) / 65535f) * 2f - 1f;
        var z = 1f - MathF.Abs(x) - MathF.Abs(y);                //! outside the unit diamond: unfold the lower hemisphere
        var t = Math.Clamp(-z, 0f, 1f);
        x += x >= 0f ? -t : t;
        y += y >= 0f ? -t : t;
        var length = MathF.Sqrt(x * x + y * y + z * z);
        // The local y holds the encoded v, which is world z, hence the swapped tuple order.
        return length <= 0f ? (0f, 1f, 0f) : (x / length, z / length, y / length);
    }
}
public sealed class FarRegionMesh
{
    private int? indexCount;        //! unset until assigned, so the property falls back to the array length
    private int? customIntCount;
    public float[] Xyz { get; internal set; } = Array.Empty<float>();
    public float[] Uv { get; internal set; } = Array.Empty<float>();
    public int[] Flags { get; internal set; } = Array.Empty<int>();
    public int[] CustomInts { get; internal set; } = Array.Empty<int>();
    /// Triangle indices (3 per triangle) into the vertex arrays.
    public int[] Indices { get; internal set; } = Array.Empty<int>();

    public FarRegionMesh(int atlasPage)
    {
        AtlasPage = atlasPage;
    }

    public int AtlasPage { get; }
    public int RenderPass { get; internal set; }
    public bool SmoothNormals { get; internal set; }
    public int VertexCount { get; internal set; }
    /// <summary>
    /// ArrayPool can rent arrays longer than requested, so a count set here overrides the array
    /// length.
    /// </summary>
    public int IndexCount { get => indexCount ?? Indices.Length; internal set => indexCount = value; }
    public int CustomIntCount { get => customIntCount ?? CustomInts.Length; internal set => customIntCount = value; }
    public int TriangleCount => IndexCount / 3;

    /// Arrays came from FarMeshPool; Release() returns them.
    internal bool Pooled { get; set; }
    public void Release()
    {
        // Clearing the flag first makes a repeated call return nothing to the pool twice.
        if (!Pooled) return;
        Pooled = false;
        FarMeshPool.Return(Xyz);
        FarMeshPool.Return(Uv);
        FarMeshPool.Return(Flags);
        FarMeshPool.Return(CustomInts);
        FarMeshPool.Return(Indices);
        // The empty arrays stop the mesh from keeping buffers the pool may already have handed out
        // again.
        Xyz = Array.Empty<float>();
        Uv = Array.Empty<float>();
        Flags = Array.Empty<int>();
        CustomInts = Array.Empty<int>();
        Indices = Array.Empty<int>();
    }
}
/// Opt-in array pooling for far meshes. When disabled (the default) Rent just allocates;
/// Return hands non-empty arrays back to the shared pool.
public static class FarMeshPool
{
    public static bool Enabled { get; set; }

    internal static T[] Rent<T>(int length)
    {
        // Zero length yields the shared empty array, and Return skips empty arrays, so it never
        // enters the pool.
        if (length == 0) return Array.Empty<T>();
        return Enabled ? System.Buffers.ArrayPool<T>.Shared.Rent(length) : new T[length];
    }

    internal static T[] From<T>(List<T> list)
    {
        // With pooling on, dest may be longer than the list, and the slots past list.Count keep
        // whatever the pool left there.
        var dest = Rent<T>(list.Count);
        CollectionsMarshal.AsSpan(list).CopyTo(dest);
        return dest;
    }

    internal static void Return<T>(T[] array)
    {
        if (array.Length != 0) System.Buffers.ArrayPool<T>.Shared.Return(array);
    }
}
