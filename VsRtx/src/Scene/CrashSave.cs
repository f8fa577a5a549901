/*
 * Holds the client's exit after a crash until the single player server stops by itself or thirty
 * seconds pass. WaitForServer does nothing unless all three conditions hold: the desktop platform
 * is in use, its window object is there but no longer exists, and the server still runs. Otherwise
 * it polls the server's running flag every 20 ms and logs whether the server stopped within the
 * bound.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using Vintagestory.Client.NoObf;

namespace VsRtx.Scene;

/// <summary>
///     After the game window has gone, waits for the single player server to finish on its own.
///     <para>
///         With a single player world open, tearing the client down can take the local server with
///         it before it has had the time to save the world, so the next start opens the world as
///         it was last saved. This waits for the server to stop before the client goes on.
///     </para>
///     <para>
///         The wait is bounded, so a server that never stops does not hold the game up for good.
///     </para>
/// </summary>
internal static class CrashSave
{
    /// <summary>
    /// Upper bound of the wait. With the 20 ms sleep, the loop can run past it by at most about one
    /// sleep.
    /// </summary>
    private static readonly TimeSpan Longest = TimeSpan.FromSeconds(30);
    private const string LogPrefix = "[vspt] ";

    public static void WaitForServer()
    {
        // Only on the desktop platform, which has the window to look at.
        if (Vintagestory.Client.ScreenManager.Platform is not ClientPlatformWindows platform)
        {
            return;
        }

        // Only once the window has gone, and only while the server is still running.
        if (platform.window is not { Exists: false } || !platform.IsServerRunning)
        {
            // A null window also returns here, since the pattern only matches a window object
            // whose Exists is false.
            return;
        }

        platform.Logger.Notification(
            LogPrefix
            + "After the crash: waiting for the single player server to save the world and stop, up to 30 s.");

        Stopwatch watch = Stopwatch.StartNew();
        while (platform.IsServerRunning && watch.Elapsed < Longest)
        {
            // A real sleep, not a spin: the save itself is this same server working, and spinning
            // here would be stealing from it for the whole time it takes.
            Thread.Sleep(20);
        }

        // Whole seconds when the server is still running, since the wait then ran to the bound;
        // tenths when it stopped, for example 2.4 s.
        platform.Logger.Notification(platform.IsServerRunning
            ? string.Create(
                CultureInfo.InvariantCulture,
                $"{LogPrefix}After the crash: the single player server is still running after " +
                $"{watch.Elapsed.TotalSeconds:0} s; the game exits without it.")
            : string.Create(
                CultureInfo.InvariantCulture,
                $"{LogPrefix}After the crash: the single player server saved the world and stopped in " +
                $"{watch.Elapsed.TotalSeconds:0.0} s."));
    }
}
