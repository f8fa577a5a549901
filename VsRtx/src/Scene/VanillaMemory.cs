/*
 * Shrinks the game's own framebuffers once the traced view has held the screen for two seconds,
 * and makes them whole again as soon as it lets go. Update drives this once a frame with the skip
 * flag. Rebuild does the work through the game platform and shares state with RtxWorldDraws
 * through its SmallFrameBuffers and Skip flags. It also records the process's video memory before
 * each rebuild, so Update can log the cost a second later. On teardown, Restore hands the
 * restoring to the main thread, which retries until reloads are allowed and the window has a size.
 * Setting VS_RTX_KEEP_GL_FRAMEBUFFERS to 1 stops shrinking but not restoring.
 */
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using Vintagestory.API.Client;
using Vintagestory.Client;
using Vintagestory.Client.NoObf;
using VsRtx.Engine;

namespace VsRtx.Scene;

internal sealed class VanillaMemory
{
    const string LogPrefix = "[vspt] ";

    const long ShrinkAfterMs = 2000;
    const long SettleMs = 1000;

    /// <summary>
    /// Null when the private field is absent; Describe then reports the pools as unknown.
    /// </summary>
    static readonly FieldInfo? ChunkRendererField =
        typeof(ClientMain).GetField("chunkRenderer", BindingFlags.Instance | BindingFlags.NonPublic);

    readonly bool enabled;
    ICoreClientAPI api;

    /// <summary>
    /// Milliseconds at which the current run of skipped frames began, or -1 while the game draws
    /// the world.
    /// </summary>
    long skipSince = -1;
    bool described;
    /// <summary>
    /// Set by each rebuild and read by Update: what was done, when, and the process's video memory
    /// just before. Null when no report is due.
    /// </summary>
    string? pendingWhat;
    long pendingAt;
    ulong pendingBefore;

    public VanillaMemory(ICoreClientAPI api)
    {
        this.api = api;
        // Only the exact value "1" keeps the framebuffers whole; any other value, or none, allows
        // shrinking.
        enabled = Environment.GetEnvironmentVariable("VS_RTX_KEEP_GL_FRAMEBUFFERS") != "1";
    }

    // Once a frame: once the traced view has held the screen for a while, vanilla's
    // framebuffers are made small; as soon as it lets go, they are made whole again.
    public void Update(bool skip)
    {
        long now = api.ElapsedMilliseconds;
        if (!described)
        {
            // Once: what is on the video card as the world starts.
            described = true;
            api.Logger.Notification(LogPrefix + "OpenGL memory at the world's start: " + Describe());
        }

        if (skip)
        {
            // Kept from the first skipped frame, so with skipping starting at 10000 ms the shrink
            // happens on the first frame at or after 12000 ms.
            skipSince = skipSince < 0 ? now : skipSince;
            // The small flag limits this to one rebuild; a Rebuild that returns false leaves the
            // flag false and is tried again next frame.
            if (enabled && !RtxWorldDraws.SmallFrameBuffers && now - skipSince >= ShrinkAfterMs)
            {
                Rebuild(small: true, rebind: true);
            }
        }
        else
        {
            skipSince = -1;
            // Restoring has no delay and no enabled check, so buffers shrunk earlier always come
            // back.
            if (RtxWorldDraws.SmallFrameBuffers)
            {
                Rebuild(small: false, rebind: true);
            }
        }

        // What the last framebuffer rebuild cost, read a second after it, against before it.
        if (pendingWhat != null && now - pendingAt >= SettleMs)
        {
            ulong after = ProcessBytes();
            // The larger value minus the smaller keeps the unsigned difference from wrapping, and
            // the sign is written separately.
            api.Logger.Notification(string.Create(CultureInfo.InvariantCulture,
                $"{LogPrefix}OpenGL memory, {pendingWhat}: the process {Mib(pendingBefore)} MiB before, {Mib(after)} MiB a second after "
                + $"({(after >= pendingBefore ? "+" : "-")}{Mib(after >= pendingBefore ? after - pendingBefore : pendingBefore - after)}); {Describe()}"));
            // Cleared so each rebuild is reported once; a second rebuild within the settle time
            // replaces the pending report.
            pendingWhat = null;
        }
    }

    // Called on the game's teardown: with vanilla's framebuffers whole, this only clears
    // the skip flag. Otherwise it makes them whole on the main thread, trying again
    // until that can be done.
    public void Restore()
    {
        if (!RtxWorldDraws.SmallFrameBuffers)
        {
            RtxWorldDraws.Skip = false;
            return;
        }

        // Skip is held true until the queued task has rebuilt the buffers; every path out of that
        // task clears it.
        RtxWorldDraws.Skip = true;
        ScreenManager.EnqueueMainThreadTask(RestoreAfterTeardown);
    }

