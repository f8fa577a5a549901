/*
 * The native calls for the system memory ledger (RamLedger). They take no live handle: the core's
 * own heap counters and the OS's accounting of the process are process-wide. Describe is called
 * twice, first with no buffer for the size it needs.
 */
using System.Runtime.InteropServices;

namespace VsRtx.Scene;

/// <summary>The native calls for system memory.</summary>
internal static class RamNative
{
    const string Library = "vspt_native";

    /// <summary>The core's own counters; 1 = known.</summary>
    [DllImport(Library, EntryPoint = "vsrtx_ram_read", CallingConvention = CallingConvention.Cdecl)]
    public static extern int Read(ref Ram ram);

    /// <summary>The OS's counters for the process; slow, so called on a worker.</summary>
    [DllImport(Library, EntryPoint = "vsrtx_ram_read_process", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ReadProcess(ref Ram ram);

    /// <summary>
    /// Tab-separated "thread" and "site" lines, the largest sites first, UTF-8 with a closing zero.
    /// Returns the bytes the whole text needs, whatever capacity was given.
    /// </summary>
    [DllImport(Library, EntryPoint = "vsrtx_ram_describe", CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int Describe(byte* buffer, int capacity, int sites);

    /// <summary>
    /// Bytes unless named otherwise. Flags: 1 the core's heap, 2 its Vulkan total, 4 the process's
    /// counters, 8 its heaps, 16 its regions.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Ram
    {
        public uint Size;
        public uint Flags;
        public ulong NativeBytes, NativeLargeBytes, NativeAllocations, ForeignFrees, VulkanTotal;
        public ulong WorkingSet, PrivateWorkingSet, Commit, WriteCombinedCommitted;
        public ulong Arenas, ArenasCommitted, DefaultHeapCommitted, GcCommitted;
        public ulong HeapsAllocated, HeapsCommitted, ImageCommitted, MappedCommitted, OtherPrivateCommitted;
        public ulong ReadMicroseconds;
    }
}
