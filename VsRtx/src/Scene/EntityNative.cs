/*
 * Declares the cdecl entry points of vspt_native. Each one takes the live handle first. They
 * upload entity, item and aux atlas pages, write atlas rectangles, set meshes and per-frame poses,
 * and read stats. The class also has helpers that pack per-instance flag bits. The single flags,
 * the fog byte from FarFigure, the sea bits and the span from SeaSpan sit in separate bit ranges,
 * so all of them can be OR'd into one int. Where the other files check a result from these calls,
 * they treat 1 as success.
 */
using System.Runtime.InteropServices;

namespace VsRtx.Scene;

// The native calls for entity clips: their atlas pages, meshes and poses.
internal static class EntityNative
{
    const string Library = "vspt_native";

    // Instance flags.
    public const int SecondaryOnly = 1, CameraOnly = 2, Hands = 16, Attached = 32, Silhouette = 8;

    /// <summary>
    /// Sea and water bits sit at 16 to 19. That is above the fog byte of FarFigure (bits 8 to 15)
    /// and below the span that SeaSpan puts at bit 20.
    /// </summary>
    public const int RidesSea = 1 << 16;
    public const int SeaBoat = 1 << 17;
    public const int SeaEye = 1 << 18;
    public const int WaterMask = 1 << 19;

    // A far figure: bit 2, with the fog ceiling as a byte in bits 8 to 15.
    public static int FarFigure(float fogCeiling)
    {
        // The fog ceiling is clamped to 0..1 and scaled to a byte. For example, 0.5 gives
        // MathF.Round(127.5) = 128 because ties go to even, and the result is 4 | 128 << 8 =
        // 32772.
        int amount = (int)MathF.Round(Math.Clamp(fogCeiling, 0f, 1f) * 255f);
        return (1 << 2) | (amount << 8);
    }

    // The half width in quarters of a block, from bit 20 up.
    public static int SeaSpan(float halfWidth)
    {
        // The clamp to 0.25..3.75 blocks keeps quarters in 1..15, so it fits bits 20 to 23. For
        // example, 1.1 gives round(4.4) = 4, which is 4 << 20.
        int quarters = (int)MathF.Round(Math.Clamp(halfWidth, 0.25f, 3.75f) * 4f);
        return quarters << 20;
    }

    /// <summary>
    /// pages holds pageCount pointers, one per page of width by height.
    /// </summary>
    [DllImport(Library, EntryPoint = "vsrtx_live_set_entity_atlas", CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int SetAtlas(nint live, int width, int height,
        int pageCount, byte** pages);

    /// <summary>
    /// FarAtlas calls this with slot 3 and the block atlas size, and logs any result other than 1
    /// as a refusal.
    /// </summary>
    [DllImport(Library, EntryPoint = "vsrtx_live_set_aux_atlas_materials", CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int SetAuxAtlasMaterials(
        nint live, int slot, int width, int height, int pageCount,
        LiveNative.Materials* materials);

    [DllImport(Library, EntryPoint = "vsrtx_live_set_item_atlas", CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int SetItemAtlas(nint live, int width,
        int height, int pageCount, byte** pages);

    [DllImport(Library, EntryPoint = "vsrtx_live_get_atlas_target", CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int GetAtlasTarget(nint live,
        AtlasTarget* target);

    [DllImport(Library, EntryPoint = "vsrtx_live_acknowledge_atlas", CallingConvention = CallingConvention.Cdecl)]
    public static extern int AcknowledgeAtlas(nint live, uint generation);

    [DllImport(Library, EntryPoint = "vsrtx_live_block_atlas_pages", CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int BlockAtlasPages(nint live, int* pages);

    [DllImport(Library, EntryPoint = "vsrtx_live_aux_atlas_pages", CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int AuxAtlasPages(nint live, int slot,
        int* first, int* count);

    // Writes one rectangle of a page.
    [DllImport(Library, EntryPoint = "vsrtx_live_update_atlas_region", CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int UpdateAtlasRegion(nint live, int page,
        int x, int y, int width, int height, byte* pixels);

    /// <summary>
    /// One entity id carries meshCount Mesh records, read from the pointer for the length of the
    /// call.
    /// </summary>
    [DllImport(Library, EntryPoint = "vsrtx_live_set_entity_mesh", CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int SetMesh(
        nint live, long id, Mesh* meshes, int meshCount);

    [DllImport(Library, EntryPoint = "vsrtx_live_remove_entity", CallingConvention = CallingConvention.Cdecl)]
    public static extern int Remove(nint live, long id);

    [DllImport(Library, EntryPoint = "vsrtx_live_set_entity_poses", CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int SetPoses(
        nint live, Pose* poses, int poseCount);

    [DllImport(Library, EntryPoint = "vsrtx_live_get_entity_stats", CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int GetStats(nint live, Stats* stats);

    public struct AtlasTarget
    {
        public uint Generation;
        public int Width, Height, Layers, FirstAuxPage;
        public int Reserved;
        public nint MemoryHandle;
        public ulong MemorySize;
    }

    public struct Mesh
    {
        public int RenderPass;
        public int AtlasPage;
        public int VertexCount;
        public int IndexCount;
        public unsafe float* Xyz;
        public unsafe float* Uv;
        public unsafe int* Flags;
        public unsafe int* Joints;
        public int JointStride;
        public int Reserved;
        public unsafe int* Indices;
    }

    public struct Pose
    {
        public long Id;
        public double X, Y, Z;
        /// <summary>
        /// Model is sixteen floats held inline, so an array of Pose is one flat block. Joints is a
        /// separate pointer, and its memory must stay fixed until the call returns.
        /// </summary>
        public unsafe fixed float Model[16];
        public unsafe float* Joints;
        public int JointCount;
        public int Flags;
        public float LampLumens, Temperature, EmissionGain;
        public int Tint;
    }

    /// <summary>
    /// Sequential layout keeps field order for the native side. The other structs here get the same
    /// layout by default as C# structs.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Stats
    {
        public uint Shown, Meshes, Vertices, Reserved;
        public ulong Builds;
    }
}
