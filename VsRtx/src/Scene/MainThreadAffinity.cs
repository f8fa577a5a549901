/*
 * With VS_RTX_MAIN_THREAD_CPU=<n>, pins the game's main (render) thread to logical processor n and
 * raises its priority, so frame-time measurements are not blurred by the scheduler moving it
 * between cores. The pin is per thread: sched_setaffinity on Linux, SetThreadAffinityMask on
 * Windows; elsewhere only the priority changes.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using Vintagestory.API.Client;

namespace VsRtx.Scene;

/// <summary>Pins the main thread to one processor when asked.</summary>
internal static partial class MainThreadAffinity
{
    public static void ApplyIfWanted(ICoreClientAPI api)
    {
        var asked = Environment.GetEnvironmentVariable("VS_RTX_MAIN_THREAD_CPU");
        if (asked is null) return;
        if (!int.TryParse(asked, NumberStyles.Integer, CultureInfo.InvariantCulture, out var cpu) || cpu < 0 || cpu >= Math.Min(64, Environment.ProcessorCount))
        {
            api.Logger.Warning($"[vspt] VS_RTX_MAIN_THREAD_CPU={asked} names no processor of the {Environment.ProcessorCount} here; the main thread is left as it is.");
            return;
        }
        Thread.CurrentThread.Priority = ThreadPriority.AboveNormal;
        var mask = 1UL << cpu;
        var pinned = OperatingSystem.IsWindows() ? SetThreadAffinityMask(GetCurrentThread(), (nuint)mask) != 0
            : OperatingSystem.IsLinux() && sched_setaffinity(0, sizeof(ulong), ref mask) == 0;
        api.Logger.Notification(pinned
            ? $"[vspt] Main thread pinned to processor {cpu}, priority above normal."
            : $"[vspt] Main thread could not be pinned to processor {cpu}; priority above normal only.");
    }

    [LibraryImport("kernel32")]
    private static partial nint GetCurrentThread();

    [LibraryImport("kernel32")]
    private static partial nuint SetThreadAffinityMask(nint thread, nuint mask);

    /// <summary>Process id 0 means the calling thread.</summary>
    [LibraryImport("libc", SetLastError = true)]
    private static partial int sched_setaffinity(int pid, nint size, ref ulong mask);
}
