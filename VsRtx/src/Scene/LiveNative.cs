/*
 * Binds one native library name to C-calling-convention entry points and mirrors the structs those
 * entry points read and write, so every field order here is part of a binary contract with the
 * library. UseLibraryDirectory installs a resolver that maps that name to a file in a chosen
 * folder. It has to run before the first extern call, because until then the runtime finds the
 * library through its usual search. Create turns a LiveDesc into an opaque handle, nearly every
 * other call takes that handle, and Destroy ends it. MaterialOf is the one managed conversion, and
 * it filters material flicker through an environment switch that is read once.
 */
using System.Reflection;
using System.Runtime.InteropServices;

namespace VsRtx.Scene;

/// <summary>Blittable declarations for vspt_native's live-window surface.</summary>
internal static class LiveNative
{
    /// <summary>
    /// Sent to the library in LiveDesc.AbiVersion, while GetAbiVersion reports the loaded library's
    /// own number, so the two can be compared before Create. Struct layouts and signatures here
    /// have to agree with whatever library reports this same number.
    /// </summary>
    public const uint AbiVersion = 72;
    /// <summary>
    /// Bit flags for LiveDesc.Flags, combined with |. Each constant is a distinct bit (2, 4 and 8),
    /// so any subset can be set together without overlap.
    /// </summary>
    public const uint FlagNoValidation = 1u << 1;
    public const uint FlagStartAsync = 1u << 2;
    public const uint FlagGamePresents = 1u << 3;
    /// <summary>
    /// Matches the four memory handles FrameTarget carries, Handle0 to Handle3, which are the
    /// entries its MemoryHandle and MemorySize choose among.
    /// </summary>
    public const int FrameImageCount = 4;
    /// <summary>
    /// Every DllImport below names this string, and Resolve compares against it, so changing it
    /// here moves both the binding and the resolver check together.
    /// </summary>
    private const string Library = "vspt_native";
    /// <summary>
    /// Null until UseLibraryDirectory runs, and while it is null Resolve declines and the runtime's
    /// default search applies. Its null state also decides whether the resolver still needs
    /// registering.
    /// </summary>
    private static string? libraryDirectory;

    public const uint MaterialBlendedLayer = 1u << 0;

    /// <summary>A presented frame the display repeated rather than rendered.</summary>
    public const uint FrameSampleStandIn = 1u;

    /// <summary>...as the gameplay stand-in, dimmed over a menu.</summary>
    public const uint FrameSampleStandInGameplay = 2u;

    /// <summary>
    /// Takes no handle, so it can be called right after the library loads and before Create, to
    /// check the loaded library against AbiVersion.
    /// </summary>
    [DllImport(Library, EntryPoint = "vsrtx_abi_version", CallingConvention = CallingConvention.Cdecl)]
    public static extern uint GetAbiVersion();

    /// <summary>Turns the per-slice profile on; the profiler defaults to off.</summary>
    [DllImport(Library, EntryPoint = "vsrtx_live_set_profiling", CallingConvention = CallingConvention.Cdecl)]
    public static extern int SetProfiling(IntPtr live, int on);