    void RestoreAfterTeardown()
    {
        if (!RtxWorldDraws.SmallFrameBuffers)
        {
            RtxWorldDraws.Skip = false;
            return;
        }

        try
        {
            if (!Rebuild(small: false, rebind: false))
            {
                // False means reloads are suppressed or the window has no size; the task queues
                // itself again and Skip stays set.
                ScreenManager.EnqueueMainThreadTask(RestoreAfterTeardown);
                return;
            }
        }
        catch (Exception e)
        {
            api.Logger.Warning(LogPrefix + "OpenGL memory: vanilla's framebuffers could not be made whole again: " + e.Message);
        }

        // Reached after the warning too, so a rebuild that throws is not retried.
        RtxWorldDraws.Skip = false;
    }

    // Has the game rebuild its framebuffers, small while the traced view holds the
    // screen, whole again otherwise. False when that cannot be done right now.
    bool Rebuild(bool small, bool rebind)
    {
        // While the game suppresses shader and buffer reloads, no rebuild is attempted; callers
        // retry on a later frame or task.
        if (ShaderRegistry.SupressShaderAndBufferReloads)
        {
            return false;
        }

        // Nothing to build at while the window has no size.
        ClientPlatformAbstract platform = ((ClientMain)api.World).Platform;
        // Only the Windows platform is checked for a zero-sized client area; other platforms go
        // straight on.
        if (platform is ClientPlatformWindows { window: { } window } &&
            (window.ClientSize.X == 0 || window.ClientSize.Y == 0))
        {
            return false;
        }

        // Read before the flag changes, as the baseline that Update compares against a second
        // later.
        ulong before = ProcessBytes();
        Stopwatch timer = Stopwatch.StartNew();

        RtxWorldDraws.SmallFrameBuffers = small;
        platform.RebuildFrameBuffers();

        // Made small: the OIT layers go too, and with chunk uploads skipped, the
        // terrain pools as well.
        long dropped = 0;
        if (small)
        {
            RtxChunkSites.FreeOitLayers();
            if (RtxWorldDraws.SkipChunkUploads)
            {
                // With no callback set, nothing is counted as dropped; the count is in bytes and
                // is logged in MiB.
                dropped = RtxWorldDraws.DropTerrainPools?.Invoke() ?? 0;
            }
        }

        // The primary framebuffer bound and cleared again after the rebuild.
        if (rebind)
        {
            platform.LoadFrameBuffer(EnumFrameBuffer.Primary);
            platform.ClearFrameBuffer(EnumFrameBuffer.Primary);
        }

        api.Logger.Notification(LogPrefix + "OpenGL memory: vanilla's framebuffers "
            + (small ? "made small" + (dropped > 0 ? $" and its terrain pools let go ({dropped / (1024 * 1024)} MiB)" : "") + ", the traced view has the screen"
                     : "made whole again, vanilla draws the world")
            + " in " + timer.Elapsed.TotalMilliseconds.ToString("F1", CultureInfo.InvariantCulture) + " ms");

        // These pending values feed the one-second report in Update.
        pendingWhat = small ? "framebuffers made small" : "framebuffers made whole";
        GlInventory.LogNextSweep("vanilla's " + pendingWhat);
        pendingAt = api.ElapsedMilliseconds;
        pendingBefore = before;
        return true;
    }

    string Describe()
    {
        var game = (ClientMain)api.World;

        // The first of vanilla's framebuffers, the primary one.
        var primary = game.Platform.FrameBuffers.Count > 0 ? game.Platform.FrameBuffers[0] : null;

        string pools = "unknown";
        // Reflection reads the game's private chunk renderer to count its model data pools and
        // their bytes.
        if (ChunkRendererField?.GetValue(game) is ChunkRenderer chunks)
        {
            chunks.GetStats(out long bytes, out _, out _);
            pools = FormattableString.Invariant($"{chunks.QuantityModelDataPools()} holding {bytes / (1024 * 1024)} MiB");
        }

        return FormattableString.Invariant(
            $"the process {Mib(ProcessBytes())} MiB of video memory; vanilla's primary framebuffer {primary?.Width ?? 0}x{primary?.Height ?? 0}; terrain pools {pools}");
    }

    static unsafe ulong ProcessBytes()
    {
        ulong dedicated = 0, extra = 0;
        // Only the dedicated figure is used; any native result other than 1 reports 0 bytes.
        return LiveNative.ProcessVideoMemory(&dedicated, &extra) == 1 ? dedicated : 0;
    }

    /// <summary>
    /// Whole MiB, truncated: 1572864 bytes gives 1.
    /// </summary>
    static ulong Mib(ulong bytes) => bytes / (1024 * 1024);
}