    /// <summary>
    /// capacity is how many GpuSlice entries the caller's buffer holds, and traceSplit is a single
    /// int written through the pointer.
    /// </summary>
    [DllImport(Library, EntryPoint = "vsrtx_live_gpu_breakdown", CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int GpuBreakdown(
        IntPtr live, GpuSlice* slices, uint capacity, int* traceSplit);

    [DllImport(Library, EntryPoint = "vsrtx_live_ocean_surface", CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int OceanSurface(
        IntPtr live, double x, double z, double* surfaceY);

    /// <summary>
    /// values points at count floats owned by the caller, and that storage must stay valid for the
    /// duration of the call.
    /// </summary>
    [DllImport(Library, EntryPoint = "vsrtx_live_ocean_probe", CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int OceanProbe(
        IntPtr live, float* values, int count);

    /// <summary>
    /// Same shape as OceanProbe: a caller-owned buffer of count floats.
    /// </summary>
    [DllImport(Library, EntryPoint = "vsrtx_live_exposure", CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ExposureReading(
        IntPtr live, float* values, int count);

    [DllImport(Library, EntryPoint = "vsrtx_live_sea_spray", CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int SeaSprayRead(
        IntPtr live, SeaSpray* @out, int capacity);

    /// <summary>
    /// after is a ulong like FrameSample.Number, and capacity bounds how many FrameSample records
    /// the caller's buffer takes.
    /// </summary>
    [DllImport(Library, EntryPoint = "vsrtx_live_frame_samples", CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int FrameSamples(
        IntPtr live, ulong after, FrameSample* samples, uint capacity);
    /// <summary>
    /// Writes through u, v and viewDepth, so each pointer needs storage for one float.
    /// </summary>
    [DllImport(Library, EntryPoint = "vsrtx_live_probe", CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int Probe(IntPtr live,
        float* u, float* v, float* viewDepth);

    /// <summary>
    /// Room is blittable, so the out parameter goes across as a pointer to the caller's struct and
    /// is filled in place.
    /// </summary>
    [DllImport(Library, EntryPoint = "vsrtx_live_room", CallingConvention = CallingConvention.Cdecl)]
    public static extern int SampleRoom(IntPtr live, out Room room);

    /// <summary>Shader-pipeline compile progress for the loading display.</summary>
    [DllImport(Library, EntryPoint = "vsrtx_live_pipeline_progress", CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int PipelineProgress(
        IntPtr live, uint* elapsedMs, uint* compiled, uint* total);

    /// <summary>The process's own video-memory use and budget in bytes.</summary>
    [DllImport(Library, EntryPoint = "vsrtx_process_video_memory", CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int ProcessVideoMemory(ulong* used, ulong* budget);

    /// <summary>
    /// The stall-watch calls take no live handle. Start names a thread by its native id with a
    /// threshold in milliseconds, Mark passes betweenFrames as a 0/1 int, and Stop ends the watch.
    /// </summary>
    [DllImport(Library, EntryPoint = "vsrtx_stall_watch_start", CallingConvention = CallingConvention.Cdecl)]
    public static extern int StallWatchStart(uint threadId, float thresholdMs);

    [DllImport(Library, EntryPoint = "vsrtx_stall_watch_mark", CallingConvention = CallingConvention.Cdecl)]
    public static extern void StallWatchMark(int betweenFrames);

    [DllImport(Library, EntryPoint = "vsrtx_stall_watch_stop", CallingConvention = CallingConvention.Cdecl)]
    public static extern void StallWatchStop();

    /// <summary>
    /// The mouse calls are likewise process-wide rather than tied to a handle. MouseRead fills a
    /// MouseTotals in place, and MouseHoldLook passes held as a 0/1 int with a position in doubles.
    /// </summary>
    [DllImport(Library, EntryPoint = "vsrtx_mouse_start", CallingConvention = CallingConvention.Cdecl)]
    public static extern int MouseStart();

    [DllImport(Library, EntryPoint = "vsrtx_mouse_stop", CallingConvention = CallingConvention.Cdecl)]
    public static extern void MouseStop();

    [DllImport(Library, EntryPoint = "vsrtx_mouse_set_smoothing", CallingConvention = CallingConvention.Cdecl)]
    public static extern void MouseSetSmoothing(float seconds);

    [DllImport(Library, EntryPoint = "vsrtx_mouse_read", CallingConvention = CallingConvention.Cdecl)]
    public static extern int MouseRead(out MouseTotals totals);

    [DllImport(Library, EntryPoint = "vsrtx_mouse_hold_look", CallingConvention = CallingConvention.Cdecl)]
    public static extern void MouseHoldLook(int held, double x, double y);

    /// <summary>Loads the native library from a directory the game does not
    /// search: the game installs VintagestoryLib and every mod's bin dir
    /// into the process's DLL search list, and vspt_native exports unprefixed
    /// Vulkan entry points that the search order can hand to the wrong
    /// loader instead of its own vulkan-1.dll.</summary>
    public static void UseLibraryDirectory(string directory)
    {
        // The runtime allows one DllImport resolver per assembly and throws if a second is set, so
        // the resolver is registered only on the first call. Later calls just replace the
        // directory that Resolve reads.
        if (libraryDirectory is null)
        {
            // Applies to every DllImport in this assembly, not only this class. Resolve lets other
            // library names through.
            NativeLibrary.SetDllImportResolver(typeof(LiveNative).Assembly, Resolve);
        }

        libraryDirectory = directory;
    }

    private static IntPtr Resolve(string name, Assembly assembly, DllImportSearchPath? searchPath)
    {
        // Returning IntPtr.Zero hands the load back to the runtime's default search. Other library
        // names get this, and so does this one before UseLibraryDirectory has run.
        if (name != Library || libraryDirectory is null)
        {
            return IntPtr.Zero;
        }

        // Loads by full path, which bypasses the process search list. NativeLibrary.Load throws
        // when the file cannot be loaded, so a bad directory surfaces at the first extern call
        // rather than as a quiet fallback.
        return NativeLibrary.Load(Path.Combine(libraryDirectory, LivePaths.NativeDll));
    }

    /// <summary>
    /// desc points at a LiveDesc filled by the caller. The returned handle is what every
    /// vsrtx_live_ call here takes and what Destroy releases.
    /// </summary>
    [DllImport(Library, EntryPoint = "vsrtx_live_create", CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe IntPtr Create(LiveDesc* desc);

    /// <summary>
    /// Takes the same IntPtr that Create returned. The class keeps no copy of it, so the caller
    /// owns the handle's lifetime.
    /// </summary>
    [DllImport(Library, EntryPoint = "vsrtx_live_destroy", CallingConvention = CallingConvention.Cdecl)]
    public static extern void Destroy(IntPtr live);

    [DllImport(Library, EntryPoint = "vsrtx_live_wait_started", CallingConvention = CallingConvention.Cdecl)]
    public static extern int WaitStarted(IntPtr live);

    /// <summary>
    /// pages is an array of pageCount page pointers that share width and height. materials carries
    /// the companion page arrays and the material table in a single struct.
    /// </summary>
    [DllImport(Library, EntryPoint = "vsrtx_live_set_atlas", CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int SetAtlas(
        IntPtr live, int width, int height, int pageCount,
        byte** pages,
        Materials* materials);

    /// <summary>
    /// maps points at mapCount ColourMap rectangles, and the season, temperature, sea level and
    /// block texture size travel as plain scalars in the same call.
    /// </summary>
    [DllImport(Library, EntryPoint = "vsrtx_live_set_tint", CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int SetTint(
        IntPtr live, ColourMap* maps, int mapCount,
        float seasonRel, float seasonTemperature, float seaLevel, float blockTextureSizeX);

    /// <summary>
    /// The sun and moon images each carry their own width and height. Each RGBA pointer needs width
    /// * height * 4 bytes, for example 32 * 32 * 4 = 4096 for a 32-pixel square.
    /// </summary>
    [DllImport(Library, EntryPoint = "vsrtx_live_set_sky_textures", CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int SetSkyTextures(
        IntPtr live, int sunWidth, int sunHeight, byte* sunRgba,
        int moonWidth, int moonHeight, byte* moonRgba);

    /// <summary>
    /// faces is an array of byte pointers, one for each face of size by size pixels.
    /// </summary>
    [DllImport(Library, EntryPoint = "vsrtx_live_set_night_sky", CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int SetNightSky(
        IntPtr live, int size, byte** faces);

    [DllImport(Library, EntryPoint = "vsrtx_live_set_vanilla_sky", CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int SetVanillaSky(
        IntPtr live, int skyWidth, int skyHeight, byte* skyRgba,
        int glowWidth, int glowHeight, byte* glowRgba);

    [DllImport(Library, EntryPoint = "vsrtx_live_set_clouds", CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int SetClouds(IntPtr live, int tilesAcross, float* tiles);

    /// <summary>Cuboid cloud world: <paramref name="floatsPerTile"/> floats a tile.</summary>
    [DllImport(Library, EntryPoint = "vsrtx_live_set_cloud_tiles", CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int SetCloudTiles(
        IntPtr live, int tilesAcross, int floatsPerTile, float* tiles);

    /// <summary>Uploads one slot's cube particles Z-up and camera-relative;
    /// <paramref name="flags"/> (nullable) marks fullbright cubes. With
    /// <paramref name="moved"/> the native side steps the motion itself
    /// and writes the advanced positions back.</summary>
    [DllImport(Library, EntryPoint = "vsrtx_live_set_particles", CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int SetParticles(
        IntPtr live, int slot, int cubes, int count,
        double* camera, float* positionScale,
        byte* bytes, int* flags, float* moved = null, float advance = 0f);

    /// <summary>
    /// pointCounts holds boltCount entries, one per bolt. points and shown are caller buffers read
    /// in the same call.
    /// </summary>
    [DllImport(Library, EntryPoint = "vsrtx_live_set_lightning", CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int SetLightning(
        IntPtr live, int boltCount, int* pointCounts, double* points, float* shown);

    /// <summary>
    /// Sends a region's meshes in one call, with origin, dimension and edge identifying the region.
    /// StageRegion takes the same arguments plus drawCount and splits the work into a stage step
    /// and a commit step by ticket.
    /// </summary>
    [DllImport(Library, EntryPoint = "vsrtx_live_update_region", CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int UpdateRegion(
        IntPtr live, int originX, int originY, int originZ, int dimension, int edge,
        Mesh* meshes, int meshCount);

    /// <summary>Stages a chunk region's mesh outside the live lock; a
    /// non-negative ticket on success.</summary>
    [DllImport(Library, EntryPoint = "vsrtx_live_stage_region", CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe long StageRegion(
        IntPtr live, int originX, int originY, int originZ, int dimension, int edge,
        Mesh* meshes, int meshCount, int drawCount);

    /// <summary>Commits a staged mesh at the next frame boundary.</summary>
    [DllImport(Library, EntryPoint = "vsrtx_live_commit_region", CallingConvention = CallingConvention.Cdecl)]
    public static extern int CommitRegion(IntPtr live, long ticket);

    /// <summary>Drops a staged mesh.</summary>
    [DllImport(Library, EntryPoint = "vsrtx_live_drop_region", CallingConvention = CallingConvention.Cdecl)]
    public static extern int DropRegion(IntPtr live, long ticket);

    /// <summary>
    /// Removes a chunk by origin and dimension alone, without the edge that UpdateRegion takes.
    /// </summary>
    [DllImport(Library, EntryPoint = "vsrtx_live_remove_chunk", CallingConvention = CallingConvention.Cdecl)]
    public static extern int RemoveChunk(
        IntPtr live, int originX, int originY, int originZ, int dimension);

    /// <summary>A block change's patch where the changed block stayed solid.</summary>
    [DllImport(Library, EntryPoint = "vsrtx_live_mark_changed", CallingConvention = CallingConvention.Cdecl)]
    public static extern int MarkChanged(
        IntPtr live, int x, int y, int z, int dimension, int drawCount);

    /// <summary>A block change's patch where the changed block emptied.</summary>
    [DllImport(Library, EntryPoint = "vsrtx_live_hide_changed", CallingConvention = CallingConvention.Cdecl)]
    public static extern int HideChanged(
        IntPtr live, int x, int y, int z, int dimension);

    [DllImport(Library, EntryPoint = "vsrtx_live_set_far_region", CallingConvention = CallingConvention.Cdecl)]
    public static extern int SetFarRegion(IntPtr live, int blocks, int walls);

    /// <summary>The near/far split as a percentage, 0 (all near) to 100 (all far).</summary>
    [DllImport(Library, EntryPoint = "vsrtx_live_set_terrain_budget", CallingConvention = CallingConvention.Cdecl)]
    public static extern int SetTerrainBudget(IntPtr live, int nearPercent);

    [DllImport(Library, EntryPoint = "vsrtx_live_clear", CallingConvention = CallingConvention.Cdecl)]
    public static extern int Clear(IntPtr live);

    /// <summary>
    /// frame points at one Frame. The struct's fixed arrays alone exceed a kilobyte, so it is
    /// passed by pointer rather than by value.
    /// </summary>
    [DllImport(Library, EntryPoint = "vsrtx_live_set_frame", CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int SetFrame(IntPtr live, Frame* frame);

    /// <summary>
    /// width and height request a GUI target size. The native side writes a GuiTarget with a
    /// generation and three memory handles and sizes.
    /// </summary>
    [DllImport(Library, EntryPoint = "vsrtx_live_get_gui_target", CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int GetGuiTarget(
        IntPtr live, int width, int height, GuiTarget* target);

    [DllImport(Library, EntryPoint = "vsrtx_live_set_gui_image", CallingConvention = CallingConvention.Cdecl)]
    public static extern int SetGuiImage(IntPtr live, uint generation, int index);

    /// <summary>
    /// Capabilities holds four 4-byte fields followed by three 256-byte buffers, 784 bytes in all,
    /// so it is written through a pointer.
    /// </summary>
    [DllImport(Library, EntryPoint = "vsrtx_live_get_capabilities", CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int GetCapabilities(IntPtr live, Capabilities* capabilities);

    [DllImport(Library, EntryPoint = "vsrtx_live_get_gui_busy", CallingConvention = CallingConvention.Cdecl)]
    public static extern uint GetGuiBusy(IntPtr live);

    [DllImport(Library, EntryPoint = "vsrtx_live_get_gui_reading", CallingConvention = CallingConvention.Cdecl)]
    public static extern int GetGuiReading(IntPtr live);

    [DllImport(Library, EntryPoint = "vsrtx_live_get_frame_target", CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int GetFrameTarget(IntPtr live, FrameTarget* target);

    [DllImport(Library, EntryPoint = "vsrtx_live_take_frame", CallingConvention = CallingConvention.Cdecl)]
    public static extern int TakeFrame(IntPtr live, uint generation, uint busyMask);

    /// <summary>
    /// Stats is written through the pointer into storage the caller owns.
    /// </summary>
    [DllImport(Library, EntryPoint = "vsrtx_live_get_stats", CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int GetStats(IntPtr live, Stats* stats);

    /// <summary>One material's viewer flags, converted for the native upload.</summary>
    public static Material MaterialOf(Capture.SidecarMaterial material)
    {
        // A null material throws ArgumentNullException before any field is read.
        ArgumentNullException.ThrowIfNull(material);
        // FlickerWanted is fixed when the class's static fields initialise, so changing
        // VS_RTX_FLICKER later in the process has no effect. Only the exact string 0 turns flicker
        // off, and an unset or any other value leaves it on.
        var flickerWanted = FlickerWanted;
        // Authored becomes 1u or 0u because the native entry holds a uint. With flicker off,
        // amplitude and frequency both drop to zero, so a flame with amplitude 0.3 at 4 Hz comes
        // out as 0 at 0 Hz. Its emissive and absorption values are unchanged.
        return new Material
        {
            EmissiveNits = material.EmissiveNits,
            EmissiveR = material.EmissiveR,
            EmissiveG = material.EmissiveG,
            EmissiveB = material.EmissiveB,
            Authored = material.Authored ? 1u : 0u,
            Flags = material.Flags,
            Ior = material.Ior,
            FlickerAmplitude = flickerWanted ? material.FlickerAmplitude : 0f,
            FlickerHz = flickerWanted ? material.FlickerHz : 0f,
            AbsorptionR = material.AbsorptionR,
            AbsorptionG = material.AbsorptionG,
            AbsorptionB = material.AbsorptionB,
            AbsorptionDistance = material.AbsorptionDistance
        };
    }

    // Set VS_RTX_FLICKER=0 to render every flame at its average light.
    private static readonly bool FlickerWanted = Environment.GetEnvironmentVariable("VS_RTX_FLICKER") != "0";

    /// <summary>
    /// Sequential layout keeps the order the native side expects: generation, size, a reserved int,
    /// then four handles and four sizes in matching order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct FrameTarget
    {
        public uint Generation;
        public int Width;
        public int Height;
        public int Reserved;
        public IntPtr Handle0;
        public IntPtr Handle1;
        public IntPtr Handle2;
        public IntPtr Handle3;
        public ulong Size0;
        public ulong Size1;
        public ulong Size2;
        public ulong Size3;

        /// <summary>
        /// Indices 0 to 2 pick their own handle, and every other value falls to Handle3, including
        /// negatives and values of 4 or more. MemoryHandle(7) returns Handle3.
        /// </summary>
        public readonly IntPtr MemoryHandle(int index) => index switch
        {
            0 => Handle0,
            1 => Handle1,
            2 => Handle2,
            _ => Handle3
        };

        /// <summary>
        /// Uses the same index mapping as MemoryHandle, so MemorySize(i) always describes the
        /// handle that MemoryHandle(i) returns.
        /// </summary>
        public readonly ulong MemorySize(int index) => index switch
        {
            0 => Size0,
            1 => Size1,
            2 => Size2,
            _ => Size3
        };
    }


    /// <summary>
    /// Same leading fields as FrameTarget but with three handles and sizes, so the two layouts
    /// differ in size and are not interchangeable.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct GuiTarget
    {
        public uint Generation;
        public int Width;
        public int Height;
        public int Reserved;
        public IntPtr Handle0;
        public IntPtr Handle1;
        public IntPtr Handle2;
        public ulong Size0;
        public ulong Size1;
        public ulong Size2;

        /// <summary>
        /// Any index other than 0 or 1 selects Handle2, so MemoryHandle(5) returns Handle2.
        /// MemorySize follows the same mapping.
        /// </summary>
        public readonly IntPtr MemoryHandle(int index) => index switch
        {
            0 => Handle0,
            1 => Handle1,
            _ => Handle2
        };

        public readonly ulong MemorySize(int index) => index switch
        {
            0 => Size0,
            1 => Size1,
            _ => Size2
        };
    }

    /// <summary>One presented frame's display timing, the stats log's sample lines.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct FrameSample
    {
        /// <summary>
        /// Number has the same type as the after argument of FrameSamples.
        /// </summary>
        public ulong Number;
        public long StartQpc;
        public float IntervalMs;
        public float GpuBusyMs;
        public float WaitGameMs;
        public uint Shown;
        /// <summary>
        /// Holds the FrameSampleStandIn and FrameSampleStandInGameplay bits, and GameplayStandIn
        /// needs both. With Flags = 3 both properties are true. With Flags = 2 both are false,
        /// because StandIn is false.
        /// </summary>
        public uint Flags;

        /// <summary>The display repeated a frame rather than rendering one.</summary>
        public readonly bool StandIn => (Flags & FrameSampleStandIn) != 0;

        /// <summary>...as the gameplay stand-in, dimmed over a menu.</summary>
        public readonly bool GameplayStandIn => StandIn && (Flags & FrameSampleStandInGameplay) != 0;
    }

    /// <summary>
    /// Each availability int pairs with a reason buffer of ReasonLength bytes. Fixed buffers keep
    /// the struct blittable, so GetCapabilities can write it through a pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct Capabilities
    {
        public const int ReasonLength = 256;
        public int DlssRayReconstruction;
        public int DlssSuperResolution;
        public int Hdr;
        public float DisplayPeakNits;
        public fixed byte DlssRayReconstructionReason[ReasonLength];
        public fixed byte DlssSuperResolutionReason[ReasonLength];
        public fixed byte HdrReason[ReasonLength];
    }

    /// <summary>
    /// A float rectangle given as origin then size. SetTint reads mapCount of them laid out back to
    /// back.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ColourMap
    {
        public float X;
        public float Y;
        public float Width;
        public float Height;
    }

    /// <summary>
    /// Mirrors the native per-frame block field for field. Inserting, removing or retyping a field
    /// shifts every later offset, including the fixed arrays, so both sides have to change
    /// together.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct Frame
    {
        public double CameraX;
        public double CameraY;
        public double CameraZ;
        public float Yaw;
        public float Pitch;
        public float VerticalFovDegrees;
        public float SunX;
        public float SunY;
        public float SunZ;
        public float Exposure;
        public int ClientWidth;
        public int ClientHeight;
        /// <summary>
        /// Flags such as Visible, DiffuseOnly and ForceSdr are ints rather than bool, so each has a
        /// fixed size of four bytes on both sides.
        /// </summary>
        public int Visible;
        public int DiffuseOnly;
        public int DlssFeature;
        public int DlssMode;
        public int MaxBounces;
        public float ExposureBiasStops;
        public int ForceSdr;
        public float PeakNits;
        public float PaperWhiteNits;
        public float UiWhiteNits;
        public int DebugView;
        public float MoonX;
        public float MoonY;
        public float MoonZ;
        public int WindEnabled;
        public float WindSpeed;
        public float WindWaveCounter;
        public float WindWaveCounterHigh;
        public float WaterWaveCounter;
        public float WindRadius;
        public double WindReferenceX;
        public double WindReferenceY;
        public double WindReferenceZ;
        public float NightSkyAxisX;
        public float NightSkyAxisY;
        public float NightSkyAxisZ;
        public float NightSkyAngle;
        public int WeatherEnabled;
        public float FogDensity;
        public float FogMin;
        public float FlatFogDensity;
        public float FlatFogY;
        public float FogColourR;
        public float FogColourG;
        public float FogColourB;
        public float CloudDensity;
        public int CloudsEnabled;
        public float CloudTileSize;
        public double CloudOriginX;
        public double CloudOriginZ;
        public float CloudLevelY;
        public float LightningFlash;
        // Fog spheres at four floats each.
        public int FogSphereCount;
        /// <summary>
        /// Six spheres of four floats, 24 floats in all. FogSphereCount says how many of the six
        /// are filled, which keeps it in the range 0 to 6.
        /// </summary>
        public fixed float FogSpheres[6 * 4];
        public float CloudTime;
        /// <summary>Sdr.CameraMedium*: whether the eye floats in water.</summary>
        public int CameraMedium;
        public float NightVision;
        public float GlitchStrength;
        public float GlitchWaviness;
        public float WorldWarp;
        public float Intoxication;
        public float Psychedelic;
        public float Frost;
        public float DamageVignetting;
        public float DamageSide;
        public float ExtraSepia;
        /// <summary>GlobalConstants.OverallSessionTotalHours * 3600: the clock
        /// the glitch effects run on.</summary>
        public float PerceptionTime;

        /// <summary>SDR_VANILLA_LOOK, 0 to 1.</summary>
        public float VanillaLook;
        /// <summary>SDR_HIGHLIGHT_WHITENING: whites whiten as they climb.</summary>
        public float HighlightWhitening;
        public float Rain;
        public float FogMurk;
        // Below-water fog values plus the murk colour.
        public float WaterMurkDensity;
        public float WaterMurkMin;
        public float WaterMurkR;
        public float WaterMurkG;
        public float WaterMurkB;
        public float VanillaSky;
        /// <summary>SkyMod.SunsetMod, 1 at an untouched sky.</summary>
        public float SunsetMod;
        public float VanillaSunR;
        public float VanillaSunG;
        public float VanillaSunB;
        // Water wakes at four floats each.
        public int WaterWakeCount;
        /// <summary>
        /// Forty wakes of four floats, 160 floats in all. By the same reading, WaterWakeCount stays
        /// in the range 0 to 40.
        /// </summary>
        public fixed float WaterWakes[40 * 4];
        /// <summary>WetnessProcess lerp factor; <= 0 disables the
        /// puddle darkening.</summary>
        public float PuddleWetness;
        public float DetailNearBlocks;
        public float DetailFarBlocks;
        /// <summary>Sdr.ToneCurve* selector.</summary>
        public int ToneCurve;
        public float AutoExposureLowestStops;
        public float AutoExposureHighestStops;
        public float AutoExposureBrighterSeconds;
        public float AutoExposureDarkerSeconds;
        public float AutoExposureSteadiness;
        public float AutoExposureHighlightProtection;
        public int WaterCaustics;
        public float AgxMinEv;
        public float AgxMaxEv;
        /// <summary>The world clock's total hours * 3600.</summary>
        public double GameSeconds;
        public float DenoiserCeilingStops;
        public float ShadowLift;
        public float SeaTintR;
        public float SeaTintG;
        public float SeaTintB;
        public float SeaTintA;
        public int SpotLightCount;
        public fixed float SpotLights[168];
        public fixed float Probe[2];
        public int VeilCount;
        public fixed float Veils[16];
        /// <summary>
        /// LookFed is double while the neighbouring Look arrays are float. That places 8-byte
        /// values mid-struct, and sequential layout inserts padding before them where alignment
        /// requires it.
        /// </summary>
        public fixed double LookFed[2];
        public fixed float LookGain[2];
        public fixed float LookPitch[2];
        public int LookLive;
        public int LookOwnSpotLights;
        public fixed float LookPivot[3];
        public fixed float LookYawLimits[2];
        public int LogicalWidth;
        public int LogicalHeight;
        public int NoVsync;
        public float CloudWindX;
        public float CloudWindZ;
        public float CloudWindStrength;
        public float CloudStorminess;
        public float CloudSnow;
    }

    /// <summary>
    /// Name is a 48-byte text field written by the native side, and Ms holds that slice's time.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct GpuSlice
    {
        public fixed byte Name[48];
        public float Ms;
    }

    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct LiveDesc
    {
        public uint AbiVersion;
        public uint Flags;
        public IntPtr ParentWindow;
        /// <summary>
        /// An unmanaged Cdecl function pointer rather than a delegate, which keeps the struct
        /// blittable. It can be taken from a static method marked UnmanagedCallersOnly with the
        /// Cdecl convention, and that method must not let an exception escape into native code.
        /// </summary>
        public delegate* unmanaged[Cdecl]<int, byte*, void*, void> Log;
        public void* LogUser;
        public uint MaxVertices;
        public uint MaxIndices;
        public uint MaxChunks;
        /// <summary>
        /// The Wayland display and surface pointers travel beside ParentWindow, so one descriptor
        /// can describe either kind of target.
        /// </summary>
        public IntPtr WaylandDisplay;
        public IntPtr WaylandSurface;
    }

    /// <summary>
    /// Thirteen four-byte fields make each entry 52 bytes with no padding, which is the stride of
    /// the array Materials.Table points at.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Material
    {
        public float EmissiveNits;
        public float EmissiveR;
        public float EmissiveG;
        public float EmissiveB;
        public uint Authored;
        public uint Flags;
        public float Ior;
        public float FlickerAmplitude;
        public float FlickerHz;
        public float AbsorptionR;
        public float AbsorptionG;
        public float AbsorptionB;
        public float AbsorptionDistance;
    }

    /// <summary>
    /// Bundles the page arrays and the material table so SetAtlas takes a single pointer. Table
    /// points at MaterialCount Material entries.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct Materials
    {
        public byte** NormalPages;
        public byte** SurfacePages;
        public ushort** IdPages;
        public Material* Table;
        public uint MaterialCount;
    }

    /// <summary>
    /// Every array is a raw pointer, so the managed buffers behind them have to be pinned, for
    /// example with fixed or a GCHandle, for as long as the native side reads them. VertexCount
    /// sizes per-vertex data such as Puddle, IndexCount sizes Indices, and each custom count sizes
    /// its own array.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct Mesh
    {
        public int RenderPass;
        public int AtlasPage;
        public int Lod;
        public int VertexCount;
        public int IndexCount;
        public float* Xyz;
        public float* Uv;
        public int* Flags;
        public byte* Frost;
        public int* CustomInts;
        public int CustomIntCount;
        public short* CustomShorts;
        public int CustomShortCount;
        public int* Indices;
        /// <summary>The mesh's puddle codes, one per vertex.</summary>
        public uint* Puddle;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MouseTotals
    {
        public double X;
        public double Y;
        public double RawX;
        public double RawY;
        public long Qpc;
        public long LastEventQpc;
        public long LastAbsoluteQpc;
        public ulong Events;
        public ulong AbsoluteEvents;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct Room
    {
        public uint Full;
        public float FitReach;
        public float TracedReach;
        public uint Waiting;
        public ulong ChunkVertices;
        public ulong RoomVertices;
        public ulong SampledMs;
    }

    /// <summary>One boat's sea-spray state: the bow's position, the heading's
    /// horizontal part, the speed and the hull's extent.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SeaSpray
    {
        /// <summary>
        /// EntityId identifies the boat. The bow position uses doubles like the camera, while
        /// heading, speed and hull sizes are floats.
        /// </summary>
        public long EntityId;
        public double BowX;
        public double BowY;
        public double BowZ;
        public float AheadX;
        public float AheadZ;
        public float Speed;
        public float Dig;
        public float Deepening;
        public float HalfBeam;
        public float HalfLength;
        public float Age;
    }

    /// <summary>
    /// Counters and readings that GetStats fills in. Hdr, Ready and Failed are int flags like the
    /// ones in Frame.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Stats
    {
        public uint Chunks;
        public uint PendingChunks;
        public uint DroppedChunks;
        public uint Vertices;
        public uint Indices;
        public uint Samples;
        public float FramesPerSecond;
        public int Hdr;
        public int Ready;
        public int Failed;
        public int DlssFeature;
        public uint SwayingChunks;
        public uint SwayingVertices;
    }
}
